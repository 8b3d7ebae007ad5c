/*
 * Mirrors the main window's ZedGraph chart in this window and refreshes the copy once per second.
 * The constructor starts a dispatcher timer. Each tick replaces this control's pane with a clone
 * of the main chart's pane, fits it to the host, recomputes the axes and redraws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Forms;
using ZedGraph;

namespace DT_3383New
{
    /// <summary>
    /// CurveWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CurveWindow : Window
    {
        public System.Windows.Threading.DispatcherTimer updateUITimer;

        public MainWindow mainWindow;

        public CurveWindow(MainWindow window)
        {
            InitializeComponent();

            updateUITimer = new System.Windows.Threading.DispatcherTimer();
            // One-second interval, so the copy can lag the main chart by up to a second.
            updateUITimer.Interval = new TimeSpan(0, 0, 1);
            updateUITimer.Tick += new EventHandler(UpdateUITimer_Tick);
            updateUITimer.Start();

            mainWindow = window;
        }

        private void UpdateUITimer_Tick(object sender, EventArgs e)
        {
            // The whole pane is replaced each tick, so any local changes are lost.
            zedControl1.GraphPane = mainWindow.zedControl1.GraphPane.Clone();


            using (System.Drawing.Graphics graphics = zedControl1.CreateGraphics())
            {
                // Fits the pane to the host's current WPF size, starting at the origin.
                zedControl1.GraphPane.ReSize(graphics, new System.Drawing.RectangleF(0, 0, (float)wfiHost.ActualWidth, (float)wfiHost.ActualHeight));
            }
            // Axis ranges are recomputed for the new size before Refresh repaints.
            zedControl1.AxisChange();
            zedControl1.Refresh();
        }
    }
}
