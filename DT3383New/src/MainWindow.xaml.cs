/*
 * Main window of a desktop reader for a meter reached through a USB serial dongle. The dongle's
 * serial port is opened with ComManager and driven with CMDBT commands. Received bytes go through
 * cmdBT's parser into MeterAnalysis, whose DataChange event updates meterLCD and raises IsPrasing.
 * A one-second timer then turns the LCD state into a numbered ListData row in the shared
 * ObsCollect and a point on curve 0 of the ZedGraph chart. Rows can be exported to xlsx, csv or
 * txt, or loaded back from xlsx. A WMI USB watcher refreshes the port list and tears the port down
 * on unplug, and a reconnect timer re-links to the last connected address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO.Ports;
using System.IO;
using System.Data;
using System.Threading;
using System.ComponentModel;
using Microsoft.Win32;


using System.Management;
using System.Globalization;
using System.Collections;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using ZedGraph;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using ListView = System.Windows.Controls.ListView;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Timers;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Meter3383Library;
using System.Windows.Ink;
using System.Xml.Linq;
using System.Windows.Threading;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;




namespace DT_3383New
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static handles to the list view and chart, assigned in the constructor, so code holding
        /// no MainWindow instance can reach them.
        /// </summary>
        public static ListView listView;
        public static ZedGraphControl zedControl;

        /// <summary>
        /// Replaced on every scan click and set to null when the dongle is unplugged, so every use
        /// checks it for null and an open port first.
        /// </summary>
        public ComManager comMgr;

        /// <summary>
        /// Kept in a field so the delegate handed to ComManager in btn_Scan_Click stays referenced
        /// for as long as the window lives.
        /// </summary>
        private ComManager.FP_ReceiveDataInd ReceiveDataInd;

        /// <summary>
        /// Receives the bytes passed on by OnBleDataRecevied and raises DataChange, which drives
        /// the LCD and the sampling handshake.
        /// </summary>
        private MeterAnalysis dataanalysis;


        /// <summary>
        /// Filled by OnBleConnectNotify; its bDA is the address ReconnectTimer_Tick uses to
        /// re-link, and Window_Closing sets bDA to null so no re-link is attempted.
        /// </summary>
        ConnectInfo connectInfo;



        /// <summary>
        /// Handshake flag: dataanalysis_DataChange sets it, and the sampling tick clears it when it
        /// records a row, so a tick with no new data since the last one adds nothing.
        /// ReconnectTimer_Tick also reads it to tell whether data is flowing yet.
        /// </summary>
        public bool IsPrasing = false;

        /// <summary>
        /// Set in Window_Closing so sampling ticks that are still queued stop touching the closing
        /// window.
        /// </summary>
        public bool formClosing = false;//程序是否关闭


        public string FileSavePath = "";
        public int FileSaveType = 0;


        /// <summary>
        /// A System.Timers timer, so Elapsed fires on a pool thread; the handler moves its work
        /// onto the dispatcher. The interval is reset from the settings dialog.
        /// </summary>
        public System.Timers.Timer SamplingTimer = new System.Timers.Timer();
        /// <summary>
        /// Owns the byte parser fed by RxDataHandler and raises the BLE events wired in the
        /// constructor.
        /// </summary>
        private CMDBT cmdBT = new CMDBT();

        USBMonitor myUsb = new USBMonitor();
        /// <summary>
        /// Lower-case match string for WMI device paths; it names the same IDs that are passed to
        /// Common.ComPortNames as "0451" and "16AA".
        /// </summary>
        string StrPIDVID = "vid_0451&pid_16aa";

        /// <summary>
        /// The constructor and btn_Scan_Click set IsBluetoothLE from whether constructing
        /// ScanWindow threw; Window_Closing closes the window if it exists.
        /// </summary>
        public static ScanWindow scanWindow = null;
        /// <summary>
        /// Single backing store for the list view, the chart tooltips and exports. Row N's No is
        /// "N", and it sits at X = N-1 on curve 0.
        /// </summary>
        public static ObservableCollection<ListData> ObsCollect = new ObservableCollection<ListData>();
        public static bool IsBluetoothLE = false;

        /// <summary>
        /// Dependency property, so XAML can bind to the connection state. The spelling must match
        /// the registered name "IsConnnected" below.
        /// </summary>
        public bool IsConnnected
        {
            get { return (bool)GetValue(IsConnnectedProperty); }
            set { SetValue(IsConnnectedProperty, value); }
        }

        /// <summary>
        /// Ticks every 5 s once started by OnBleDisConnectNotify, and stops itself when data flows
        /// again.
        /// </summary>
        public DispatcherTimer ReconnectTimer = new DispatcherTimer();

        public static readonly DependencyProperty IsConnnectedProperty =
            DependencyProperty.Register("IsConnnected", typeof(bool),
              typeof(MainWindow), new UIPropertyMetadata(false));

        /// <summary>
        /// True after a file is loaded; it pauses sampling so live rows do not mix with loaded
        /// ones. While it is false with rows present, closing prompts to export.
        /// </summary>
        public bool IsSaveFile = false;

        /// <summary>
        /// Wires the USB, BLE and parser events before any port is opened. It builds the chart,
        /// binds ObsCollect, probes for a ScanWindow and starts sampling at once; the reconnect
        /// timer is only configured.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The same handler serves device arrival and removal; it tells them apart by the WMI
            // event class name.
            myUsb.AddUSBEventWatcher(USBEventHandler, USBEventHandler, new TimeSpan(0, 0, 1));

            cmdBT.OnBleConnectNotify += OnBleConnectNotify;
            cmdBT.OnBleDisConnectNotify += OnBleDisConnectNotify;
            cmdBT.OnBleScanCancelNotify += OnBleScanCancelNotify;
            cmdBT.OnAddBleDevice += OnAddBleDevice;
            cmdBT.OnBleDataRecevied += OnBleDataRecevied;

            // Subscribe before any bytes can arrive, so no parsed reading is lost.
            dataanalysis = new MeterAnalysis();
            dataanalysis.DataChange += new MeterAnalysis.DataChangeDelegate(dataanalysis_DataChange);

            listView = lstView;
            zedControl = zedControl1;

            // Creates the three curves; the sampling code relies on CurveList[0] existing.
            ZedGraphInit(zedControl);

            listView.ItemsSource = ObsCollect;

            // A ScanWindow constructor that throws is taken to mean no BLE support, and the window
            // is not kept.
            try
            {
                scanWindow = new ScanWindow(this);
                IsBluetoothLE = true;
            }
            catch
            {
                IsBluetoothLE = false;
            }

            // The timer starts with the window but records nothing until IsConnnected and
            // IsPrasing are both true.
            SamplingTimer.Elapsed += SamplingTimer_Elapsed;
            SamplingTimer.AutoReset = true;
            SamplingTimer.Interval = 1000;//1s
            SamplingTimer.Start();//启动定时器

            ReconnectTimer.Interval = new TimeSpan(0, 0, 5);
            ReconnectTimer.Tick += ReconnectTimer_Tick; 

        }


        //采样时间
        private void SamplingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Skips work once Window_Closing has begun, since the window's controls are being torn
            // down.
            if (!formClosing)
            {
                // Elapsed runs on a pool thread, and the list, chart and LCD belong to the UI
                // thread, so the work is queued to the dispatcher.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Needs a live link, a fresh parse since the last tick, and no loaded file on
                    // screen.
                    if (IsConnnected && IsPrasing && !IsSaveFile)
                    {
                        // Cleared before the sample is taken, so the next row waits for the next
                        // DataChange.
                        IsPrasing = false;

                        try
                        {

                            ListData data = new ListData();
                            // Numbering continues from the last row, e.g. a last No of "41" gives
                            // "42". A row whose No does not parse as an int throws, and the whole
                            // tick is dropped by the empty catch.
                            if (ObsCollect.Count == 0)
                            {
                                data.No = "1";
                                zedControl1.GraphPane.CurveList[0].Label.Text = data.Unit1;
                            }
                            else data.No = (Convert.ToInt32(ObsCollect.Last().No) + 1).ToString();

                            // Copies the LCD labels as shown at this moment; both this and
                            // UpdateLCD run on the dispatcher, so they take turns.
                            lock (meterLCD)
                            {
                                data.Fun = meterLCD.main;
                                data.Data1 = meterLCD.lblDATA1.Content.ToString();
                                data.Unit1 = meterLCD.Unit1;
                                data.Data2 = meterLCD.lblDATA2.Content.ToString();
                                data.Unit2 = meterLCD.Unit2;
                                data.Time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            }

                            ObsCollect.Add(data);

                            // Auto-scrolls to the new row unless the user holds the mouse in the
                            // list, so dragging the scroll bar is not undone.
                            if ((lstView.Items.Count != 0) && (!lstView.IsMouseCaptureWithin))
                            {
                                lstView.ScrollIntoView(lstView.Items[lstView.Items.Count - 1]);
                            }

                            // OL and 0L overload text maps to the sentinel so the clamp below
                            // catches it. Any other text is parsed with the zh-CN culture; text
                            // that will not parse becomes NaN and gets a gap point below.
                            float reading = 0;
                            switch (data.Data1)
                            {
                                case "0L":
                                case "OL":
                                    reading = 2147483642;
                                    break;
                                default:
                                    if (!float.TryParse(data.Data1, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo("zh-CN"), out reading))
                                        reading = float.NaN;
                                    break;
                            }

                            // X is the point count before adding, so the Nth point gets X = N-1.
                            // This matches No - 1 only while every row adds exactly one point,
                            // which each branch below does, gap included.
                            double pointX = zedControl1.GraphPane.CurveList[0].Points.Count;
                            bool isDraw = true;

                            // A reading that is no number keeps its place on the curve as a gap.
                            if (float.IsNaN(reading))
                            {
                                zedControl1.GraphPane.CurveList[0].AddPoint(pointX, PointPair.Missing);
                                isDraw = false;
                            }

                            // An overload reading passes this test and is plotted at int.MaxValue,
                            // and isDraw stays false so the axis range is not stretched to it.
                            if (reading >= 2147483642)
                            {
                                zedControl1.GraphPane.CurveList[0].AddPoint(pointX, int.MaxValue);
                                isDraw = false;
                            }
                            if (reading <= -2147483642)
                            {
                                zedControl1.GraphPane.CurveList[0].AddPoint(pointX, int.MinValue);
                                isDraw = false;
                            }
                            // Only finite, in-range readings widen the Y axis. Axis limits start
                            // at -1 and 1.
                            if (isDraw)
                            {
                                zedControl1.GraphPane.CurveList[0].AddPoint(pointX, reading);

                                // Growing by 10% leaves headroom, e.g. Max 1 and reading 5 gives a
                                // new Max of 5.5; a reading at or under the current Max changes
                                // nothing.
                                double dymax = Math.Max(zedControl1.GraphPane.YAxis.Scale.Max, reading);
                                if (dymax != zedControl1.GraphPane.YAxis.Scale.Max)
                                {
                                    zedControl1.GraphPane.YAxis.Scale.Max = dymax * 1.1;
                                }

                                // Widening is by a factor, so with Min -1 and reading -3 the new
                                // Min is -3.3.
                                double dymin = Math.Min(zedControl1.GraphPane.YAxis.Scale.Min, reading);
                                if (dymin != zedControl1.GraphPane.YAxis.Scale.Min)
                                {
                                    zedControl1.GraphPane.YAxis.Scale.Min = dymin * 1.1;
                                }
                            }

                            // The legend follows the current LCD unit, so a range change relabels
                            // the whole curve.
                            zedControl1.GraphPane.CurveList[0].Label.Text = meterLCD.Unit1;
                            zedControl1.AxisChange();

                            zedControl1.Refresh();
                        }
                        catch (Exception)
                        {

                        }

                    }
                }));
            }
        }

        /// <summary>
        /// Keeps the window flag and the LCD's connected state in step.
        /// </summary>
        void connectChange(bool status)
        {
            IsConnnected = status;
            meterLCD.IsConnect = status;

            Console.WriteLine("connectChange:" + status.ToString());
        }



        /// <summary>
        /// Menu indexes follow the order the items were added in ZedGraphInit: 0 copy, 1 save as, 2
        /// restore scale.
        /// </summary>
        private void chartMenu_Click(object sender, EventArgs e)
        {

            System.Windows.Forms.MenuItem mitem = sender as System.Windows.Forms.MenuItem;
            switch (mitem.Index)
            {
                case 0://Copy
                    zedControl1.Copy(false);
                    string msg = this.FindResource("msgCopy") as string;
                    MessageBox.Show(msg);
                    break;
                case 1://Saveas
                    zedControl1.SaveAs();
                    break;
                case 2://RestoreScale
                    zedControl1.ZoomOutAll(zedControl1.GraphPane);
                    break;
                default:
                    break;
            }

        }

        //根据语言重命名
        private void chartMenu_Popup(object sender, EventArgs e)
        {
            // Item texts are reloaded from resources on each popup, so a language switch shows
            // without rebuilding the menu.
            System.Windows.Forms.ContextMenu cm = sender as System.Windows.Forms.ContextMenu;
            cm.MenuItems[0].Text = this.FindResource("menuCopy") as string;
            cm.MenuItems[1].Text = this.FindResource("menuSave2") as string;
            cm.MenuItems[2].Text = this.FindResource("menuRestoreScale") as string;
        }

        /// <summary>
        /// Resets any ZedGraph control to the layout this window expects, including the chart in
        /// CurveWindow. The existing curves and objects are cleared, then exactly three curves are
        /// added; only the first is labelled and gets samples here.
        /// </summary>
        public void ZedGraphInit(ZedGraphControl zedGraphControl)
        {
            PointPairList list1 = new PointPairList();
            PointPairList list2 = new PointPairList();
            PointPairList newList = new PointPairList();

            //添加自定义项目到右键菜单中
            System.Windows.Forms.ContextMenu ctm = new System.Windows.Forms.ContextMenu();
            ctm.MenuItems.Add("Copy");
            ctm.MenuItems.Add("SaveAs");
            ctm.MenuItems.Add("RestoreScale");
            ctm.Popup += new EventHandler(chartMenu_Popup);//重命名

            //程序事件绑定（鼠标右键）
            ctm.MenuItems[0].Click += new EventHandler(chartMenu_Click);
            ctm.MenuItems[1].Click += new EventHandler(chartMenu_Click);
            ctm.MenuItems[2].Click += new EventHandler(chartMenu_Click);

            //WinForm事件绑定（鼠标右键）

            zedGraphControl.ContextMenu = ctm;

            // Tooltip text comes from zedControl1_PointValueEvent, which needs the matching row in
            // ObsCollect.
            zedGraphControl.PointValueEvent += new ZedGraphControl.PointValueHandler(zedControl1_PointValueEvent);

            zedGraphControl.IsShowPointValues = true;
            // The library's own context menu is turned off; the menu set on the control above
            // takes its place.
            zedGraphControl.IsShowContextMenu = false;

            // Starting range of -1 to 1, which the sampling code widens by factors of 1.1.
            zedGraphControl.GraphPane.YAxis.Scale.Max = 1;
            zedGraphControl.GraphPane.YAxis.Scale.Min = -1;
            zedGraphControl.GraphPane.XAxis.Scale.Min = 0.0;

            var graphPane = zedGraphControl.GraphPane;
            // Clearing first means repeat calls on the same control end with three curves, not
            // more.
            graphPane.CurveList.Clear();
            graphPane.GraphObjList.Clear();

            graphPane.Title.Text = " ";
            graphPane.XAxis.Title.Text = "";
            graphPane.YAxis.Title.Text = "";
            graphPane.XAxis.MinorGrid.IsVisible = false;

            graphPane.XAxis.MinorTic.IsOutside = false;
            graphPane.XAxis.MinorTic.IsInside = false;
            graphPane.XAxis.MinorTic.IsOpposite = false;
            graphPane.XAxis.MajorTic.IsOutside = false;
            graphPane.XAxis.MajorTic.IsInside = true;
            graphPane.XAxis.MajorTic.IsOpposite = false;
            graphPane.YAxis.MinorGrid.IsVisible = false;

            graphPane.YAxis.MinorTic.IsOutside = false;
            graphPane.YAxis.MinorTic.IsInside = false;
            graphPane.YAxis.MinorTic.IsOpposite = false;
            graphPane.YAxis.MajorTic.IsOutside = false;
            graphPane.YAxis.MajorTic.IsInside = true;
            graphPane.YAxis.MajorTic.IsOpposite = false;

            LineItem myCurve1 = zedGraphControl.GraphPane.AddCurve("V", list1, System.Drawing.Color.Red, ZedGraph.SymbolType.Circle);
            myCurve1.Symbol.Size = 2;
            myCurve1.Symbol.Fill = new Fill(System.Drawing.Color.Blue);

            // The second and third curves get no points anywhere in this window; they only keep
            // the index positions 1 and 2 filled.
            LineItem myCurve2 = zedGraphControl.GraphPane.AddCurve("V", list2, System.Drawing.Color.SpringGreen, ZedGraph.SymbolType.None);
            myCurve1.Tag = 2;
            LineItem myCurve3 = zedGraphControl.GraphPane.AddCurve("V", newList, System.Drawing.Color.Blue, ZedGraph.SymbolType.None);
            myCurve3.Tag = 3;

            zedGraphControl.GraphPane.CurveList[0].Label.IsVisible = true;
            zedGraphControl.GraphPane.CurveList[1].Label.IsVisible = false;
            zedGraphControl.GraphPane.CurveList[2].Label.IsVisible = false;

            // Tag 1 is the value zedControl1_PointValueEvent switches on to build the tooltip;
            // points on other curves show no text.
            zedGraphControl.GraphPane.CurveList[0].Tag = 1;
            zedGraphControl.GraphPane.CurveList[1].Tag = 2;
            zedGraphControl.GraphPane.CurveList[2].Tag = 3;

            graphPane.Border.IsVisible = true;

            // Axis limits must be recalculated before the first redraw.
            zedGraphControl.AxisChange();

            zedGraphControl.Refresh();
        }


        //加入时间信息
        private string zedControl1_PointValueEvent(ZedGraphControl sender, GraphPane pane, CurveItem curve, int iPt)
        {

            string taginfo = "";

            if (!curve.IsBar)
            {
                // Maps a point back to its row by numbering, e.g. X = 4 shows row No "5". First
                // throws if no row matches, for example after the list was edited without the
                // curve.
                ListData odata = ObsCollect.First(o => o.No == (((int)curve[iPt].X) + 1).ToString());

                // Tag is boxed as an int by ZedGraphInit, so this cast assumes the curve came from
                // there.
                int tag = (int)curve.Tag;
                switch (tag)
                {
                    case 1:
                        taginfo = "No.:" + odata.No + System.Environment.NewLine +
                            odata.Data1 + " " + odata.Unit1 + System.Environment.NewLine +
                            odata.Time;
                        break;
                    default:
                        break;
                }
            }

            return taginfo;
        }






        public delegate void DisplayMsgDelegate(MsgType msgType, string msg);
        private delegate void USBMonitorBeginInvokeDelegate();
        //显示信息
        private void DisplayMsg(MsgType msgType, string msg)
        {
            // The message only reaches the console, and msgType is ignored; the extra task plus
            // BeginInvoke leaves the caller unblocked.
            Task.Factory.StartNew(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Console.WriteLine(msg);
                }));
            });
        }


        /// <summary>
        /// Clears rows and curve 0 together, so numbering restarts at "1" at X = 0. It also lifts
        /// the sampling pause a loaded file sets.
        /// </summary>
        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            IsSaveFile = false;
            ObsCollect.Clear();
            zedControl1.GraphPane.CurveList[0].Clear();

        }








        //导出
        //启动一个线程，用于导出数据，导出数据量大时，防止UI卡死
        private Task exportTask;

        /// <summary>
        /// Exports a snapshot of the rows in the format picked in the dialog. The file is written
        /// on a worker task; exportTask keeps it so Window_Closing can wait for it.
        /// </summary>
        private void btnReport_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sf = new SaveFileDialog();
            // FilterIndex is 1-based over these pairs: 1 is xlsx, 2 is csv, 3 is txt.
            sf.Filter = "*.xlsx|*.xlsx|*.csv|*.csv|*.txt|*.txt";
            if (sf.ShowDialog() == true)
            {
                string filename = sf.FileName;

                ModelHandler<ListData> NpoiHandler = new ModelHandler<ListData>();

                // The table and the texts are taken here, on the UI thread that owns the window's
                // resources and adds the sampled rows; rows sampled during the export are not
                // written.
                DataTable data = NpoiHandler.
                    FillDataTable(ObsCollect.ToList());

                // Headers are renamed to the current language; this expects FillDataTable to give
                // at least seven columns in ListData order.
                data.Columns[0].ColumnName = this.FindResource("gridHeader1").ToString();
                data.Columns[1].ColumnName = this.FindResource("gridHeader2").ToString();
                data.Columns[2].ColumnName = this.FindResource("gridHeader3").ToString();
                data.Columns[3].ColumnName = this.FindResource("gridHeader4").ToString();
                data.Columns[4].ColumnName = this.FindResource("gridHeader5").ToString();
                data.Columns[5].ColumnName = this.FindResource("gridHeader6").ToString();
                data.Columns[6].ColumnName = this.FindResource("gridHeader7").ToString();

                string msgDone = this.FindResource("msgExport") as string;
                string msgFailed = this.FindResource("msgExport2") as string;

                // The dialog result, file name, table and both messages were captured beforehand,
                // so the task reads no window state.
                exportTask = Task.Factory.StartNew(() =>
                {
                    bool o_rst = false;

                    // An index outside 1..3 leaves o_rst false, which shows the failure message.
                    switch (sf.FilterIndex)
                    {
                        case 1:


                            if (NPOIHelper.ExportDTtoExcel(data, null, filename))
                            {
                                o_rst = true;
                            }

                            break;
                        case 2:
                            if (CsvHelper.dt2csv(data, filename))
                            {
                                o_rst = true;
                            }
                            break;
                        case 3:
                            if (TxtHelper.dt2txt(data, filename))
                            {
                                o_rst = true;
                            }
                            break;
                    }
                  
                    // The result box is shown from the worker task, not the UI thread.
                    if (o_rst == true)
                    {
                        System.Windows.MessageBox.Show(msgDone, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(msgFailed, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                });
            }
        }



        /// <summary>
        /// Returns a new list holding the same ListData references in the same order; the items
        /// themselves are not copied.
        /// </summary>
        public static IList<ListData> ToResultModelLst(IList<ListData> lst)
        {
            IList<ListData> modellst = new List<ListData>();

            foreach (ListData model in lst)
                modellst.Add(model);

            return modellst;
        }




        /// <summary>
        /// One handler for many menu items and buttons, told apart by the x:Name of the sender.
        /// </summary>
        private void menuFile_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            switch (fe.Name)
            {
                case "btnFile"://导出
                case "menuFile"://导出
                case "menuSave":
                    btnReport_Click(null, new RoutedEventArgs());
                    break;
                case "menuExit"://退出
                    this.Close();
                    break;
                case "menuHelp2":
                    try
                    {
                        // The help file is looked up next to the executable; if it fails to start,
                        // nothing is reported.
                        Process.Start(AppDomain.CurrentDomain.BaseDirectory + "help.chm");
                    }
                    catch
                    {

                    }
                    break;
                case "menuAbout"://关于
                    AboutWindow aboutWindow = new AboutWindow();
                    aboutWindow.Owner = this;
                    aboutWindow.ShowDialog();
                    break;
                case "menuZh":
                    // The choice is saved to the config that Window_ContentRendered reads at
                    // startup, and the culture is switched now.
                    new xmlConfig().WriteConfig("Language", "zh-CN");
                    App.UpdateCulture("zh-CN");
                    menuZh.IsChecked = true;
                    menuEn.IsChecked = false;
                    break;
                case "menuEn":
                    new xmlConfig().WriteConfig("Language", "en-US");
                    App.UpdateCulture("en-US");
                    menuZh.IsChecked = false;
                    menuEn.IsChecked = true;
                    break;
                case "menuLanguage":

                    break;

                case "btnSet"://设置
                case "menuSet"://设置

                    // Modal dialog; the sampling rate is read back only after it closes.
                    Setting win = new Setting();
                    win.Owner = this;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    win.ShowDialog();

                    //读配置文件
                    xmlConfig xmlDoc = new xmlConfig();
                    //重新读取配置信息 Sampling Rate (Sec)
                    int j;
                    // The setting is in seconds and Interval in milliseconds, e.g. "2" gives 2000.
                    // Text that does not parse leaves j at 0.
                    int.TryParse(xmlDoc.ReadConfig("SamplingRateSec"), out j);
                    SamplingTimer.Interval = j * 1000;

                    break;
                case "btnNew":
                case "menuNew":
                    break;
                case "btnOpen":
                case "menuOpen":
                    //打开测试结果
                    System.Windows.Forms.OpenFileDialog dlg_open = new System.Windows.Forms.OpenFileDialog();
                    dlg_open.Filter = "Excel(*.xlsx)|*.xlsx"; //过滤方式
                    string filename = string.Empty;//保存文件的绝对路径

                    // A loaded file sets IsSaveFile, which pauses live sampling until New is
                    // pressed.
                    if (dlg_open.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        filename = dlg_open.FileName;

                        if (filename == "")
                        {
                            break;
                        }
                        else
                        {
                            // Message resource keys are "2002" on success and "0014" on failure.
                            if (openFile(filename))
                            {
                                IsSaveFile = true;
                                string msg = this.FindResource("2002").ToString();
                                MessageBox.Show(msg);
                            }
                            else
                            {
                                IsSaveFile = false;
                                string msg = this.FindResource("0014").ToString();
                                MessageBox.Show(msg);
                            }
                        }
                    }

                    break;

                case "btnZoom":

                    // The zoom window's chart is given the same layout; CurveWindow gets this
                    // window in its constructor.
                    CurveWindow curveWindow = new CurveWindow(this);
                    curveWindow.Owner = this;
                    ZedGraphInit(curveWindow.zedControl1);
                    curveWindow.ShowDialog();
                    break;
                default:
                    break;
            }
        }




        //读取导出生成的xlsx文档
        private bool openFile(string filename)
        {
            // Loads a workbook written by the xlsx export back into ObsCollect and curve 0. Any
            // exception, such as a missing cell, returns false, and rows already added stay in the
            // list.
            try
            {
                IWorkbook wk;
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {

                    // An empty file is rejected before NPOI tries to parse it.
                    if (fs.Length == 0)
                    {
                        return false;
                    }
                    wk = new XSSFWorkbook(fs);

                    // Only a header row with exactly seven cells, the export's column count, is
                    // accepted.
                    if (wk.GetSheetAt(0).GetRow(0).LastCellNum != 7)//列数
                    {
                        return false;
                    }
                }


                if (wk.NumberOfSheets > 0)
                {
                    ISheet sheet = wk.GetSheetAt(0);
                    for (int i = 0; i <= sheet.LastRowNum; i++)
                    {
                        IRow row = sheet.GetRow(i);
                        // Row 0 is the header; reaching it clears current rows and the curve, so
                        // loaded rows replace live ones.
                        if (i == 0)//标头
                        {
                            //载入
                            btnNew_Click(null, new RoutedEventArgs());
                        }
                        else
                        {
                            // Cells are read as text, including No, so the tooltip match on No and
                            // later numbering depend on the saved text.
                            ListData data = new ListData();
                            data.No = row.GetCell(0).ToString();
                            data.Fun = row.GetCell(1).ToString();
                            data.Data1 = row.GetCell(2).ToString();
                            data.Unit1 = row.GetCell(3).ToString();
                            data.Data2 = row.GetCell(4).ToString();
                            data.Unit2 = row.GetCell(5).ToString();
                            data.Time = row.GetCell(6).ToString();

                            ObsCollect.Add(data);


                            // The curve is rebuilt from every row after each data row, so it
                            // always matches the list. Loading n rows plots about n²/2 points in
                            // all; a chart error here is swallowed and loading goes on.
                            try
                            {

                                zedControl1.GraphPane.CurveList[0].Clear();
                                zedControl1.GraphPane.CurveList[0].Label.Text = ObsCollect.Last().Unit1;

                                foreach (var item in ObsCollect)
                                {
                                    float reading = 0;
                                    switch (item.Data1)
                                    {
                                        case "0L":
                                        case "OL":
                                            reading = 2147483642;
                                            break;
                                        default:
                                            if (!float.TryParse(item.Data1, NumberStyles.Float | NumberStyles.AllowThousands, new CultureInfo("zh-CN"), out reading))
                                                reading = float.NaN;
                                            break;
                                    }

                                    // Same conversion, gap, clamping and axis widening as the
                                    // sampling handler; change both together.
                                    double pointX = zedControl1.GraphPane.CurveList[0].Points.Count;
                                    bool isDraw = true;

                                    if (float.IsNaN(reading))
                                    {
                                        zedControl1.GraphPane.CurveList[0].AddPoint(pointX, PointPair.Missing);
                                        isDraw = false;
                                    }

                                    if (reading >= 2147483642)
                                    {
                                        zedControl1.GraphPane.CurveList[0].AddPoint(pointX, int.MaxValue);
                                        isDraw = false;
                                    }
                                    if (reading <= -2147483642)
                                    {
                                        zedControl1.GraphPane.CurveList[0].AddPoint(pointX, int.MinValue);
                                        isDraw = false;
                                    }
                                    if (isDraw)
                                    {
                                        zedControl1.GraphPane.CurveList[0].AddPoint(pointX, reading);

                                        double dymax = Math.Max(zedControl1.GraphPane.YAxis.Scale.Max, reading);
                                        if (dymax != zedControl1.GraphPane.YAxis.Scale.Max)
                                        {
                                            zedControl1.GraphPane.YAxis.Scale.Max = dymax * 1.1;
                                        }

                                        double dymin = Math.Min(zedControl1.GraphPane.YAxis.Scale.Min, reading);
                                        if (dymin != zedControl1.GraphPane.YAxis.Scale.Min)
                                        {
                                            zedControl1.GraphPane.YAxis.Scale.Min = dymin * 1.1;
                                        }
                                    }
                                }

                                zedControl1.AxisChange();
                                zedControl1.Refresh();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                // Reached after all rows are read, including a sheet with only a header, which
                // leaves the list empty.
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }




        //语言选择初始化
        private void menuLanguage_Loaded(object sender, RoutedEventArgs e)
        {
            // Any saved value other than "en-US", empty included, checks Chinese.
            xmlConfig xmlDoc = new xmlConfig();
            string lang = xmlDoc.ReadConfig("Language");
            if (lang == "en-US")
            {
                menuEn.IsChecked = true;
                menuZh.IsChecked = false;
            }
            else
            {
                menuEn.IsChecked = false;
                menuZh.IsChecked = true;
            }
        }


        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Runs once the window is first drawn. It resets the config, applies the saved
            // language and fills the port box with the dongle's ports.
            xmlConfig xmlDoc = new xmlConfig();
            xmlDoc.IniReset();
            //读配置文件
            string lang = xmlDoc.ReadConfig("Language");
            App.UpdateCulture(lang);

            string[] SPortNames = System.IO.Ports.SerialPort.GetPortNames();

            // Only ports that both exist now and belong to the dongle's IDs are listed.
            List<String> spCOM = Common.ComPortNames("0451", "16AA");
            
            if (SPortNames.Length != 0)
            {
                //获取有多少个COM口
                foreach (string sCOM in SPortNames)
                {
                    if (spCOM.Contains(sCOM))
                        cbo_COM.Items.Add(sCOM);
                }
                if (cbo_COM.Items.Count > 0)
                {
                    cbo_COM.SelectedIndex = 0;
                }
            }
            else
            {
                // Shown only when the machine has no serial ports at all; ports that exist but do
                // not match leave the box empty with no message.
                string msg = this.FindResource("2020").ToString();
                System.Windows.MessageBox.Show(msg);
            }
        }




        private void Window_Closing(object sender, CancelEventArgs e)
        {
            //测试结果未保存时，提示是否导出
            if (IsSaveFile == false && ObsCollect.Count != 0)
            {
                // Yes on the prompt starts an export; the exportTask wait below keeps it from
                // being cut off.
                IfSaveWindow win = new IfSaveWindow();
                win.Owner = this;
                if (win.ShowDialog().Value == true)
                {
                    //退出前导出文件
                    btnReport_Click(null, new RoutedEventArgs());
                }
            }

            if (scanWindow != null)
            {
                scanWindow.Close();
            }

            // Timers and the USB watcher stop before the link is torn down, so no tick or device
            // event runs mid-shutdown.
            ReconnectTimer.Stop();

            SamplingTimer.Stop();//关采样定时器
            SamplingTimer.Close();

            myUsb.RemoveUSBEventWatcher();



            // Queued sampling callbacks check this flag and then do nothing.
            formClosing = true; //程序已关闭

            IsConnnected = false;
            // With no address left, a reconnect tick that still slips through skips re-linking.
            connectInfo.bDA = null;

            // Sends the terminate commands if the port is open; this blocks about two seconds.
            btnEnd_Click(null, new RoutedEventArgs());


            formClosing = true;//程序是否关闭
            if (scanWindow != null)
            {
                scanWindow.Close();
            }

            // An export started by the prompt above finishes first; then the process ends at
            // once, whatever other windows or threads are still running.
            if (exportTask != null)
            {
                exportTask.Wait();
            }
            // The process exits directly instead of letting Closing finish, so threads or windows
            // still open do not keep it alive.
            Environment.Exit(0);
        }



        /// <summary>
        /// Writes BTTerminateLink with 0xFFFE and then 0x0000, pausing 1 s after each on the
        /// calling thread. It does nothing unless a port is open.
        /// </summary>
        private void btnEnd_Click(object sender, RoutedEventArgs e)
        {
            if (comMgr != null && comMgr.comPort.IsOpen)
            {
                comMgr.WriteData(CMDBT.BTTerminateLink(0xFFFE));
                Thread.Sleep(1000);
                comMgr.WriteData(CMDBT.BTTerminateLink(0x0000));
                Thread.Sleep(1000);
            }
        }


        /// <summary>
        /// Reopens the selected port with a new ComManager, sends CMDBT.BTInit and shows the scan
        /// dialog.
        /// </summary>
        private void btn_Scan_Click(object sender, RoutedEventArgs e)
        {
            if (cbo_COM.SelectedIndex != -1)
            {
                string port_name = cbo_COM.SelectedItem.ToString();
                // The old port is closed first so the same port name can be opened again.
                if (comMgr != null)
                {
                    comMgr.ClosePort();
                }

                comMgr = new ComManager(port_name);
                comMgr.CurrentTransmissionType = ComManager.TransmissionType.Hex;
                // Incoming bytes reach RxDataHandler only if the port opens, because the delegate
                // is attached after OpenPort.
                ReceiveDataInd = new ComManager.FP_ReceiveDataInd(RxDataHandler);

                comMgr.DisplayMsgCallback = new DisplayMsgDelegate(DisplayMsg);

                if (comMgr.OpenPort() == true)
                {
                    comMgr.fp_RxDataInd = ReceiveDataInd;
                    DisplayMsg(MsgType.Info, string.Format("Open {0} Succed!", port_name));
                    // The init command is sent before the scan dialog opens, so device events can
                    // already arrive while it is shown.
                    comMgr.WriteData(CMDBT.BTInit);


                    // The scan dialog is modal, and this handler waits here until it closes.
                    if (IsBluetoothLE)
                    {
                        scanWindow.Owner = this;
                        scanWindow.ShowDialog();
                    }
                    else
                    {
                        // Retries creating the scan window when the constructor probe failed; on
                        // success the dialog is not shown on this click, only on the next.
                        if (scanWindow == null)
                        {
                            try
                            {
                                scanWindow = new ScanWindow(this);
                                IsBluetoothLE = true;
                            }
                            catch
                            {
                                IsBluetoothLE = false;

                                string msg = this.FindResource("msgBLE").ToString();
                                System.Windows.MessageBox.Show(msg);
                            }
                        }
                    }
                }
            }
            else
            {
                string msg = this.FindResource("2020").ToString();
                System.Windows.MessageBox.Show(msg);
            }
        }







        /// <summary>
        /// Runs every 5 s after a disconnect. While unlinked it resends the establish command to
        /// the last address; once linked it polls with BTWriteChar(0) until a parse is seen, then
        /// stops.
        /// </summary>
        private void ReconnectTimer_Tick(object sender, EventArgs e)
        {
            // The 1 s sleep between the two writes blocks the UI thread, since DispatcherTimer
            // ticks there.
            if (!IsConnnected && connectInfo.bDA != null)
            {
                LinkSlave linkSlave = new LinkSlave();
                linkSlave.addrBDA = connectInfo.bDA;
                if (comMgr != null && comMgr.comPort.IsOpen)
                {
                    comMgr.WriteData(CMDBT.BTEstablish(linkSlave));
                    Thread.Sleep(1000);
                    comMgr.WriteData(CMDBT.BTWriteChar(0));
                }
            }

            // A link counts as restored only when data flows; until IsPrasing is set, the write is
            // repeated on each tick.
            if (IsConnnected)
            {
                if (!IsPrasing)
                {
                    if (comMgr != null && comMgr.comPort.IsOpen)
                    {
                        comMgr.WriteData(CMDBT.BTWriteChar(0));
                    }
                }
                else ReconnectTimer.Stop();//收到数据后关定时器

            }

        }


        #region 数据解析
        /// <summary>
        /// May run off the UI thread. The flag is raised at once and the LCD update queued, and the
        /// sampling tick reads both on the dispatcher.
        /// </summary>
        private void dataanalysis_DataChange(DataInformation data)
        {
            IsPrasing = true;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                meterLCD.UpdateLCD(data);
            }));
        }

        /// <summary>
        /// Bytes are queued and then parsed, so a frame split across reads can be completed by a
        /// later call; the parser raises the cmdBT events wired in the constructor.
        /// </summary>
        private void RxDataHandler(byte[] data, uint length)
        {
            cmdBT.commParser.EnQueueData(data);
            cmdBT.Prase();
        }

        /// <summary>
        /// Hands raw meter bytes to MeterAnalysis, which raises DataChange on a complete reading.
        /// </summary>
        private void OnBleDataRecevied(byte[] buffer)
        {
            dataanalysis.addByte(buffer);
        }

        /// <summary>
        /// Invoke is synchronous, so the parser waits until the device is added to the scan list.
        /// </summary>
        private void OnAddBleDevice(LinkSlave linkSlave)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (scanWindow != null)
                {
                    scanWindow.AddDevice(linkSlave);
                }
            }));
        }

        private void OnBleScanCancelNotify()
        {
            if (scanWindow != null)
                scanWindow.stopStoryboard();
        }

        /// <summary>
        /// On the UI thread it marks the link down, resets the parse flag and starts the reconnect
        /// timer.
        /// </summary>
        private void OnBleDisConnectNotify(ConnectInfo tmpDisconnectInfo)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                IsConnnected = false;

                IsPrasing = false;

                meterLCD.IsConnect = false;

                ReconnectTimer.Start();

                string msg = "Device Disconnected!  BDAddr = " + tmpDisconnectInfo.bDA;
                DisplayMsg(MsgType.Info, msg);
            }));
        }

        /// <summary>
        /// Saves the connect info whose address the reconnect timer later re-links to.
        /// </summary>
        private void OnBleConnectNotify(ConnectInfo tmpConnectInfo)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                connectInfo = tmpConnectInfo;
                IsConnnected = true;

                meterLCD.IsConnect = true;

                string msg = "Device Connected!  BDAddr = " + connectInfo.bDA;
                DisplayMsg(MsgType.Info, msg);


            }));
        }


        #endregion

        #region USB监控
        //USB监听
        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            // Handles WMI events on the watcher's thread and hands the UI work to the dispatcher.
            // An arrival adds the dongle's port to the list; a removal closes it.
            if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
            {
                Debug.WriteLine("插入");
                // 遍历发送USB插入事件
                foreach (USBControllerDevice Device in USBMonitor.WhoUSBControllerDevice(e))
                {
                    //hub和root controller都会回传

                    if (Device.Dependent.ToLower().Contains(StrPIDVID) && Device.Dependent.ToLower().Contains("usb"))
                    {
                        //刷新，显示在界面上
                        this.Dispatcher.BeginInvoke(new USBMonitorBeginInvokeDelegate(usbInsert), new object[] { });
                    }
                }
            }
            else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
            {
                // A single unplug can report several matching entries, so usbRemove may be queued
                // more than once; it tolerates a null comMgr and an empty list.
                foreach (USBControllerDevice Device in USBMonitor.WhoUSBControllerDevice(e))
                {

                    if (Device.Dependent.ToLower().Contains(StrPIDVID) && Device.Dependent.ToLower().Contains("usb"))
                    {
                        this.Dispatcher.BeginInvoke(new USBMonitorBeginInvokeDelegate(usbRemove), new object[] { });
                    }

                }
            }

        }
        /// <summary>
        /// Closes a port whose device may already be gone. It stops the stream's event loop through
        /// ShutdownEventLoopHandler first, and errors from the close calls are ignored.
        /// </summary>
        private static void SafeDisconnect(System.IO.Ports.SerialPort port,
    System.IO.Stream internalSerialStream)
        {
            // safely:
            //  1. Clean up the SerialPort's finalization.
            //  2. Disable the loop waiting on CommEvent
            //  3. Close the BaseStream
            //  4. Close the SerialPort 
            // Note that exceptions thrown by port.Close and Stream.Close can be ignored safely.

            GC.SuppressFinalize(port);
            // Both finalizers are suppressed, so nothing closes these objects again later.
            GC.SuppressFinalize(internalSerialStream);
            ShutdownEventLoopHandler(internalSerialStream);
            try { internalSerialStream.Close(); } catch { }
            try { port.Close(); } catch { }
        }


        /// <summary>
        /// Reads non-public fields of the runtime's serial stream by reflection. If any expected
        /// field is missing it returns without doing anything, and every exception is swallowed.
        /// </summary>
        static void ShutdownEventLoopHandler(System.IO.Stream internalSerialStream)
        {
            try
            {
                System.Reflection.FieldInfo eventRunnerField = internalSerialStream.GetType()
                                .GetField("eventRunner",
                                System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.NonPublic);

                // if nothing changed with the runtime, we short out here
                if (eventRunnerField == null) { return; }

                // get the loop event runner instance
                object eventRunner = eventRunnerField.GetValue(internalSerialStream);

                // get its type
                Type serialStreamType = eventRunner.GetType();

                // and get the endEventLoop field
                System.Reflection.FieldInfo endEventLoop = serialStreamType.GetField("endEventLoop",
                                                            System.Reflection.BindingFlags.Instance |
                                                            System.Reflection.BindingFlags.NonPublic);

                System.Reflection.FieldInfo eventLoopEndedSignal = serialStreamType
                                                                        .GetField("eventLoopEndedSignal",
                                                                        System.Reflection.BindingFlags.Instance |
                                                                        System.Reflection.BindingFlags.NonPublic);

                System.Reflection.FieldInfo waitCommEventWaitHandle = serialStreamType
                                                                            .GetField("waitCommEventWaitHandle",
                                                                            System.Reflection.BindingFlags.Instance |
                                                                             System.Reflection.BindingFlags.NonPublic);

                // if something changed, we short out
                if ((endEventLoop == null) || (eventLoopEndedSignal == null) || (waitCommEventWaitHandle == null))
                { return; }

                // get the handle on which the method waits for the event loop to end
                System.Threading.WaitHandle eventLoopEnded = (System.Threading.WaitHandle)(eventLoopEndedSignal.GetValue(eventRunner));

                // get the callback for the WaitCommEvent
                System.Threading.ManualResetEvent waitCommEvent = (System.Threading.ManualResetEvent)(waitCommEventWaitHandle.GetValue(eventRunner));

                // tell the loop to end
                endEventLoop.SetValue(eventRunner, true);

                // trigger the loop from the WaitCommEvent
                do
                {
                    // Keeps waking the wait until the loop signals that it has ended, checking
                    // every 2 s; the calling thread blocks until then.
                    waitCommEvent.Set();
                }
                while (!eventLoopEnded.WaitOne(2000));
            }
            catch
            { }
        }
        /// <summary>
        /// Appends matching ports that are not listed yet to the combo box; usbRemove empties it.
        /// </summary>
        private void usbInsert()
        {
            // Runs on the UI thread through the dispatcher, since it edits the combo box.
            Debug.WriteLine("-----------------usbInsert----------------------------");
            string[] SPortNames = System.IO.Ports.SerialPort.GetPortNames();
            // Uses the same ID filter as Window_ContentRendered, so both list the same kind of
            // port.
            List<String> spCOM = Common.ComPortNames("0451", "16AA");
            if (SPortNames.Length != 0)
            {
                //获取有多少个COM口
                foreach (string sCOM in SPortNames)
                {
                    // One plug can queue several calls, so a port already listed is not added again.
                    if (spCOM.Contains(sCOM) && !cbo_COM.Items.Contains(sCOM))
                        cbo_COM.Items.Add(sCOM);
                }
                // Selects the first entry again, which may replace the user's choice.
                if (cbo_COM.Items.Count > 0)
                {
                    cbo_COM.SelectedIndex = 0;
                }
            }
        }
        /// <summary>
        /// Marks the link down, closes the port through SafeDisconnect and drops comMgr, so a new
        /// scan click builds a fresh ComManager.
        /// </summary>
        private void usbRemove()
        {
            Debug.WriteLine("-----------------usbRemove----------------------------");

            IsConnnected = false;

            // A port that is no longer open is skipped, and only the reference is dropped below.
            if (comMgr != null && comMgr.comPort != null && comMgr.comPort.IsOpen)
            {
                SafeDisconnect(comMgr.comPort, comMgr.comPort.BaseStream);
            }

            comMgr = null;

            try
            {
                // The whole list is cleared, not only the removed port; usbInsert fills it again
                // when a matching device arrives.
                cbo_COM.Items.Clear();
            }
            catch (Exception)
            {
            }
        }
        #endregion


    }
}
