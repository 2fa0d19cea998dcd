/*
 * Holds the main view model's starting state and builds it in the constructor. The fields set
 * defaults for connection settings, polling intervals, AI, temperature and power recording,
 * automation input and status texts. The constructor fills the option lists and channel
 * collections, picks the default selections, and loads connection preferences before marking them
 * ready. It then wires every command to its handler and a can-execute check, and hooks language
 * changes so localized texts are rebuilt. The page and connection properties at the end raise
 * change notifications for their dependent flags and refresh command availability.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using DalbeLix.Core.Models;
using DalbeLix.Core.Services;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Status and warning texts start as a dash or empty, so bound labels show a placeholder
        /// until acquisition reports something.
        /// </summary>
        private string _aiAcquisitionStatus = "—";
        private string _temperatureAcquisitionStatus = "—";
        private string _aiRateWarning = "";
        private string _temperatureRateWarning = "";
        private readonly RuleWriteSnapshot _timerSnapshot = new RuleWriteSnapshot();
        private readonly RuleWriteSnapshot _sceneSnapshot = new RuleWriteSnapshot();
        /// <summary>
        /// Two flags, one per index 0 and 1; the array length is fixed here, so any index above 1
        /// would throw.
        /// </summary>
        private readonly bool[] _ruleReadAttempted = new bool[2];
        private readonly LocalizationService _localization = new LocalizationService();
        private readonly ChannelNameStore _nameStore = new ChannelNameStore();
        private readonly DevicePreferenceStore _preferenceStore = new DevicePreferenceStore();
        private readonly ConnectionPreferenceStore _connectionPreferenceStore = new ConnectionPreferenceStore();
        private readonly AiRecordService _aiRecord = new AiRecordService();
        /// <summary>
        /// With an initial and maximum count of one, at most one caller can hold this gate at a
        /// time, which keeps connect work from overlapping.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Page 8 maps to IsConnectionPage in the page flags below, so the window opens on the
        /// connection page.
        /// </summary>
        private int _selectedPage = 8;
        private bool _serialRetry = true;
        private bool _networkRetry = true;
        private bool _doAutoPolling = true;
        private bool _diAutoPolling = true;
        /// <summary>
        /// Lock object for upload state, shared by every code path that must read or change that
        /// state together.
        /// </summary>
        private readonly object _uploadStateSync = new object();
        private string _sn = "—";
        private string _model = "—";
        private string _deviceAddressText = "—";
        /// <summary>
        /// The default mode texts are fixed strings that are not run through the localization
        /// service at construction.
        /// </summary>
        private string _currentDoModeText = "正常控制";
        private string _doModeDetailText = "软件定时模式已停止";
        private string _ipAddress = "192.168.1.254";
        private string _offsetAddress = "1";
        private string _logDirectionFilter = "全部方向";
        /// <summary>
        /// Connection defaults are unit id 1, a 3000 ms timeout and a 20 ms gap between commands;
        /// all time values in these fields are in milliseconds.
        /// </summary>
        private int _serialAddress = 1;
        private int _tcpPort = 4196;
        private int _unitId = 1;
        private int _timeoutMs = 3000;
        private int _commandGapMs = 20;
        private int _doPollingIntervalMs = 100;
        private int _diPollingIntervalMs = 100;
        private int _aiPollingIntervalMs = 100;
        /// <summary>
        /// The chart window in seconds; the zoom commands halve or double it within the range 10 to
        /// 3600.
        /// </summary>
        private int _aiWindowSeconds = 180;
        private int _doStepTenths = 20;
        private double _doIrrigationMinutes = 5d;
        private double _doIrrigationOverlapSeconds = 2d;
        private string _aiRecordFile = "—";
        private string _aiRecordDirectory = AiRecordService.DefaultRootDirectory;
        private string _aiRecordElapsed = "00:00:00";
        private string _aiExportProgress = "—";
        private string _aiDiskSpace = "—";
        /// <summary>
        /// Upload interval in milliseconds, separate from the polling intervals above.
        /// </summary>
        private int _uploadIntervalMs = 1000;
        private int _aiRefresh = 5;
        private int _aiFilter = 10;
        private int _sensorRefresh = 5;
        private int _sensorFilter = 10;
        /// <summary>
        /// AO range defaults: voltage up to 10 and current from 4 to 20.
        /// </summary>
        private double _aoVoltageMax = 10d;
        private double _aoCurrentMin = 4d;
        private double _aoCurrentMax = 20d;
        /// <summary>
        /// Log entries held back while logging is paused; the clear-log command empties this queue
        /// together with the visible list.
        /// </summary>
        private readonly Queue<CommunicationLogEntry> _pausedCommunicationLogs = new Queue<CommunicationLogEntry>();
        private readonly TemperatureRecordService _temperatureRecord = new TemperatureRecordService();
        private int _temperaturePollingIntervalMs = 100;
        private int _temperatureWindowSeconds = 180;
        private string _temperatureRecordFile = "—";
        private string _temperatureRecordDirectory = TemperatureRecordService.DefaultRootDirectory;
        private string _temperatureRecordElapsed = "00:00:00";
        private string _temperatureExportProgress = "—";
        private string _temperatureDiskSpace = "—";
        private readonly PowerRecordService _powerRecord = new PowerRecordService();
        private int _powerPollingIntervalMs = 100;
        private int _powerWindowSeconds = 180;
        private string _powerRecordFile = "—";
        private string _powerRecordDirectory = PowerRecordService.DefaultRootDirectory;
        private string _powerRecordElapsed = "00:00:00";
        private string _powerExportProgress = "—";
        private string _powerDiskSpace = "—";
        private readonly AutomationPreferenceStore _automationStore = new AutomationPreferenceStore();
        private string _automationSearchText = string.Empty;
        private string _deviceClockText = "—";
        private string _sunTimeText = "—";
        /// <summary>
        /// The manual date and time start at the moment the view model is built, with the time
        /// formatted in 24-hour HH:mm:ss form.
        /// </summary>
        private DateTime _manualAutomationDate = DateTime.Today;
        private string _manualAutomationTimeText = DateTime.Now.ToString("HH:mm:ss");
        private string _longitudeText = string.Empty;
        private string _latitudeText = string.Empty;
        private string _timeCalibrationResult = "—";

        public MainViewModel()
        {
            // Current is null when no UI context is installed on the constructing thread; the
            // plain SynchronizationContext fallback posts callbacks to the thread pool instead of
            // the UI thread.
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            InitializeAcquisitionTraffic();
            PortNames = new ObservableCollection<string>();
            DoChannels = new ObservableCollection<ChannelViewModel>();
            DiChannels = new ObservableCollection<ChannelViewModel>();
            AiChannels = new ObservableCollection<AiChannelViewModel>();
            AoChannels = new ObservableCollection<AoChannelViewModel>();
            AiSamples = new SampleCollection<AiSample>();
            InitializeTemperature();
            InitializePower();
            CommunicationLogs = new ObservableCollection<CommunicationLogEntry>();
            // Baud rates span 1200 to 115200; 9600 is chosen as the default below.
            BaudRates = Options(new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 });
            Parities = new ObservableCollection<OptionItem<Parity>> { new OptionItem<Parity>("None / 无校验", Parity.None), new OptionItem<Parity>("Even / 偶校验", Parity.Even), new OptionItem<Parity>("Odd / 奇校验", Parity.Odd) };
            StopBitsOptions = new ObservableCollection<OptionItem<StopBits>> { new OptionItem<StopBits>("1", StopBits.One), new OptionItem<StopBits>("1.5", StopBits.OnePointFive), new OptionItem<StopBits>("2", StopBits.Two) };
            RelayModes = new ObservableCollection<OptionItem<RelayWorkMode>> { new OptionItem<RelayWorkMode>("正常模式", RelayWorkMode.Normal), new OptionItem<RelayWorkMode>("本机非锁", RelayWorkMode.LocalMomentary), new OptionItem<RelayWorkMode>("本机自锁", RelayWorkMode.LocalSelfLock), new OptionItem<RelayWorkMode>("本机互锁", RelayWorkMode.LocalInterlock) };
            Rs485Modes = new ObservableCollection<OptionItem<Rs485WorkMode>> { new OptionItem<Rs485WorkMode>("485 从机模式", Rs485WorkMode.Slave), new OptionItem<Rs485WorkMode>("透传模式", Rs485WorkMode.Transparent) };
            // Momentary modes carry the raw ushort values 0, 1 and 2 that go with each label.
            MomentaryModes = new ObservableCollection<OptionItem<ushort>> { new OptionItem<ushort>("正常", (ushort)0), new OptionItem<ushort>("点动闪开", (ushort)1), new OptionItem<ushort>("点动闪闭", (ushort)2) };
            AiUnitOptions = new ObservableCollection<string> { "%", "V", "mA", "℃", "MPa", "kPa", "Pa", "mm", "cm", "m" };
            // Seven fixed hex colours are offered for AI curves.
            AiColorOptions = new ObservableCollection<AiColorOption> { new AiColorOption("#0A6FF0"), new AiColorOption("#0BB45B"), new AiColorOption("#F59E0B"), new AiColorOption("#EF4444"), new AiColorOption("#8B5CF6"), new AiColorOption("#14B8A6"), new AiColorOption("#64748B") };
            AiDecimalOptions = new ObservableCollection<int> { 0, 1, 2, 3, 4 };
            AiChannelTypes = new ObservableCollection<AiChannelTypeDefinition>(AiChannelTypeDefinition.All());
            AoChannelTypes = new ObservableCollection<AoChannelTypeDefinition>(AoChannelTypeDefinition.All());
            // Both lists start empty and are filled by RefreshMonitoringTimeOptions, which also
            // runs again on each language change.
            AiRecordDurations = new ObservableCollection<OptionItem<int>>();
            PollingIntervalUnits = new ObservableCollection<OptionItem<int>>();
            RefreshMonitoringTimeOptions();
            // The defaults are looked up by value, so this must follow the creation of the option
            // lists; Find searches BaudRates for 9600.
            SerialBaud = Find(BaudRates, 9600);
            SerialParity = Find(Parities, Parity.None);
            SerialStopBits = Find(StopBitsOptions, StopBits.One);
            // Index 0 selects the first entry of each list: the normal relay mode and the 485
            // slave mode.
            RelayMode = RelayModes[0];
            Rs485Mode = Rs485Modes[0];
            DevicePorts = new ObservableCollection<PortEditorViewModel>();
            // Creates three port editors numbered 1 to 3, each seeded with 9600 baud, no parity
            // and one stop bit until real values are read.
            for (var i = 1; i <= 3; i++) { var p = new PortEditorViewModel(i); ApplyPort(p, new PortConfiguration { BaudRate = 9600, Parity = Parity.None, StopBits = StopBits.One }); DevicePorts.Add(p); }
            SelectedLanguage = Languages[0];
            InitializeAutomation();
            // Preferences load and the port list refreshes while _connectionPreferencesReady is
            // still false; the flag turns true only after both finish.
            LoadConnectionPreferences();
            RefreshPorts();
            _connectionPreferencesReady = true;
            // The default view of CommunicationLogs is the one bound controls share, so the filter
            // set here hides entries everywhere the log list is shown.
            LogView = CollectionViewSource.GetDefaultView(CommunicationLogs);
            LogView.Filter = FilterLog;
            // Convert.ToInt32 accepts a numeric string from the view, so "2" opens the AI page; a
            // null parameter converts to 0 and opens the DO page.
            NavigateCommand = new RelayCommand(p => { SelectedPage = Convert.ToInt32(p); });
            // Port refresh is offered only while no connection is open.
            RefreshPortsCommand = new RelayCommand(RefreshPorts, () => !IsConnected);
            // Connecting is allowed only when the state is disconnected and no other operation is
            // busy.
            ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => ConnectionStateIsDisconnected && !IsBusy);
            DisconnectCommand = new RelayCommand(_ => Disconnect(), _ => CanDisconnect);
            ConnectionActionCommand = new AsyncRelayCommand(HandleConnectionActionAsync, () => true, true);
            CopySerialNumberCommand = new RelayCommand(CopySerialNumber, () => HasIdentifiedSerialNumber);
            // Manual refreshes pass true and the current SessionToken, and stay disabled while
            // there are no channels to read.
            RefreshDoCommand = new AsyncRelayCommand(() => PollDoAsync(true, SessionToken), () => CanRead && DoChannels.Count > 0);
            RefreshDiCommand = new AsyncRelayCommand(() => PollDiAsync(true, SessionToken), () => CanRead && DiChannels.Count > 0);
            // A single DO toggle needs a readable connection, no running DO automation, and a
            // ChannelViewModel parameter that has no write still pending.
            ToggleDoCommand = new AsyncRelayCommand(ToggleDoAsync, p => CanRead && !DoModeRunning && p is ChannelViewModel c && !c.IsPending, true);
            EditNameCommand = new RelayCommand(EditChannelName);
            ToggleModePopupCommand = new RelayCommand(ToggleModePopup);
            ToggleDoChannelSettingsCommand = new RelayCommand(ToggleDoChannelSettings);
            ToggleDiChannelSettingsCommand = new RelayCommand(ToggleDiChannelSettings);
            SaveDoChannelSettingsCommand = new RelayCommand(SaveDoChannelSettings);
            SaveDiChannelNamesCommand = new RelayCommand(() => SaveDigitalChannelNames(DiChannels, false));
            // All-on and all-off share CanUseBatchDo, and so does the irrigation start below,
            // while marquee and flow use CanUseDoAutomation.
            AllDoOnCommand = new AsyncRelayCommand(() => SetAllDoAsync(true), CanUseBatchDo);
            AllDoOffCommand = new AsyncRelayCommand(() => SetAllDoAsync(false), CanUseBatchDo);
            SelectAllDoCommand = new RelayCommand(SetAllDoSelection, () => DoChannels.Count > 0);
            // Clearing the selection is enabled only while SelectedDoCount is above zero.
            ClearDoSelectionCommand = new RelayCommand(ClearDoSelection, () => SelectedDoCount > 0);
            BatchDoOnCommand = new AsyncRelayCommand(() => SetSelectedDoAsync(true), CanControlSelectedDo);
            BatchDoOffCommand = new AsyncRelayCommand(() => SetSelectedDoAsync(false), CanControlSelectedDo);
            BatchDoMomentaryCommand = new AsyncRelayCommand(ExecuteSelectedMomentaryAsync, CanExecuteSelectedMomentary);
            // StopDoAutomation is called with true, and the command is enabled only while a DO
            // mode is running.
            StopDoModeCommand = new RelayCommand(() => StopDoAutomation(true), () => DoModeRunning);
            StartDoMarqueeCommand = new AsyncRelayCommand(() => StartDoAutomationAsync(DoAutomationMode.Marquee), CanUseDoAutomation);
            StartDoFlowCommand = new AsyncRelayCommand(() => StartDoAutomationAsync(DoAutomationMode.Flow), CanUseDoAutomation);
            StartDoIrrigationCommand = new AsyncRelayCommand(() => StartDoAutomationAsync(DoAutomationMode.Irrigation), CanUseBatchDo);
            ToggleDoModeParametersCommand = new RelayCommand(() => DoModeParametersOpen = !DoModeParametersOpen);
            SaveDoModeParametersCommand = new RelayCommand(SaveDoModeParameters);
            ToggleAiRangePopupCommand = new RelayCommand(ToggleAiRangePopup);
            SaveAiRangeCommand = new RelayCommand(SaveAiRange, p => p is AiChannelViewModel);
            CopyAiRangeCommand = new RelayCommand(CopyAiRange, p => p is AiChannelViewModel);
            // AI can start only if channels exist, acquisition is not running, and any earlier
            // stop task has completed, so a new run cannot begin while the last one is still
            // stopping.
            StartAiCommand = new RelayCommand(StartAiAcquisition, () => AiChannels.Count > 0 && !AiRunning && (_aiStopTask == null || _aiStopTask.IsCompleted));
            PauseAiCommand = new RelayCommand(PauseAiAcquisition, () => AiRunning);
            // Only the in-memory samples are cleared; the message tells the user that disk records
            // stay in place.
            ClearAiCommand = new RelayCommand(() => { AiSamples.Clear(); ShowInfo("AI实时曲线已清空，磁盘记录未删除"); });
            // Export needs at least one recorded segment.
            ExportAiCommand = new AsyncRelayCommand(ExportAiAsync, () => _aiRecord.Segments.Length > 0);
            OpenAiRecordDirectoryCommand = new RelayCommand(OpenAiRecordDirectory);
            // Zoom in halves with integer division and a floor of 10: 180, 90, 45, 22, 11, then 10
            // because 11 / 2 is 5. Zoom out doubles up to a cap of 3600: 180 through 2880, then
            // 3600.
            AiZoomInCommand = new RelayCommand(() => AiWindowSeconds = Math.Max(10, AiWindowSeconds / 2));
            AiZoomOutCommand = new RelayCommand(() => AiWindowSeconds = Math.Min(3600, AiWindowSeconds * 2));
            CaptureAiChartCommand = new RelayCommand(parameter => SaveChartScreenshot(parameter, "AiChartFilePrefix"));
            SelectAllAiCurvesCommand = new RelayCommand(() => SetAllAiCurveSelections(true));
            ClearAiCurveSelectionCommand = new RelayCommand(() => SetAllAiCurveSelections(false));
            AiFullscreenCommand = new RelayCommand(() => MainWindow.ShowAiChartFullscreen(this));
            RefreshAoCommand = new AsyncRelayCommand(() => ReadAoAsync(true, SessionToken), () => CanRead && AoChannels.Count > 0);
            ToggleAoSettingsCommand = new RelayCommand(ToggleAoSettings, p => p is AoChannelViewModel);
            SaveAoSettingsCommand = new RelayCommand(SaveAoSettings, p => p is AoChannelViewModel);
            CopyAoSettingsCommand = new RelayCommand(CopyAoSettings, p => p is AoChannelViewModel);
            // An AO write needs a readable connection and an AoChannelViewModel parameter that has
            // no write still pending.
            WriteAoOutputCommand = new AsyncRelayCommand(WriteAoOutputAsync, p => CanRead && p is AoChannelViewModel a && !a.IsPending, true);
            ReadParametersCommand = new AsyncRelayCommand(ReadParametersAsync, () => CanRead);
            // Restore is enabled only after a parameter read has stored _loadedParameters.
            RestoreParametersCommand = new RelayCommand(RestoreParameters, () => _loadedParameters != null);
            WriteOffsetCommand = new AsyncRelayCommand(WriteOffsetAsync, () => CanRead);
            WritePortCommand = new AsyncRelayCommand(WritePortAsync, p => CanRead && p is PortEditorViewModel);
            WriteDioOutputCommand = new AsyncRelayCommand(WriteDioOutputAsync, () => CanRead);
            WriteDiFilterCommand = new AsyncRelayCommand(WriteDiFilterAsync, () => CanRead);
            WriteUploadFlagsCommand = new AsyncRelayCommand(WriteUploadFlagsAsync, () => CanRead);
            WriteUploadIntervalCommand = new AsyncRelayCommand(WriteUploadIntervalAsync, () => CanRead);
            WriteAiCommand = new AsyncRelayCommand(WriteAiAsync, () => CanRead);
            WriteSensorCommand = new AsyncRelayCommand(WriteSensorAsync, () => CanRead);
            WriteAoMemoryCommand = new AsyncRelayCommand(WriteAoMemoryAsync, () => CanRead);
            SaveAoRangeCommand = new RelayCommand(SaveAoRange);
            WriteRs485Command = new AsyncRelayCommand(WriteRs485Async, () => CanRead);
            // SelectedLog is reset as well, so the detail view does not keep pointing at an entry
            // that was removed.
            ClearLogCommand = new RelayCommand(() => { CommunicationLogs.Clear(); _pausedCommunicationLogs.Clear(); SelectedLog = null; });
            ToggleLogPauseCommand = new RelayCommand(ToggleLogPause);
            ExportLogCommand = new RelayCommand(ExportLog, () => CommunicationLogs.Count > 0);
            // On each language change, the channel texts, temperature, power, automation and
            // monitoring options are rebuilt. Change notifications are raised for the computed
            // texts, because their values depend on the language rather than on a field that
            // changed.
            _localization.LanguageChanged += (sender, args) => { foreach (var c in DoChannels) c.UpdateText(); foreach (var d in DiChannels) d.UpdateText(); foreach (var c in AoChannels) c.UpdateText(); RefreshTemperatureLocalizedText(); RefreshPowerLocalizedText(); RefreshAutomationLocalizedOptions(); RefreshMonitoringTimeOptions(); OnPropertyChanged(nameof(ConnectionStatusText)); OnPropertyChanged(nameof(ConnectionActionText)); OnPropertyChanged(nameof(LogPauseButtonText)); };
        }

        /// <summary>
        /// The setter returns early when the value is unchanged. Otherwise it notifies all ten page
        /// flags, starts one poll of the new page on the thread pool if connected without awaiting
        /// it, and then calls TryAutoReadAutomation whether or not a connection is open.
        /// </summary>
        public int SelectedPage { get => _selectedPage; set { if (!SetProperty(ref _selectedPage, value)) return; OnPropertyChanged(nameof(IsDoPage)); OnPropertyChanged(nameof(IsDiPage)); OnPropertyChanged(nameof(IsAiPage)); OnPropertyChanged(nameof(IsAoPage)); OnPropertyChanged(nameof(IsTemperaturePage)); OnPropertyChanged(nameof(IsPowerPage)); OnPropertyChanged(nameof(IsAutomationPage)); OnPropertyChanged(nameof(IsParameterPage)); OnPropertyChanged(nameof(IsConnectionPage)); OnPropertyChanged(nameof(IsLogPage)); if (IsConnected) Task.Run(() => PollSelectedOnceAsync()); TryAutoReadAutomation(); } }
        /// <summary>
        /// Pages are numbered 0 to 9 in the order DO, DI, AI, AO, temperature, power, automation,
        /// parameters, connection and log.
        /// </summary>
        public bool IsDoPage => SelectedPage == 0; public bool IsDiPage => SelectedPage == 1; public bool IsAiPage => SelectedPage == 2; public bool IsAoPage => SelectedPage == 3; public bool IsTemperaturePage => SelectedPage == 4; public bool IsPowerPage => SelectedPage == 5; public bool IsAutomationPage => SelectedPage == 6; public bool IsParameterPage => SelectedPage == 7; public bool IsConnectionPage => SelectedPage == 8; public bool IsLogPage => SelectedPage == 9;
        public int ParameterPage { get => _parameterPage; set => SetProperty(ref _parameterPage, value); }
        public int ConnectionTab { get => _connectionTab; set => SetProperty(ref _connectionTab, value); }
        /// <summary>
        /// Only this class can change the connection flag. A real change notifies the dependent
        /// texts and CanRead and CanDisconnect, then calls RelayCommand.Refresh so that buttons
        /// re-evaluate whether they can run.
        /// </summary>
        public bool IsConnected { get => _connected; private set { if (SetProperty(ref _connected, value)) { OnPropertyChanged(nameof(ConnectionStatusText)); OnPropertyChanged(nameof(ConnectionActionText)); OnPropertyChanged(nameof(CanRead)); OnPropertyChanged(nameof(CanDisconnect)); RelayCommand.Refresh(); } } }
    }
}
