/*
 * Runs the application's main window and wires it to shared state in CCommonInfo. Construction
 * builds the view model, then applies branding from the current vendor value (logos, title and
 * device-model sizing) and loads the recent-files menu. Loaded fills the screen work area, hooks
 * header dragging, subscribes to the wired or network communication objects chosen by the
 * communication mode, registers messenger handlers and starts a 100 ms dispatcher timer with
 * mainStep set to LOADING. InitControls rebuilds the shared group and device-model lists, binds
 * them to four list controls and moves mainStep to IDE. Unloaded removes the subscriptions, stops
 * the timer, releases the wired link and the short TCP manager, and calls StopHttpServer.
 */
using CommunityToolkit.Mvvm.Messaging;
using MELVILIX.BLCommand;
using MELVILIX.DIComm;
using DY.UIControl;
using MELVILIX.VMModel;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TNetManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned once in the constructor, before UpdateRecentFilesMenu runs, so that call can
        /// rely on it being set.
        /// </summary>
        private readonly RecentFilesManager _recentFilesManager;

        //横幅模式下鼠标操作
        bool _isHeadDragging = false;
        Point _startPoint;

        private List<string> _comList = new List<string>();
        #region 数据
        //不同阶段同时调用 ，加锁防止操作同一个变量，造成异常
        object lcktimer = new object();
        /// <summary>
        /// Separate lock instances, so device, group and sync-load work each serialize only against
        /// their own kind, not against one another.
        /// </summary>
        object lckdevice = new object();
        object lckgroup = new object();
        object lckSynLoad = new object();


        //数据处理相关
        ucEQ ucEQ = null;

        /// <summary>
        /// The view model; the constructor also makes it the DataContext, so every XAML binding
        /// without its own source resolves against it.
        /// </summary>
        MainModel mainModel = null;

        private bool _isDragging = false;
        /// <summary>
        /// Tracks the start-up stage: Loaded sets LOADING and InitControls sets IDE.
        /// </summary>
        private MAINSTEP mainStep;
        private ONLINETYPE onLineType;
        #endregion

        #region 消息 缓存池
        /// <summary>
        /// A concurrent queue, so producers on communication threads and a consumer on the UI
        /// thread can enqueue and dequeue without extra locking.
        /// </summary>
        private readonly ConcurrentQueue<CommMessage> _messageQueue = new();


        //消息处理间隔
        const int WINMESSAGE_DELAY = 1000;   //窗口消息
        /// <summary>
        /// Used as the main DispatcherTimer interval: 100 ms gives ten ticks per second.
        /// </summary>
        const int CHART_DELAY = 100;             //显示更新频率  110MS
        const int UIUPDATE_DELAY = 20;      //UI更新时间
        const int UIMODEL_DELAY = 5;      //UI更新模式
        const int UIMODELSTEP_DELAY = 1;      //UI更新模式

        const int OPERATION_DELAY = 20;     //UI更新时间

        const int SHUTDOWN_DELAY = 200;     //关机相关时间

        // 滑动组件池
        private ControlPool _controlPool = new ControlPool();

        //系统加载
        SysLoading? sysLoading;

        #endregion
        #region 变量
        /// <summary>
        /// Created and started in Loaded, stopped and detached in Unloaded; its Tick runs on the UI
        /// thread, so Maintimer_Tick may touch controls directly.
        /// </summary>
        DispatcherTimer maintimer = null;

        private CancellationTokenSource? _cancellationTokenSource;

        //最大化 状态
        Boolean bWindowStateMax = true;
        #endregion
        #region 状态栏更新
        public event MainFindStepChangedEventHandler? MainFindStepChanged;
        private DateTime _eqQueryStartTime; // 记录查询开始时间
        /// <summary>
        /// 10000 ms, that is ten seconds.
        /// </summary>
        private const int EQ_QUERY_TIMEOUT_MS = 10000; // 超时时间
        private Task? _currentQueryTask; // 当前任务引用
        #endregion
        #region 设备状态定时查询
        private CancellationTokenSource? _queryTaskCts;
        private readonly object _queryTaskLock = new object();
        private bool _queryTaskPaused = false; // 控制查询任务的状态
        #endregion
        #region EQ 队列处理
        private bool _isProcessingRunning = false;
        private bool eqUpdated1 = false;
        private bool eqUpdated2 = false;
        private bool eqUpdated3 = false;
        private bool eqUpdated4 = false;
        private readonly object _eqUpdateLock = new object();
        #endregion
        #region "拖动器件变量"
        //当前选中设备 用于拖拽
        MELVILIX.UIDevice.ucDevice dragSourceDevice;

        #endregion
        #region 文档目录

        private string docsPath = "";

        #endregion
        #region HTTP 监听
        private HttpListener? httpListener;
        private Thread? listenerThread;
        private const int PORT = 9080;
        /// <summary>
        /// volatile, so a value written on one thread is seen at once by reads on another without
        /// taking serverLock.
        /// </summary>
        private volatile bool isServerRunning;
        private readonly object serverLock = new();
        #endregion
        #region UDP 消息处理
        private CancellationTokenSource? _processingCts;
        private Channel<TCPCommMessage>? _udpMessageChannel;
        private ChannelWriter<TCPCommMessage>? _udpMessageWriter;
        private ChannelReader<TCPCommMessage>? _udpMessageReader;
        private const string szUdpBroadCast = "Velnotro";
        /// <summary>
        /// Initial count 10: at most ten holders may be inside the guarded section at once, and an
        /// eleventh WaitAsync waits until one of them releases.
        /// </summary>
        private readonly SemaphoreSlim _tcpProcessingSemaphore = new SemaphoreSlim(10);
        private readonly List<Task> _processingTasks = new List<Task>();
        #endregion
        #region 自动查找设备
        private int ntcpfindcount = 0;
        #endregion
        #region 属性
        // 公开属性
        public int DeviceModeWidth
        {
            // Backed by a dependency property, so SetValue raises change notification for XAML
            // bindings; the int cast requires the stored value to be an int. The other size
            // properties below follow the same pattern.
            get { return (int)GetValue(DeviceModeWidthProperty); }
            set { SetValue(DeviceModeWidthProperty, value); }
        }

        // 公开属性
        public int DeviceModeFontSize
        {
            // Set per vendor value by SetDeviceModeStyleByCompany; vendor values whose branch
            // makes no assignment leave whatever value it already held.
            get { return (int)GetValue(DeviceModeFontSizeProperty); }
            set { SetValue(DeviceModeFontSizeProperty, value); }
        }

        // 公开属性
        public int MenuWidth
        {
            // UpdateMenuWidth scales this from its current value rather than from a fixed base, so
            // the result depends on what it held before the call.
            get { return (int)GetValue(MenuWidthProperty); }
            set { SetValue(MenuWidthProperty, value); }
        }

        // 公开属性
        public int InputTxtWidth
        {
            get { return (int)GetValue(InputTxtWidthProperty); }
            set { SetValue(InputTxtWidthProperty, value); }
        }

        // 公开属性
        public int MenuFontSize
        {
            // UpdateMenuWidth lowers this to 12 when the work area is narrower than 1500.
            get { return (int)GetValue(MenuFontSizeProperty); }
            set { SetValue(MenuFontSizeProperty, value); }
        }

        // 公开属性
        public int FlagFontSize
        {
            get { return (int)GetValue(FlagFontSizeProperty); }
            set { SetValue(FlagFontSizeProperty, value); }
        }
        #endregion
        #region 初始化处理
        /// <summary>
        /// Order matters: InitializeComponent must run first because SetLogoImage and the branding
        /// methods write to named controls such as imgLogo and btnManual, which exist only after
        /// it. Loaded and Unloaded are hooked here, so wiring and teardown happen once the visual
        /// tree exists and once it goes away.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            mainModel = new MainModel();

            mainModel.szSoftwareVersion = "1.3.8"; //  版本约定:小版本是bug修订日期,发布版本去除小版本

            DataContext = mainModel;

            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;

            // 初始化最近文件管理器
            _recentFilesManager = new RecentFilesManager();
            // Stale entries are dropped before the menu is built, so the first menu shown lists
            // only files that pass the manager's check.
            _recentFilesManager.CleanupInvalidFiles();
            UpdateRecentFilesMenu();

            // Logo first, then title, then device-model sizing; each reads
            // CCommonInfo.currentCompany, so that value must already be set before the window is
            // constructed.
            SetLogoImage();
            SetApplicationTitle();
            SetDeviceModeStyleByCompany();
        }
        private void SetLogoImage()
        {
            // The two paths are chosen by two separate switches on the same vendor value; keep
            // them in step when adding a value.
            string imagePath = GetImagePath();
            string imagePathSmall = GetSmallImagePath();

            imgLogo.Source = new BitmapImage(new Uri(imagePath, UriKind.Relative));
            imgLogoSmall.Source = new BitmapImage(new Uri(imagePathSmall, UriKind.Relative));
        }
        /// <summary>
        /// Returns the large logo path and, as a side effect, changes imgLogo size and alignment
        /// for some vendor values and collapses btnManual for one. For example, in the branch that
        /// sets Width to 270, the logo is right-aligned at 270 wide and its Height stays as the
        /// XAML set it.
        /// </summary>
        private string GetImagePath()
        {
            string retImagePath = "/Images/Logo.png";
            switch (CCommonInfo.currentCompany)
            {
                case Company.DY:
                    retImagePath = "/Images/Logo.png";
                    break;
                case Company.SYLAZO:
                    retImagePath = "/Images/Logopsys.png";
                    imgLogo.Width = 270;
                    imgLogo.HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                case Company.BRASAVAN:
                    retImagePath = "/Images/LogoBrasavan.png";
                    break;
                case Company.CYRITO:
                    retImagePath = "/Images/LogoCYRITO.png";
                    imgLogo.Height = 68;
                    imgLogo.HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                case Company.SYLALIA:
                    retImagePath = "/Images/LogoSYLALIA.png";
                    imgLogo.Height = 63;
                    imgLogo.HorizontalAlignment = HorizontalAlignment.Right;
                    btnManual.Visibility = Visibility.Collapsed;
                    break;
                case Company.PELLELIX:
                    retImagePath = "/Images/LogoPELLELIX.png";
                    imgLogo.Height = 68;
                    imgLogo.HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                case Company.ZALROVEX:
                    retImagePath = "/Images/LogoZALROVEX.png";
                    imgLogo.Height = 68;
                    imgLogo.HorizontalAlignment = HorizontalAlignment.Right;
                    break;
                // Any vendor value not listed falls back to the same path as the first case, with
                // no layout change.
                default:
                    //默认为RALDALIA
                    retImagePath = "/Images/Logo.png";
                    break;
            }
            return retImagePath;
        }
        /// <summary>
        /// Writes the dependency properties only for vendor values that need a non-global look; the
        /// others leave them untouched, so the XAML or property defaults stay in force.
        /// </summary>
        private void SetDeviceModeStyleByCompany()
        {
            switch (CCommonInfo.currentCompany)
            {
                case Company.DY:
                    //默认使用全局样式
                    break;
                case Company.SYLAZO:
                    DeviceModeFontSize = 14;
                    break;
                case Company.BRASAVAN:
                    //默认使用全局样式
                    break;
                case Company.CYRITO:
                    DeviceModeWidth = 108;
                    DeviceModeFontSize = 12;
                    break;
                case Company.SYLALIA:
                    //默认使用全局样式
                    break;
                case Company.PELLELIX:
                    DeviceModeWidth = 80;
                    DeviceModeFontSize = 14;
                    break;
                case Company.ZALROVEX:
                    DeviceModeWidth = 80;
                    DeviceModeFontSize = 14;
                    break;
                default:
                    //默认为RALDALIA
                    break;
            }
        }
        /// <summary>
        /// Same pattern as GetImagePath but with no layout side effects; unknown vendor values fall
        /// back to the first case's file.
        /// </summary>
        private string GetSmallImagePath()
        {
            string retImagePath = "/Images/logosmall.png";
            switch (CCommonInfo.currentCompany)
            {
                case Company.DY:
                    retImagePath = "/Images/logosmall.png";
                    break;
                case Company.SYLAZO:
                    retImagePath = "/Images/logosmallpsys.png";
                    break;
                case Company.BRASAVAN:
                    retImagePath = "/Images/logosmallvento.png";
                    break;
                case Company.CYRITO:
                    retImagePath = "/Images/logosmallltm.png";
                    break;
                case Company.SYLALIA:
                    retImagePath = "/Images/logosmallbtb.png";
                    break;
                case Company.PELLELIX:
                    retImagePath = "/Images/logosmallpellelix.png";
                    break;
                case Company.ZALROVEX:
                    retImagePath = "/Images/logosmallpaxos.png";
                    break;
                default:
                    //默认为RALDALIA
                    retImagePath = "/Images/logosmall.png";
                    break;
            }
            return retImagePath;
        }
        /// <summary>
        /// Picks a display title from the vendor value, with the default branch covering unknown
        /// values.
        /// </summary>
        private void SetApplicationTitle()
        {
            // 获取当前公司并设置Title
            string companyText = "TNETManager"; // 默认值
            Company currentCompany = CCommonInfo.currentCompany;
            switch (currentCompany)
            {
                case Company.DY:
                    companyText = "T-NET Manager";
                    break;
                case Company.SYLAZO:
                    companyText = "P.sysManager";
                    break;
                case Company.BRASAVAN:
                    companyText = "V-NET Manager";
                    break;
                case Company.CYRITO:
                    companyText = "TNETManager";
                    break;
                case Company.SYLALIA:
                    companyText = "TNETManager";
                    break;
                case Company.PELLELIX:
                    companyText = "T-NET Manager";
                    break;
                case Company.ZALROVEX:
                    companyText = "T-NET Manager";
                    break;
                default:
                    companyText = "T-NET Manager";
                    break;
            }
            // Besides this window, every MainWindow already in Application.Current.Windows gets
            // the same title, so the open instances agree.
            this.Title = companyText;

            // 所有已显示的MainWindow实例同步更新
            foreach (Window window in Application.Current.Windows)
            {
                if (window is MainWindow mainWindow)
                {
                    mainWindow.Title = companyText;
                }
            }
        }
        #endregion
        #region 外界更新
        /// <summary>
        /// Runs once the visual tree exists: sizes the window, wires input, subscribes to the
        /// communication layer and starts the timer, setting mainStep to LOADING last.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 获取工作区尺寸（自动适配显示器分辨率和任务栏位置）
            var workArea = SystemParameters.WorkArea;

            // 设置窗口尺寸匹配工作区
            this.Left = workArea.Left;
            // Setting Left, Top, Width and Height to the work area fills the screen minus the
            // taskbar without using WindowState.Maximized.
            this.Top = workArea.Top;
            this.Width = workArea.Width;
            this.Height = workArea.Height;

            // Only narrower work areas are scaled. A 1366-wide work area gives ratio 1366/1920 ≈
            // 0.711 in UpdateMenuWidth, while 1600 or 1920 leaves the sizes unchanged.
            if (this.Width < 1500)
            {
                UpdateMenuWidth(this.Width);
            }

            // 添加鼠标事件处理
            headerBorder.MouseLeftButtonDown += HeaderBorder_MouseLeftButtonDown;
            // These handlers are removed in MainWindow_Unloaded; keep the two lists matching.
            headerBorder.MouseMove += HeaderBorder_MouseMove;
            headerBorder.MouseLeftButtonUp += HeaderBorder_MouseLeftButtonUp;

            // 监视 自己的大小 
            this.SizeChanged += MainWindow_SizeChanged;

            // 收集本机地址
            CCommonInfo.CollectLocalAddresses();

            // 根据通信模式订阅对应的事件
            SwitchCommunicationMode();
            // SwitchCommunicationMode is async void and waits 500 ms before subscribing. This
            // registration, the firmware button check and the timer start therefore all run before
            // any communication handler is attached.
            RegisterMessages();
            // The firmware upgrade runs over the long TCP link only.
            btnFirmware.Visibility = CCommonInfo.communicationMode == MELVILIX.DIComm.CommunicationMode.TCP ? Visibility.Visible : Visibility.Collapsed;

            // The first tick cannot fire before mainStep is set below: Tick is dispatched on this
            // same UI thread, which stays busy in this handler until it returns.
            maintimer = new DispatcherTimer();
            maintimer.Interval = TimeSpan.FromMilliseconds(CHART_DELAY);
            maintimer.Tick += Maintimer_Tick;
            maintimer.Start();

            mainStep = MAINSTEP.LOADING;

        }
        /// <summary>
        /// Because this is async void, exceptions after the await surface on the dispatcher instead
        /// of reaching a caller, and callers cannot wait for it to finish. Any mode other than
        /// RS485 and TCP leaves the window with no communication handlers at all.
        /// </summary>
        private async void SwitchCommunicationMode()
        {
            // 取消两种模式下 原有的订阅事件
            UnsubscribeAllEvents();
            // 先增加延时 防止取消订阅没有执行完成 就开始执行新的订阅模式
            await Task.Delay(500);

            // Reads the mode when the delay ends, not when the method was called.
            switch (CCommonInfo.communicationMode)
            {
                case MELVILIX.DIComm.CommunicationMode.RS485:
                    // 事件处理
                    CCommonInfo.WiredArrayCommunication.MessageReceived += WiredArrayCommunication_MessageReceived;
                    CCommonInfo.WiredArrayCommunication.StatusChanged += WiredArrayCommunication_StatusChanged;
                    CCommonInfo.WiredArrayCommunication.Error += WiredArrayCommunication_Error;
                    break;
                // TCP mode hooks three objects: UDP for received and sent messages, the
                // short-connection manager for sent messages only, and the long-connection manager
                // for both; StartUDPMessageService is started only on this branch, after those
                // handlers are attached.
                case MELVILIX.DIComm.CommunicationMode.TCP:
                    //UDP
                    CCommonInfo.UDPCommunication.MessageReceived += UDPCommunication_MessageReceived;
                    CCommonInfo.UDPCommunication.MessageSent += UDPCommunication_MessageSent;
                    //短连接
                    CCommonInfo.TcpShortManager.MessageSent += TCPShortCommunication_MessageSent;
                    //长连接
                    CCommonInfo.TcpLongManager.MessageSent += TCPLongCommunication_MessageSent;
                    CCommonInfo.TcpLongManager.MessageReceived += TCPLongCommunication_MessageReceived;

                    //增加UDP消息监听后台处理
                    StartUDPMessageService();

                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Detaches every handler from both the wired and network objects whatever the current
        /// mode, so a switch in either direction starts from none. It is called on a mode switch
        /// and on unload.
        /// </summary>
        private void UnsubscribeAllEvents()
        {
            CCommonInfo.WiredArrayCommunication.MessageReceived -= WiredArrayCommunication_MessageReceived;
            CCommonInfo.WiredArrayCommunication.StatusChanged -= WiredArrayCommunication_StatusChanged;
            CCommonInfo.WiredArrayCommunication.Error -= WiredArrayCommunication_Error;

            CCommonInfo.UDPCommunication.MessageReceived -= UDPCommunication_MessageReceived;
            CCommonInfo.UDPCommunication.MessageSent -= UDPCommunication_MessageSent;

            CCommonInfo.TcpShortManager.MessageSent -= TCPShortCommunication_MessageSent;
            CCommonInfo.TcpLongManager.MessageSent -= TCPLongCommunication_MessageSent;
            CCommonInfo.TcpLongManager.MessageReceived -= TCPLongCommunication_MessageReceived;

            // 异步关闭UDP处理服务 切换UDP TCP模式时有用  如果是直接退出程序， 有可能是MainWindow_Unloaded 处理的异步
            _ = Task.Run(async () =>
            {
                // StopUDPProcessingAsync runs on the thread pool and is not awaited, so this
                // method returns before processing has stopped; any exception it throws is
                // discarded by the empty catch.
                try
                {
                    await StopUDPProcessingAsync();
                }
                catch (Exception)
                {
                    // 忽略异常
                }
            });

        }
        /// <summary>
        /// Scales MenuWidth by the ratio of the actual width to a 1920 reference. With width 1280
        /// the ratio is 0.6667, so a MenuWidth of 300 becomes Convert.ToInt32(200.0) = 200;
        /// Convert.ToInt32 rounds to the nearest integer, with halves going to the even neighbour.
        /// </summary>
        private void UpdateMenuWidth(double curScreenWidth)
        {

            double screenWidth = 1920.0;
            double ratio = curScreenWidth / screenWidth;
            this.MenuWidth = Convert.ToInt32(this.MenuWidth * ratio);

            // These four values are absolute, not scaled, so every width under 1500 gets the same
            // logo width and font sizes.
            imgLogo.Width = 200;
            MenuFontSize = 12;
            InputTxtWidth = 88;
            FlagFontSize = 9;
        }
        /// <summary>
        /// Rebuilds the shared group and device-model lists, rebinds them to the list controls and
        /// ends by setting mainStep to IDE.
        /// </summary>
        private void InitControls()
        {
            CCommonInfo.lstGroup = new List<GroupModel>(); //停止再初始化 用默认的组ID 0

            // The ten groups added below have IDs 1 to 10 with names A to J in order, each
            // starting with nDeviceNum 0.
            AddExpanderGroup("Free");
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 1, szGroupName = "A", szGroupRemark = "Group-A", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 2, szGroupName = "B", szGroupRemark = "Group-B", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 3, szGroupName = "C", szGroupRemark = "Group-C", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 4, szGroupName = "D", szGroupRemark = "Group-D", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 5, szGroupName = "E", szGroupRemark = "Group-E", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 6, szGroupName = "F", szGroupRemark = "Group-F", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 7, szGroupName = "G", szGroupRemark = "Group-G", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 8, szGroupName = "H", szGroupRemark = "Group-H", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 9, szGroupName = "I", szGroupRemark = "Group-I", nDeviceNum = 0 });
            CCommonInfo.lstGroup.Add(new GroupModel { nGroupID = 10, szGroupName = "J", szGroupRemark = "Group-J", nDeviceNum = 0 });

            // 组列表
            lstGroupItem.ItemsSource = CCommonInfo.lstGroup;
            // 组菜单
            lstMenuGroupModelItem.ItemsSource = CCommonInfo.lstGroup;

            // SetDeviceModelByCompany replaces CCommonInfo.lstDeviceMode with a new list, so it
            // must run before the two ItemsSource assignments below; binding first would leave the
            // controls on the old list. The two group controls above share one List instance, and
            // because List<T> raises no change notifications, later additions appear only when
            // ItemsSource is reset or the views are refreshed.
            SetDeviceModelByCompany();
            //菜单设备类型
            lstMenuDeviceModelItem.ItemsSource = CCommonInfo.lstDeviceMode;
            // 设备类型列表
            lstDeviceModeItem.ItemsSource = CCommonInfo.lstDeviceMode;

            //获取COM
            CCommonInfo.GetComPorts();

            mainStep = MAINSTEP.IDE;
        }
        /// <summary>
        /// Builds the device-model list for the current vendor value. szModeName keeps the same
        /// internal name across vendors, szModeNameShow is the label shown, and szModeType is
        /// either A or SA; the same szModeName appears with a different szModeNameShow per vendor.
        /// </summary>
        private void SetDeviceModelByCompany()
        {
            CCommonInfo.lstDeviceMode = new List<DeviceModeModel>(); // 软件初始化时 也可能时断开重连初始化 故需要先清空
            switch (CCommonInfo.currentCompany)
            {
                case Company.DY:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L208A", szModeNameShow = "L208A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L110A", szModeNameShow = "L110A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L112A", szModeNameShow = "L112A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L210A", szModeNameShow = "L210A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "L118SA", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "L218SA", szModeType = "SA" });
                    break;
                case Company.SYLAZO:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L208A", szModeNameShow = "L-208 TA", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "L-118 SA", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "L-218 SA", szModeType = "SA" });
                    break;
                case Company.BRASAVAN:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L208A", szModeNameShow = "VL208x", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L110A", szModeNameShow = "VL110x", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L112A", szModeNameShow = "VL112x", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L210A", szModeNameShow = "VL210x", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "VL118xs", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "VL218xs", szModeType = "SA" });
                    break;
                case Company.CYRITO:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L208A", szModeNameShow = "CASCADE 28A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L112A", szModeNameShow = "CASCADE 112A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "CASCADE 118A SUB", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "CASCADE 218A SUB", szModeType = "SA" });
                    break;
                case Company.SYLALIA:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L210A", szModeNameShow = "S210RX", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "S118RX", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "S218RX", szModeType = "SA" });
                    break;
                case Company.PELLELIX:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L208A", szModeNameShow = "MJL208A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L110A", szModeNameShow = "MJL110A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L112A", szModeNameShow = "MJL112A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L210A", szModeNameShow = "MJL210A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "MJL118SA", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "MJL218SA", szModeType = "SA" });
                    break;
                case Company.ZALROVEX:
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L112A", szModeNameShow = "Zalrovex", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "Zalrovex SUB", szModeType = "SA" });
                    break;
                // Unknown vendor values get the full six-entry list, with display names equal to
                // internal names.
                default:
                    //默认为RALDALIA
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L208A", szModeNameShow = "L208A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L110A", szModeNameShow = "L110A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L112A", szModeNameShow = "L112A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L210A", szModeNameShow = "L210A", szModeType = "A" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L118SA", szModeNameShow = "L118SA", szModeType = "SA" });
                    CCommonInfo.lstDeviceMode.Add(new DeviceModeModel { szModeName = "L218SA", szModeNameShow = "L218SA", szModeType = "SA" });
                    break;
            }
        }
        /// <summary>
        /// Runs on every size change, including the resize in Loaded, and only mirrors the flag
        /// into the two buttons' visibility.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The buttons follow bWindowStateMax, not WindowState; the header's double-click goes
            // through the same buttons.
            if (bWindowStateMax == true)
            {
                btnNor.Visibility = Visibility.Visible;
                btnMax.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnNor.Visibility = Visibility.Collapsed;
                btnMax.Visibility = Visibility.Visible;
            }
        }

        #endregion
        #region 卸载注销
        /// <summary>
        /// Teardown order: header and size handlers first; then the wired link is disconnected
        /// before being disposed; communication and messenger handlers are removed; the timer stops
        /// and the query task is cancelled; last, the short TCP manager is disposed and
        /// StopHttpServer is called. UDP processing stops asynchronously through
        /// UnsubscribeAllEvents and may still be finishing when this returns.
        /// </summary>
        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            headerBorder.MouseLeftButtonDown -= HeaderBorder_MouseLeftButtonDown;
            headerBorder.MouseMove -= HeaderBorder_MouseMove;
            headerBorder.MouseLeftButtonUp -= HeaderBorder_MouseLeftButtonUp;
            this.SizeChanged -= MainWindow_SizeChanged;

            // Disconnect comes before Dispose, so the link is closed before its resources are
            // released.
            CCommonInfo.WiredArrayCommunication.Disconnect();

            // 确保释放端口！！！
            CCommonInfo.WiredArrayCommunication.Dispose();

            UnsubscribeAllEvents();
            UnregisterMessages();

            // 停止主定时器
            maintimer.Stop();
            // Detaching after Stop also drops the timer's reference to this window's handler.
            maintimer.Tick -= Maintimer_Tick;

            CancelDeviceStatusQueryTask();

            // 确保释放端口！！！
            CCommonInfo.TcpShortManager.Dispose();

            // 停止监听
            StopHttpServer();

        }
        #endregion
        #region 顶部Title拖动处理
        /// <summary>
        /// DragMove needs the left button held and returns only when it is released, so the
        /// double-click branch returns before reaching it. A double-click toggles through the same
        /// handlers as the maximize and restore buttons.
        /// </summary>
        private void HeaderBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // 双击实现最大化/恢复, as the maximise and restore buttons do it
                if (bWindowStateMax) btnNor_Click(sender, e); else btnMax_Click(sender, e);
                return;
            }

            // _isHeadDragging lets HeaderBorder_MouseMove restart DragMove while the button stays
            // down, and MouseLeftButtonUp clears it.
            _isHeadDragging = true;
            this.DragMove(); // WPF原生拖动方法
        }
        private void HeaderBorder_MouseMove(object sender, MouseEventArgs e)
        {
            // The pressed-button check matters: DragMove throws InvalidOperationException when the
            // left button is not down.
            if (_isHeadDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void HeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isHeadDragging = false;
        }
        #endregion
        #region 消息中转站
        /// <summary>
        /// Called from Unloaded after the communication handlers are removed.
        /// WeakReferenceMessenger holds recipients weakly, but unregistering stops delivery at once
        /// rather than whenever the window is collected.
        /// </summary>
        private void UnregisterMessages()
        {
            WeakReferenceMessenger.Default.Unregister<CommandDeviceMessage>(this);
            WeakReferenceMessenger.Default.Unregister<CommandGroupMessage>(this);
            WeakReferenceMessenger.Default.Unregister<CommandEQMessage>(this);
        }

        #endregion
    }
}
