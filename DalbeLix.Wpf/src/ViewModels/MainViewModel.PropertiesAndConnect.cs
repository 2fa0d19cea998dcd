/*
 * Exposes the bindable state behind the main window (connection settings, device identity, channel
 * counts, DO/DI/AI polling and recording options, upload format and log filtering) and runs the
 * connect workflow. The single connection button goes through HandleConnectionActionAsync, which
 * looks at _connectionState and then cancels, cancels a reconnect, disconnects or calls
 * ConnectCoreAsync. ConnectCoreAsync holds _connectGate for the whole attempt. It validates
 * settings, builds a serial RTU or Modbus TCP transport, and discovers the device address when 255
 * is chosen. It then identifies the device through DeviceService, applies its capabilities and
 * starts the polling and acquisition workers on the session token. Many setters also raise
 * notifications for derived properties or call RelayCommand.Refresh, so dependent text and command
 * availability follow each change.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DalbeLix.Core.Models;
using DalbeLix.Core.Services;
using DalbeLix.Core.Transport;
using DalbeLix.Wpf.Infrastructure;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject,IDisposable
    {
        public bool IsUploadDominant { get { return _uploadDominant; } private set { SetProperty(ref _uploadDominant,value,nameof(IsUploadDominant)); } }
        /// <summary>
        /// The follow-up notifications run only when SetProperty reports a real change. Raising
        /// ConnectionActionText and refreshing commands makes every button re-evaluate its enabled
        /// state when a connect attempt starts or ends.
        /// </summary>
        public bool IsBusy { get { return _busy; } private set { if(SetProperty(ref _busy,value,nameof(IsBusy))){OnPropertyChanged(nameof(ConnectionActionText));RelayCommand.Refresh();}} }
        /// <summary>
        /// This is computed and has no notification of its own, so ConnectCoreAsync raises CanRead
        /// by hand in its finally block after IsBusy goes false.
        /// </summary>
        public bool CanRead { get { return IsConnected&&!IsBusy&&_device!=null; } }
        /// <summary>
        /// This also stays true while a reconnect is pending (_reconnectCts set) even though
        /// IsConnected is false, so the user can still stop it.
        /// </summary>
        public bool CanDisconnect { get { return IsConnected||_reconnectCts!=null; } }
        private bool ConnectionStateIsDisconnected { get { return _connectionState==ConnectionLifecycleState.Disconnected; } }
        /// <summary>
        /// The transitional states take priority. For the Connected and Disconnected states the
        /// text comes from the IsConnected flag, not from the state value itself.
        /// </summary>
        public string ConnectionStatusText
        {
            get
            {
                if(_connectionState==ConnectionLifecycleState.Connecting) return LocalizationService.Text("ConnectionConnecting");
                if(_connectionState==ConnectionLifecycleState.Reconnecting) return LocalizationService.Text("ConnectionReconnecting");
                if(_connectionState==ConnectionLifecycleState.Disconnecting) return LocalizationService.Text("ConnectionDisconnecting");
                return LocalizationService.Text(IsConnected?"Connected":"Disconnected");
            }
        }
        /// <summary>
        /// The branches match HandleConnectionActionAsync: Connecting gives cancel, Reconnecting
        /// gives cancel reconnect, Connected or Disconnecting gives disconnect, and any other state
        /// offers connect.
        /// </summary>
        public string ConnectionActionText
        {
            get
            {
                if(_connectionState==ConnectionLifecycleState.Connecting) return LocalizationService.Text("ConnectionCancel");
                if(_connectionState==ConnectionLifecycleState.Reconnecting) return LocalizationService.Text("ConnectionCancelReconnect");
                if(_connectionState==ConnectionLifecycleState.Connected||_connectionState==ConnectionLifecycleState.Disconnecting)
                    return LocalizationService.Text("Disconnect");
                return LocalizationService.Text("ConnectionConnectDevice");
            }
        }
        /// <summary>
        /// HasBanner is raised on every assignment, even when SetProperty finds the text unchanged;
        /// it is true only for a non-empty text.
        /// </summary>
        public string BannerText { get { return _bannerText; } private set { SetProperty(ref _bannerText,value,nameof(BannerText)); OnPropertyChanged(nameof(HasBanner)); } }
        public bool HasBanner { get { return !string.IsNullOrEmpty(BannerText); } }
        public bool BannerIsError { get { return _bannerError; } private set { SetProperty(ref _bannerError,value,nameof(BannerIsError)); } }
        /// <summary>
        /// A changed serial number also notifies HasIdentifiedSerialNumber and refreshes commands,
        /// so actions that need an identified device enable or disable with it.
        /// </summary>
        public string SerialNumber { get { return _sn; } private set { if(SetProperty(ref _sn,value,nameof(SerialNumber))){OnPropertyChanged(nameof(HasIdentifiedSerialNumber));RelayCommand.Refresh();}} }
        /// <summary>
        /// Null, whitespace and the single em dash placeholder all count as unidentified. For
        /// example, "—" gives false, while any real serial text gives true.
        /// </summary>
        public bool HasIdentifiedSerialNumber { get { return !string.IsNullOrWhiteSpace(SerialNumber)&&!string.Equals(SerialNumber,"—",StringComparison.Ordinal); } }
        public string Model { get { return _model; } private set { SetProperty(ref _model,value,nameof(Model)); } }
        public string DeviceAddressText { get { return _deviceAddressText; } private set { SetProperty(ref _deviceAddressText,value,nameof(DeviceAddressText)); } }
        public int DoCount { get { return DoChannels.Count; } }
        public int SelectedDoCount
        {
            // This is recounted by scanning DoChannels on every read and raises nothing itself, so
            // code that toggles IsBatchSelected has to notify SelectedDoCount.
            get { int count=0; foreach(ChannelViewModel channel in DoChannels) if(channel.IsBatchSelected)count++; return count; }
        }
        public int DiCount { get { return DiChannels.Count; } }
        /// <summary>
        /// AiCount is the number the device reports in _capabilities and is 0 before capabilities
        /// are applied. AiDisplayCount counts the AiChannels collection, so the two can differ.
        /// </summary>
        public int AiCount { get { return _capabilities==null?0:_capabilities.AiCount; } }
        public int AiDisplayCount { get { return AiChannels.Count; } }

        public double AiCurrentValuesPanelWidth
        {
            // The panel widens once more than 16 AI channels are displayed: 16 channels give 330,
            // 17 give 632.
            get { return AiDisplayCount > 16 ? 632.0 : 330.0; }
        }
        public int AoCount { get { return _capabilities==null?0:_capabilities.AoCount; } }
        public int AoDisplayCount { get { return AoChannels.Count; } }
        public int TemperatureCount { get { return _capabilities==null?0:_capabilities.TemperatureCount; } }
        public bool HasPowerMonitoring { get { return _capabilities!=null&&_capabilities.HasPowerMonitoring; } }
        public bool HasAiParameters { get { return AiCount>0; } }
        public bool HasSensorParameters { get { return TemperatureCount>0; } }
        /// <summary>
        /// A stale channel counts only toward DiErrorCount, whatever its IsOn value. The on, off
        /// and error counts therefore always add up to DiChannels.Count.
        /// </summary>
        public int DiOnCount { get { int count=0; foreach(ChannelViewModel d in DiChannels) if(d.IsOn&&!d.IsStale)count++; return count; } }
        public int DiOffCount { get { int count=0; foreach(ChannelViewModel d in DiChannels) if(!d.IsOn&&!d.IsStale)count++; return count; } }
        public int DiErrorCount { get { int count=0; foreach(ChannelViewModel d in DiChannels) if(d.IsStale)count++; return count; } }
        public int ResponseMs { get { return _responseMs; } private set { SetProperty(ref _responseMs,value,nameof(ResponseMs)); } }
        public int ErrorCount { get { return _errorCount; } private set { SetProperty(ref _errorCount,value,nameof(ErrorCount)); } }

        /// <summary>
        /// These connection inputs are not checked in their setters; ConnectCoreAsync validates
        /// ranges and formats when it builds the transport settings.
        /// </summary>
        public string PortName { get { return _portName; } set { SetProperty(ref _portName,value,nameof(PortName)); } }
        public OptionItem<int> SerialBaud { get { return _serialBaud; } set { SetProperty(ref _serialBaud,value,nameof(SerialBaud)); } }
        public OptionItem<Parity> SerialParity { get { return _serialParity; } set { SetProperty(ref _serialParity,value,nameof(SerialParity)); } }
        public OptionItem<StopBits> SerialStopBits { get { return _serialStop; } set { SetProperty(ref _serialStop,value,nameof(SerialStopBits)); } }
        public int SerialAddress { get { return _serialAddress; } set { SetProperty(ref _serialAddress,value,nameof(SerialAddress)); } }
        public string IpAddress { get { return _ipAddress; } set { SetProperty(ref _ipAddress,value,nameof(IpAddress)); } }
        public int TcpPort { get { return _tcpPort; } set { SetProperty(ref _tcpPort,value,nameof(TcpPort)); } }
        public int UnitId { get { return _unitId; } set { SetProperty(ref _unitId,value,nameof(UnitId)); } }
        public int TimeoutMs { get { return _timeoutMs; } set { SetProperty(ref _timeoutMs,value,nameof(TimeoutMs)); } }
        public int CommandGapMs { get { return _commandGapMs; } set { SetProperty(ref _commandGapMs,value,nameof(CommandGapMs)); } }
        public bool SerialRetry { get { return _serialRetry; } set { SetProperty(ref _serialRetry,value,nameof(SerialRetry)); } }
        public bool NetworkRetry { get { return _networkRetry; } set { SetProperty(ref _networkRetry,value,nameof(NetworkRetry)); } }
        public bool AutoReconnect { get { return _autoReconnect; } set { SetProperty(ref _autoReconnect,value,nameof(AutoReconnect)); } }

        public bool DoAutoPolling { get { return _doAutoPolling; } set { SetProperty(ref _doAutoPolling,value,nameof(DoAutoPolling)); } }
        public bool DiAutoPolling { get { return _diAutoPolling; } set { SetProperty(ref _diAutoPolling,value,nameof(DiAutoPolling)); } }
        public bool DoModeRunning { get { return _doModeRunning; } private set { if(SetProperty(ref _doModeRunning,value,nameof(DoModeRunning))) RelayCommand.Refresh(); } }
        public bool DoModeParametersOpen { get { return _doModeParametersOpen; } set { SetProperty(ref _doModeParametersOpen,value,nameof(DoModeParametersOpen)); } }
        public bool DoChannelSettingsOpen { get { return _doChannelSettingsOpen; } set { SetProperty(ref _doChannelSettingsOpen,value,nameof(DoChannelSettingsOpen)); } }
        public bool DiChannelSettingsOpen { get { return _diChannelSettingsOpen; } set { SetProperty(ref _diChannelSettingsOpen,value,nameof(DiChannelSettingsOpen)); } }
        public string CurrentDoModeText { get { return _currentDoModeText; } private set { SetProperty(ref _currentDoModeText,value,nameof(CurrentDoModeText)); } }
        public string DoModeDetailText { get { return _doModeDetailText; } private set { SetProperty(ref _doModeDetailText,value,nameof(DoModeDetailText)); } }
        public int DoStepTenths { get { return _doStepTenths; } set { SetProperty(ref _doStepTenths,value,nameof(DoStepTenths)); } }
        public double DoIrrigationMinutes { get { return _doIrrigationMinutes; } set { SetProperty(ref _doIrrigationMinutes,value,nameof(DoIrrigationMinutes)); } }
        public double DoIrrigationOverlapSeconds { get { return _doIrrigationOverlapSeconds; } set { SetProperty(ref _doIrrigationOverlapSeconds,value,nameof(DoIrrigationOverlapSeconds)); } }
        /// <summary>
        /// Values outside 100–5000 ms are dropped without notification. For example, 50 leaves the
        /// previous interval in place; the DI interval below follows the same rule.
        /// </summary>
        public int DoPollingIntervalMs { get { return _doPollingIntervalMs; } set { if(value>=100&&value<=5000)SetProperty(ref _doPollingIntervalMs,value,nameof(DoPollingIntervalMs)); } }
        public int DiPollingIntervalMs { get { return _diPollingIntervalMs; } set { if(value>=100&&value<=5000)SetProperty(ref _diPollingIntervalMs,value,nameof(DiPollingIntervalMs)); } }
        public int AiPollingIntervalMs
        {
            get { return _aiPollingIntervalMs; }
            set
            {
                // The accepted range is 10 ms to 86,400,000 ms (24 hours). Both text views are
                // refreshed only when a value is accepted and actually changes.
                if(value>=10&&value<=86400000&&SetProperty(ref _aiPollingIntervalMs,value,nameof(AiPollingIntervalMs)))
                {
                    OnPropertyChanged(nameof(AiPollingIntervalValueText));
                    OnPropertyChanged(nameof(AiRecordIntervalText));
                }
            }
        }
        public OptionItem<int> AiPollingIntervalUnit
        {
            get { return _aiPollingIntervalUnit; }
            set
            {
                // A null unit is ignored. A real change re-renders both texts, so the same
                // millisecond value is shown again in the new unit.
                if(value!=null&&SetProperty(ref _aiPollingIntervalUnit,value,nameof(AiPollingIntervalUnit)))
                {
                    OnPropertyChanged(nameof(AiPollingIntervalValueText));
                    OnPropertyChanged(nameof(AiRecordIntervalText));
                }
            }
        }
        /// <summary>
        /// The getter shows AiPollingIntervalMs in the selected unit. The setter parses with the
        /// current culture, using the unit's Value as multiplier, or 1 when no unit is selected.
        /// </summary>
        public string AiPollingIntervalValueText
        {
            get { return FormatPollingIntervalValue(AiPollingIntervalMs,AiPollingIntervalUnit); }
            set
            {
                int milliseconds;
                if(MonitoringTimeOptions.TryParseMilliseconds(value,AiPollingIntervalUnit==null?1:AiPollingIntervalUnit.Value,
                    CultureInfo.CurrentCulture,out milliseconds,10))
                    AiPollingIntervalMs=milliseconds;
                // This is raised even when parsing fails or the AiPollingIntervalMs setter rejects
                // the result. The view then re-reads the formatted current interval instead of
                // keeping the rejected text.
                OnPropertyChanged(nameof(AiPollingIntervalValueText));
            }
        }
        public bool AiRunning { get { return _aiRunning; } private set { if(SetProperty(ref _aiRunning,value,nameof(AiRunning))) RelayCommand.Refresh(); } }
        /// <summary>
        /// The chart refresh period is fixed at 100 ms and has no setter.
        /// </summary>
        public int AiChartRefreshMs { get { return 100; } }
        /// <summary>
        /// The window is clamped to 10–3600 seconds before it is stored. For example, 5 becomes 10
        /// and 7200 becomes 3600.
        /// </summary>
        public int AiWindowSeconds { get { return _aiWindowSeconds; } set { SetProperty(ref _aiWindowSeconds,Math.Max(10,Math.Min(3600,value)),nameof(AiWindowSeconds)); } }
        public OptionItem<int> AiRecordDuration { get { return _aiRecordDuration; } set { SetProperty(ref _aiRecordDuration,value,nameof(AiRecordDuration)); } }
        public string AiRecordFile { get { return _aiRecordFile; } private set { SetProperty(ref _aiRecordFile,value,nameof(AiRecordFile)); } }
        public string AiRecordDirectory { get { return _aiRecordDirectory; } private set { SetProperty(ref _aiRecordDirectory,value,nameof(AiRecordDirectory)); } }
        public string AiRecordElapsed { get { return _aiRecordElapsed; } private set { SetProperty(ref _aiRecordElapsed,value,nameof(AiRecordElapsed)); } }
        public string AiExportProgress { get { return _aiExportProgress; } private set { SetProperty(ref _aiExportProgress,value,nameof(AiExportProgress)); } }
        public string AiDiskSpace { get { return _aiDiskSpace; } private set { SetProperty(ref _aiDiskSpace,value,nameof(AiDiskSpace)); } }
        public string AiRecordIntervalText
        {
            // This is formatted from the same interval and unit as AiPollingIntervalValueText,
            // which is why both interval setters raise it.
            get { return FormatPollingIntervalText(AiPollingIntervalMs,AiPollingIntervalUnit); }
        }
        public int AiSelectedCurveCount
        {
            // This is counted by scanning AiChannels on each read, like SelectedDoCount, and
            // raises no change notification of its own.
            get { int count=0; foreach(AiChannelViewModel d in AiChannels) if(d.IsCurveSelected)count++; return count; }
        }

        public string OffsetAddress { get { return _offsetAddress; } set { SetProperty(ref _offsetAddress,value,nameof(OffsetAddress)); } }
        /// <summary>
        /// The localization is applied only when the selection really changes and the new option is
        /// not null.
        /// </summary>
        public OptionItem<string> SelectedLanguage { get { return _language; } set { if(SetProperty(ref _language,value,nameof(SelectedLanguage))&&value!=null)_localization.Apply(value.Value); } }
        public OptionItem<RelayWorkMode> RelayMode { get { return _relayMode; } set { SetProperty(ref _relayMode,value,nameof(RelayMode)); } }
        public OptionItem<Rs485WorkMode> Rs485Mode { get { return _rs485Mode; } set { SetProperty(ref _rs485Mode,value,nameof(Rs485Mode)); } }
        public bool RelayMemory { get { return _relayMemory; } set { SetProperty(ref _relayMemory,value,nameof(RelayMemory)); } }
        public int RelayTimeTenths { get { return _relayTimeTenths; } set { SetProperty(ref _relayTimeTenths,value,nameof(RelayTimeTenths)); } }
        public int DiFilterCount { get { return _diFilterCount; } set { SetProperty(ref _diFilterCount,value,nameof(DiFilterCount)); } }

        public bool UploadDo { get { return _uploadDo; } set { SetProperty(ref _uploadDo,value,nameof(UploadDo)); } }
        public bool UploadDi { get { return _uploadDi; } set { SetProperty(ref _uploadDi,value,nameof(UploadDi)); } }
        public bool UploadAi { get { return _uploadAi; } set { SetProperty(ref _uploadAi,value,nameof(UploadAi)); } }
        public bool UploadTemperature { get { return _uploadTemperature; } set { SetProperty(ref _uploadTemperature,value,nameof(UploadTemperature)); } }
        /// <summary>
        /// A real change notifies all three radio-style flags, so the previously checked option is
        /// unchecked in the view.
        /// </summary>
        public ActiveUploadFormat SelectedUploadFormat
        {
            get { return _selectedUploadFormat; }
            set
            {
                if(!SetProperty(ref _selectedUploadFormat,value,nameof(SelectedUploadFormat))) return;
                OnPropertyChanged(nameof(IsUploadFormatRtu));
                OnPropertyChanged(nameof(IsUploadFormatTcp));
                OnPropertyChanged(nameof(IsUploadFormatJson));
            }
        }
        /// <summary>
        /// Assigning false does nothing, so unchecking one option never clears the format; only the
        /// option being checked sets it. The two flags below work the same way.
        /// </summary>
        public bool IsUploadFormatRtu
        {
            get { return SelectedUploadFormat==ActiveUploadFormat.ModbusRtu; }
            set { if(value) SelectedUploadFormat=ActiveUploadFormat.ModbusRtu; }
        }
        public bool IsUploadFormatTcp
        {
            get { return SelectedUploadFormat==ActiveUploadFormat.ModbusTcp; }
            set { if(value) SelectedUploadFormat=ActiveUploadFormat.ModbusTcp; }
        }
        public bool IsUploadFormatJson
        {
            get { return SelectedUploadFormat==ActiveUploadFormat.Json; }
            set { if(value) SelectedUploadFormat=ActiveUploadFormat.Json; }
        }
        public int UploadIntervalMs { get { return _uploadIntervalMs; } set { SetProperty(ref _uploadIntervalMs,value,nameof(UploadIntervalMs)); } }

        public int AiRefresh { get { return _aiRefresh; } set { SetProperty(ref _aiRefresh,value,nameof(AiRefresh)); } }
        public int AiFilter { get { return _aiFilter; } set { SetProperty(ref _aiFilter,value,nameof(AiFilter)); } }
        public int SensorRefresh { get { return _sensorRefresh; } set { SetProperty(ref _sensorRefresh,value,nameof(SensorRefresh)); } }
        public int SensorFilter { get { return _sensorFilter; } set { SetProperty(ref _sensorFilter,value,nameof(SensorFilter)); } }
        public int AiZero { get { return _aiZero; } set { SetProperty(ref _aiZero,value,nameof(AiZero)); } }
        public bool AoMemory { get { return _aoMemory; } set { SetProperty(ref _aoMemory,value,nameof(AoMemory)); } }
        public double AoVoltageMin { get { return _aoVoltageMin; } set { SetProperty(ref _aoVoltageMin,value,nameof(AoVoltageMin)); } }
        public double AoVoltageMax { get { return _aoVoltageMax; } set { SetProperty(ref _aoVoltageMax,value,nameof(AoVoltageMax)); } }
        public double AoCurrentMin { get { return _aoCurrentMin; } set { SetProperty(ref _aoCurrentMin,value,nameof(AoCurrentMin)); } }
        public double AoCurrentMax { get { return _aoCurrentMax; } set { SetProperty(ref _aoCurrentMax,value,nameof(AoCurrentMax)); } }

        /// <summary>
        /// Any change to either filter text calls LogView.Refresh so the log view re-applies its
        /// filter.
        /// </summary>
        public string LogDirectionFilter { get { return _logDirectionFilter; } set { if(SetProperty(ref _logDirectionFilter,value,nameof(LogDirectionFilter))) LogView.Refresh(); } }
        public string LogSearchText { get { return _logSearchText; } set { if(SetProperty(ref _logSearchText,value,nameof(LogSearchText))) LogView.Refresh(); } }
        public CommunicationLogEntry SelectedLog { get { return _selectedLog; } set { SetProperty(ref _selectedLog,value,nameof(SelectedLog)); } }
        /// <summary>
        /// The pause state drives the button caption, so a real change also notifies
        /// LogPauseButtonText.
        /// </summary>
        public bool IsLogPaused { get { return _isLogPaused; } private set { if(SetProperty(ref _isLogPaused,value,nameof(IsLogPaused))) OnPropertyChanged(nameof(LogPauseButtonText)); } }
        public string LogPauseButtonText { get { return LocalizationService.Text(IsLogPaused?"LogResume":"LogPause"); } }

        /// <summary>
        /// This gives CancellationToken.None when no session exists, so callers can pass it before
        /// any connection without a null check.
        /// </summary>
        private CancellationToken SessionToken { get { return _sessionCts==null?CancellationToken.None:_sessionCts.Token; } }

        /// <summary>
        /// This is a user-started connect: a success message is shown and it is not treated as a
        /// reconnect attempt.
        /// </summary>
        private async Task ConnectAsync()
        {
            await ConnectCoreAsync(true,false);
        }
        private async Task HandleConnectionActionAsync()
        {
            // While connecting, the button only cancels the session token. ConnectCoreAsync's
            // OperationCanceledException handler then cleans up and sets the Disconnected state.
            if(_connectionState==ConnectionLifecycleState.Connecting)
            {
                if(_sessionCts!=null) _sessionCts.Cancel();
                return;
            }
            if(_connectionState==ConnectionLifecycleState.Reconnecting)
            {
                // The reconnect loop is stopped first, then any attempt in flight is cancelled.
                // The state is set to Disconnected here because ConnectCoreAsync leaves the state
                // alone when a reconnect attempt fails or is cancelled.
                CancelReconnect();
                if(_sessionCts!=null) _sessionCts.Cancel();
                StopDoAutomation(false);
                SetConnectionState(ConnectionLifecycleState.Disconnected);
                ShowInfo(LocalizationService.Text("ConnectionReconnectCancelled"));
                return;
            }
            // This tests IsConnected, not the Connected state, so a connected view model
            // disconnects even when a transitional state has not yet been replaced.
            if(IsConnected||_connectionState==ConnectionLifecycleState.Disconnecting)
            {
                Disconnect();
                return;
            }
            await ConnectAsync();
        }
        /// <summary>
        /// announce controls the success message. reconnectAttempt sets the Reconnecting state
        /// instead of Connecting, and on failure or cancel it skips both the Disconnected state and
        /// the error banner.
        /// </summary>
        private async Task ConnectCoreAsync(bool announce,bool reconnectAttempt)
        {
            // The gate lets only one connect attempt run at a time. ConfigureAwait(true) keeps the
            // rest of the method on the UI context, which is needed because it sets bound
            // properties and shows a MessageBox. The finally block always releases the gate.
            await _connectGate.WaitAsync().ConfigureAwait(true);
            IsBusy=true; BannerText=null;
            SetConnectionState(reconnectAttempt?ConnectionLifecycleState.Reconnecting:ConnectionLifecycleState.Connecting);
            // This stays false through validation. A failure before any transport traffic shows
            // FriendlyError(ex); a failure after it shows a generic communication message.
            bool communicationAttempted=false;
            try
            {
                ValidateConnectionSettings();
                SerialConnectionSettings discoverySerialSettings=null;
                NetworkConnectionSettings discoveryNetworkSettings=null;
                byte unit;
                bool retry;
                // Tab 0 is the serial RTU connection; any other tab builds a Modbus TCP
                // connection.
                if(ConnectionTab==0)
                {
                    if(string.IsNullOrWhiteSpace(PortName)) throw new ArgumentException("请选择有效串口");
                    // 255 passes this check on purpose: after the transport connects, it sends the
                    // flow into address discovery.
                    if(SerialAddress<1||SerialAddress>255) throw new ArgumentException("设备地址必须为1–255（255为广播地址）");
                    // Data bits are fixed at 8. The other serial parameters come from the bound
                    // option items, so those must not be null here.
                    SerialConnectionSettings serial=new SerialConnectionSettings { PortName=PortName,BaudRate=SerialBaud.Value,Parity=SerialParity.Value,StopBits=SerialStopBits.Value,DataBits=8,DeviceAddress=(byte)SerialAddress,TimeoutMs=TimeoutMs,RetryIdentificationOnce=SerialRetry,MinimumRequestGapMs=CommandGapMs };
                    discoverySerialSettings=serial;
                    _transport=new SerialRtuTransport(serial); unit=(byte)SerialAddress; retry=SerialRetry; _activeConnectionKind=ConnectionKind.Serial;
                }
                else
                {
                    IPAddress ip; if(!IPAddress.TryParse(IpAddress,out ip)) throw new ArgumentException("IP地址格式错误");
                    if(TcpPort<1||TcpPort>65535) throw new ArgumentException("端口必须为1–65535");
                    if(UnitId<1||UnitId>255) throw new ArgumentException("Unit ID必须为1–255（255为广播地址）");
                    NetworkConnectionSettings tcp=new NetworkConnectionSettings { Host=IpAddress,Port=TcpPort,UnitId=(byte)UnitId,TimeoutMs=TimeoutMs,RetryIdentificationOnce=NetworkRetry,AutoReconnect=AutoReconnect,MinimumRequestGapMs=CommandGapMs };
                    discoveryNetworkSettings=tcp;
                    _transport=new ModbusTcpTransport(tcp); unit=(byte)UnitId; retry=NetworkRetry; _activeConnectionKind=ConnectionKind.Network;
                }
                // Traffic feeds the communication log. Digital upload events are wired only when
                // the transport implements IDigitalUploadSource; otherwise _digitalUploadSource
                // stays null and DeviceService receives null.
                _transport.Traffic+=TransportTraffic;
                _digitalUploadSource=_transport as IDigitalUploadSource;
                if(_digitalUploadSource!=null) _digitalUploadSource.DigitalUploadReceived+=DigitalUploadReceived;
                // Each attempt gets a fresh CancellationTokenSource. The connect, discovery,
                // identification and every worker started below use its token, so cancelling it
                // stops all of them.
                _sessionCts=new CancellationTokenSource();
                communicationAttempted=true;
                await _transport.ConnectAsync(_sessionCts.Token);
                // With address 255 the user must confirm first. Choosing Cancel throws
                // OperationCanceledException, which takes the cleanup path without an error
                // banner.
                if(unit==0xFF)
                {
                    if(MessageBox.Show(LocalizationService.Text("AddressDiscoveryConfirm"),LocalizationService.Text("PowerResetConfirmTitle"),
                        MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)
                        throw new OperationCanceledException();
                    ModbusMaster discoveryMaster=new ModbusMaster(_transport,CommandGapMs);
                    unit=await discoveryMaster.DiscoverDeviceAddressAsync(_sessionCts.Token);
                    // The discovered address goes both into the bound property and into the
                    // settings object that was handed to the transport constructor. For example,
                    // if discovery finds 3, SerialAddress becomes 3 and DeviceAddress on that
                    // object becomes 3.
                    if(_activeConnectionKind==ConnectionKind.Serial)
                    {
                        SerialAddress=unit;
                        if(discoverySerialSettings!=null) discoverySerialSettings.DeviceAddress=unit;
                    }
                    else
                    {
                        UnitId=unit;
                        if(discoveryNetworkSettings!=null) discoveryNetworkSettings.UnitId=unit;
                    }
                }
                // A new ModbusMaster backs the device service, separate from the one used only for
                // discovery.
                ModbusMaster master=new ModbusMaster(_transport,CommandGapMs);
                _device=new DeviceService(master,unit,_digitalUploadSource,TimeoutMs,CommandGapMs);
                // ResponseMs times the whole identification call, including its optional retry,
                // not one single request.
                Stopwatch watch=Stopwatch.StartNew();
                DeviceCapabilities capabilities=await _device.IdentifyAsync(retry,_sessionCts.Token);
                watch.Stop(); ResponseMs=(int)watch.ElapsedMilliseconds;
                // Any pending AI and temperature stop tasks are awaited before capabilities are
                // applied and acquisition restarts, so the old workers finish first.
                if(_aiStopTask!=null) await _aiStopTask;
                if(_temperatureStopTask!=null) await _temperatureStopTask;
                // A cancel that arrived during the awaits above aborts here, before capabilities
                // are applied or any connected state is set.
                _sessionCts.Token.ThrowIfCancellationRequested();
                ApplyCapabilities(capabilities);
                // If a reconnect must resume continuous DO automation but the device now reports
                // no DO channels, the attempt fails instead of connecting without them.
                if(reconnectAttempt&&_continuousDoIntent&&DoChannels.Count==0)
                    throw new InvalidOperationException(LocalizationService.Text("DoReconnectNoChannels"));
                DeviceAddressText=unit.ToString();
                // IsConnected is set before TryAutoReadAutomation and before the Connected state,
                // and the preferences are saved only once identification has succeeded.
                IsConnected=true;
                TryAutoReadAutomation();
                SetConnectionState(ConnectionLifecycleState.Connected);
                SaveConnectionPreferences();
                if(announce) ShowInfo("设备识别成功："+capabilities.SerialNumber);
                // Important: do not await the polling loop here.
                // Start it in a fresh thread-pool context and capture a stable token.
                CancellationToken pollToken = _sessionCts.Token;
                _pollTask=Task.Run(delegate{ return PollLoopAsync(pollToken); });
                // Each acquisition worker starts only when the applied capabilities produced
                // matching channels, or report power monitoring.
                if(AiChannels.Count>0) StartAiAcquisition();
                if(TemperatureChannels.Count>0) StartTemperatureAcquisition();
                if(HasPowerMonitoring) StartPowerAcquisition();
                // Automation resumes only if continuous DO was requested with a recorded mode and
                // DO channels exist. The DO state is read back first so the worker starts from the
                // device's current outputs.
                if(_continuousDoIntent&&_requestedDoMode.HasValue&&DoChannels.Count>0)
                {
                    await RefreshDoStateForAutomationAsync(_sessionCts.Token).ConfigureAwait(true);
                    StartDoAutomationWorker(_requestedDoMode.Value);
                }
            }
            catch(OperationCanceledException)
            {
                // A cancel shows no message. A reconnect attempt also keeps its state, so the
                // Reconnecting state stays until its caller changes it.
                CleanupConnection(_continuousDoIntent);
                if(!reconnectAttempt) SetConnectionState(ConnectionLifecycleState.Disconnected);
            }
            catch(Exception ex)
            {
                // Cleanup runs for every failure, but the error banner and the Disconnected state
                // apply only to user-started connects.
                CleanupConnection(_continuousDoIntent);
                if(!reconnectAttempt)
                {
                    SetConnectionState(ConnectionLifecycleState.Disconnected);
                    ShowError(communicationAttempted
                        ? LocalizationService.Text("CommunicationFailureSimple")
                        : FriendlyError(ex));
                }
            }
            finally
            {
                // This runs on every path. IsBusy is cleared, CanRead is raised by hand because it
                // has no own notification, and the gate is released so the next attempt can enter.
                IsBusy=false; OnPropertyChanged(nameof(CanRead)); RelayCommand.Refresh(); _connectGate.Release();
            }
        }
    }
}
