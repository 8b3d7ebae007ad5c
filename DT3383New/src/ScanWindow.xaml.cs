/*
 * Lists devices reported by a scan and lets the user connect to one, driving both actions through
 * command strings written to mainWindow.comMgr. Becoming visible starts a scan: btn_Scan_Click
 * clears the list, starts the rotating button animation and, on a background task, sends a cancel
 * command and then a scan command. AddDevice receives results, possibly from another thread, and
 * adds each address once. Connecting sends cancel, establish and write commands one second apart,
 * then collapses the window instead of closing it, so the next show scans again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DT_3383New
{
    /// <summary>
    /// ScanWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ScanWindow : Window
    {
        public List<LinkSlave> listSlave = new List<LinkSlave>();
        public delegate void AddDeviceDelegate(LinkSlave linkSlave);
        //共用類
        public MainWindow mainWindow;
        //旋轉動畫
        private Storyboard myStoryboard = new Storyboard();

        /// <summary>
        /// The window writes commands only while mainWindow.comMgr is non-null.
        /// </summary>
        public ScanWindow(MainWindow window)
        {
            InitializeComponent();
            AddStoryboard(btn_Scan);
            this.IsVisibleChanged += ScanForm_IsVisibleChanged;//窗體顯示事件
            mainWindow = window;
        }

        private void ScanForm_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                // Only the change to visible starts a scan; hiding the window does nothing.
                if ((bool)e.NewValue == true)//自動掃描
                {
                    btn_Scan_Click(null, new RoutedEventArgs());
                }
            }
        }

        /// <summary>
        /// Creates a rotation animation.
        /// </summary>
        /// <param name="uiElement">the UI Element to apply the rotation on</param> 
        public void AddStoryboard(UIElement uiElement)
        {
            // The animation turns from 0 to 360 degrees in 2 seconds and repeats forever once
            // begun.
            DoubleAnimation myDoubleAnimation = new DoubleAnimation(
                0,//Set the animation from value
                360,//Set the animation to value
                new Duration(TimeSpan.FromSeconds(2)));//Set the animation duration
            myStoryboard.Children.Add(myDoubleAnimation);//Add the DoubleAnimation to the Storyboard
            // The target is always btn_Scan, and the property path only resolves if that button's
            // RenderTransform has an Angle property.
            Storyboard.SetTarget(myDoubleAnimation, btn_Scan);
            Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath("RenderTransform.Angle"));
            myStoryboard.RepeatBehavior = RepeatBehavior.Forever;
        }
        /// <summary>
        /// Stop the Storyboard that is set to run.
        /// </summary>
        public void stopStoryboard()
        {
            myStoryboard.Stop();
        }
        /// <summary>
        /// Starts the Story board.
        /// </summary>
        public void StartStorboard()
        {
            myStoryboard.Begin();
        }

        private void DeviceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DeviceList.SelectedIndex != -1)
            {
                // Reuses the connect handler, passing null as the sender, which that handler
                // doesn't read.
                Btn_Connect_Click(null, new RoutedEventArgs());
            }
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Btn_Connect_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedItem != null)
            {
                // The item is read on the UI thread before the task starts, because the background
                // code can't touch DeviceList.
                LinkSlave slaveItem = (LinkSlave)DeviceList.SelectedItem;
                Task.Factory.StartNew(() =>
                {
                    if (mainWindow.comMgr != null)
                    {
                        string strConnect = CMDBT.BTEstablish(slaveItem);//連線指令
                        // Commands go out one second apart: scan cancel, connect to the chosen
                        // device, then BTWriteChar(0). The window is hidden at once, without
                        // waiting for these writes.
                        mainWindow.comMgr.WriteData(CMDBT.BTScanCancel);
                        Thread.Sleep(1000);
                        mainWindow.comMgr.WriteData(strConnect);
                        Thread.Sleep(1000);
                        mainWindow.comMgr.WriteData(CMDBT.BTWriteChar(0));
                    }
                });
                this.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 新增掃描裝置
        /// </summary>
        /// <param name="linkSlave"></param>
        public void AddDevice(LinkSlave linkSlave)
        {
            bool dataCheck = true;
            // Called off the UI thread, Invoke re-enters this method on the Dispatcher and blocks
            // the caller until the add finishes.
            if (!this.DeviceList.CheckAccess())
            {
                DeviceList.Dispatcher.Invoke(new AddDeviceDelegate(AddDevice), linkSlave);
            }
            else
            {
                //檢查device列表內是否已有此裝置
                foreach (var item in DeviceList.Items)
                {
                    // Duplicates are detected by addrBDA only, so a repeat report of the same
                    // address is dropped even if its other fields differ.
                    if (((LinkSlave)item).addrBDA == linkSlave.addrBDA) dataCheck = false;
                }
                if (dataCheck)//檢查無資料
                {
                    this.DeviceList.Items.Add(linkSlave);
                }
            }
        }

        private void btn_Scan_Click(object sender, RoutedEventArgs e)
        {
            StartStorboard();
            // Results from earlier scans are removed here, so the duplicate check only compares
            // against this scan's devices.
            DeviceList.Items.Clear();
            Task.Factory.StartNew(() =>
            {
                if (mainWindow.comMgr != null)
                {
                    // Waits one second before the cancel and again before the scan. A null comMgr
                    // skips both writes without any message.
                    Thread.Sleep(1000);
                    mainWindow.comMgr.WriteData(CMDBT.BTScanCancel);
                    Thread.Sleep(1000);
                    mainWindow.comMgr.WriteData(CMDBT.BTScan);
                }
            });
        }
    }
}
