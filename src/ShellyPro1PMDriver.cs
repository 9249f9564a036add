/*
 * Monitors a network relay with power metering by polling its HTTP RPC status, works out pump run
 * or idle state from two power thresholds, and raises programmable events for unavailability,
 * restored connection, supply off, long runs and long inactivity. Relay control and the monitoring
 * display are gated behind a licence check. Connect starts a CTimer that calls CheckLicense and
 * then RequestStatus every 2 seconds. Each status reply reaches FinishStatusRequest, which updates
 * properties, run state and saved history under _statusLock, then fires the chosen events after
 * the lock is released. Every asynchronous request takes a generation number, so raising
 * _statusGeneration, either in StopStatusTimer or with a newer request, makes older callbacks
 * return without touching state. Protocol callbacks wired in Initialize feed thresholds, limits,
 * the licence key, relay permission and tile visibility into the shared fields.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.ExtensionMethods;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExtensionDevice_Shelly_Pro1PM_IP
{
	/// <summary>
	/// Most mutable fields are read and written only inside lock (_statusLock), because timer
	/// ticks, HTTP completions and protocol setters can all arrive on different threads.
	/// </summary>
	public class ShellyPro1PMDriver : AExtensionDevice, ITcp, ISerial, IDisposable
	{
        #region CONTROL METHODS
        /// <summary>
        /// Only "relayOn" and "relayOff" are accepted. The relay is switched by rewriting the
        /// status URL, so ".../rpc/Shelly.GetStatus" becomes ".../rpc/Switch.Set?id=0&amp;on=true"
        /// for relayOn. The command is refused unless relay control is enabled, the licence is
        /// checked and valid, the driver is running and the last status is fresh. A trial licence
        /// also needs a known expiry that has not passed yet.
        /// </summary>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            if (command != "relayOn" && command != "relayOff")
                return new OperationResult(OperationResultCode.Error);

            int generation;
            string url;
            lock (_statusLock)
            {
                // The trial expiry is tested here as well as in CheckLicense, so a command is
                // blocked as soon as the expiry passes rather than at the next timer tick.
                if (!_allowRelayControl || !_licenseChecked || !_licenseValid || _stopping || !_hasFreshStatus ||
                    (_licenseStatus == "trial" && (!_trialExpiresUtc.HasValue || DateTime.UtcNow >= _trialExpiresUtc.Value)))
                    return new OperationResult(OperationResultCode.Error);
                // Commands and status polls share the single _statusRequestInProgress slot, so a
                // command is refused while a poll is outstanding and the user is told to retry.
                if (_statusRequestInProgress)
                {
                    _relayCommandText.Value = "Busy reading status. Please try again.";
                    Commit();
                    return new OperationResult(OperationResultCode.Error);
                }
                // Taking the slot also blocks RequestStatus for up to 20000 ms. After that, a new
                // poll claims a newer generation and this command's callback is ignored.
                _statusRequestInProgress = true;
                _statusRequestStartedTick = Environment.TickCount;
                // A later poll or StopStatusTimer raises _statusGeneration, and the callback then
                // returns early without changing any state.
                generation = ++_statusGeneration;
                url = _statusUrl.Replace(
                    "Shelly.GetStatus",
                    "Switch.Set?id=0&on=" + (command == "relayOn" ? "true" : "false"));
                _relayCommandText.Value = "Sending command...";
                Commit();

                try
                {
                    // The callback takes the lock again before it reads or writes state, because
                    // it runs when the HTTP reply arrives, not inside this lock block.
                    _statusClient.GetAsync(url, ReadShellyPassword(), (body, error) => {
                        lock (_statusLock)
                        {
                            if (_stopping || generation != _statusGeneration)
                                return;
                            _statusRequestInProgress = false;
                            bool accepted = false;
                            if (error == null)
                            {
                                try
                                {
                                    JObject response = JObject.Parse(body);
                                    // A reply counts as accepted only when it has a boolean
                                    // "was_on" field and no "error" field. For example,
                                    // {"was_on":false} is accepted, and any reply carrying "error"
                                    // is not. A body that is not valid JSON makes Parse throw and
                                    // is treated as not accepted.
                                    accepted = response["was_on"] != null
                                        && response["was_on"].Type == JTokenType.Boolean
                                        && response["error"] == null;
                                }
                                catch
                                {
                                    accepted = false;
                                }
                            }
                            _relayCommandText.Value = accepted
                                ? "Command accepted. Waiting for relay status."
                                : (error ?? "Command result unknown. Check relay status.");
                            // An unaccepted or unreadable reply marks the link down and the status
                            // stale. Because DoCommand requires _hasFreshStatus, the relay buttons
                            // stay refused until the next successful poll.
                            if (!accepted)
                            {
                                Connected = false;
                                _hasFreshStatus = false;
                                ApplyLicenceTileStatus();
                            }
                            Commit();
                        }
                    });
                    // Success only means the request was dispatched. The real relay state appears
                    // in _relayText after the next status poll.
                    return new OperationResult(OperationResultCode.Success);
                }
                catch
                {
                    _statusRequestInProgress = false;
                    _hasFreshStatus = false;
                    Connected = false;
                    ApplyLicenceTileStatus();
                    _relayCommandText.Value = "Command result unknown. Check relay status.";
                    Commit();
                    return new OperationResult(OperationResultCode.Error);
                }
            }
        }

        public override string DefaultUsername
        {
            get
            {
                // This is the account name offered by default. The default password below is
                // empty.
                return "admin";
            }
        }

        public override string DefaultPassword
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Setting a new data-store key drops any in-memory override, so ReadShellyPassword looks
        /// the password up under this key again.
        /// </summary>
        public override string PasswordKey
        {
            set
            {
                base.PasswordKey = value;
                lock (_statusLock)
                {
                    _shellyPasswordKey = value;
                    _hasPasswordOverride = false;
                }
            }
        }

        public override void OverridePassword(string password)
        {
            lock (_statusLock)
            {
                // A null password is stored as empty. The override flag makes ReadShellyPassword
                // return this value without reading the data store.
                _shellyPassword = password ?? string.Empty;
                _hasPasswordOverride = true;
            }
        }

        public override bool StorePassword(string password)
        {
            // The in-memory override is set only after the base store reports success, so a failed
            // store leaves the previous password source in effect.
            bool stored = base.StorePassword(password);
            if (stored)
                OverridePassword(password);
            return stored;
        }

        /// <summary>
        /// The password is resolved in this order: an explicit override, then the string stored
        /// locally under _shellyPasswordKey, then _shellyPassword. The data store is read outside
        /// the lock, using copies taken under it. A missing or non-string stored value falls
        /// through to the fallback.
        /// </summary>
        private string ReadShellyPassword()
        {
            string key;
            string fallback;
            lock (_statusLock)
            {
                if (_hasPasswordOverride)
                    return _shellyPassword;
                key = _shellyPasswordKey;
                fallback = _shellyPassword;
            }
            if (!string.IsNullOrEmpty(key))
            {
                object value;
                new CrestronDataStoreWrapper().GetLocalValue(key, typeof(string), out value);
                if (value is string)
                    return (string)value;
            }
            return fallback;
        }

        /// <summary>
        /// These events are fired outside _statusLock by FinishStatusRequest and
        /// CheckStatusFreshness. Raised flags stop them repeating on every poll.
        /// </summary>
        [ProgrammableEvent("Monitor unavailable")]
        public event Action MonitorUnavailable;

        [ProgrammableEvent("Supply switched off")]
        public event Action PumpSupplySwitchedOff;

        [ProgrammableEvent("Connection restored")]
        public event Action ConnectionRestored;

        [ProgrammableEvent("Device running longer than expected")]
        public event Action PumpRunningTooLong;

        [ProgrammableEvent("Inactivity limit reached")]
        public event Action PumpInactivityLimitReached;

        /// <summary>
        /// The two tile flags are written into the base UI definition by text replacement. This
        /// only works while the definition contains exactly showinhomepage="#false" and
        /// showinroompage="#true". The lock keeps the pair consistent while ReceiveTileVisibility
        /// changes them.
        /// </summary>
        protected override string GetUiDefinition(string uiFolderPath)
        {
            lock (_statusLock)
            {
                return base.GetUiDefinition(uiFolderPath)
                    .Replace("showinhomepage=\"#false\"", "showinhomepage=\"#" + (_showOnHomePage ? "true" : "false") + "\"")
                    .Replace("showinroompage=\"#true\"", "showinroompage=\"#" + (_showInRoomPage ? "true" : "false") + "\"");
            }
        }

        private string _shellyPassword = string.Empty;
        private string _licenseKey = string.Empty;
        private readonly PropertyValue<string> _relayOnLabel;
        private readonly PropertyValue<string> _relayOffLabel;
		private bool _allowRelayControl;
		/// <summary>
		/// This starts true so the first timer tick after Connect runs a licence check.
		/// </summary>
		private bool _licenseCheckPending = true;
        private readonly PropertyValue<bool> _relayControlsVisible;
		private readonly PropertyValue<string> _relayCommandText;
        private readonly object _statusLock = new object();
        /// <summary>
        /// This starts true so DoCommand, status completions and licence completions are all
        /// ignored until Connect clears it.
        /// </summary>
        private bool _stopping = true;
        private string _statusUrl;
        /// <summary>
        /// This holds the last logged status text, so the log gets one line per change instead of
        /// one per 2-second poll.
        /// </summary>
        private string _lastStatusDiagnostic;
        private readonly ShellyStatusClient _statusClient = new ShellyStatusClient();
        private bool _hasPasswordOverride;
        private string _shellyPasswordKey;
        /// <summary>
        /// This is the tick when the current request slot was taken. RequestStatus reclaims a slot
        /// held for 20000 ms or more.
        /// </summary>
        private int _statusRequestStartedTick;
        /// <summary>
        /// The licence client times out after 15, verifies the peer and host, and does not follow
        /// redirects.
        /// </summary>
        private readonly HttpsClient _licenseClient = new HttpsClient {
            TimeoutEnabled = true,
            Timeout = 15,
            PeerVerification = true,
            HostVerification = true,
            AllowAutoRedirect = false
        };
        private bool _showOnHomePage;
        /// <summary>
        /// The defaults match the attribute values GetUiDefinition searches for: home page hidden,
        /// room page shown.
        /// </summary>
        private bool _showInRoomPage = true;
        private bool _licenseCheckInProgress;
        private bool _licenseChecked;
        private bool _licenseValid;
        /// <summary>
        /// The licence status holds server words such as "active", "trial", "expired", "invalid",
        /// "revoked" or "key_required", and also local values like "Checking" and "unavailable".
        /// The UI text is chosen from these exact strings.
        /// </summary>
        private string _licenseStatus = "Not checked";
        private DateTime? _trialExpiresUtc;
        private readonly PropertyValue<string> _processorMacText;
        private readonly PropertyValue<bool> _monitoringVisible;
        private readonly PropertyValue<bool> _licenceMessageVisible;

        /// <summary>
        /// The constructor creates the UI properties with their first texts. Connect reads the MAC
        /// again and overwrites the text shown here.
        /// </summary>
        public ShellyPro1PMDriver()
		{
            _relayOnLabel = CreateProperty<string>(new PropertyDefinition("relayOnLabel", "On button", DevicePropertyType.String));
            _relayOffLabel = CreateProperty<string>(new PropertyDefinition("relayOffLabel", "Off button", DevicePropertyType.String));
            _relayOnLabel.Value = "On";
            _relayOffLabel.Value = "Off";
            // --- Commands ---
            _relayControlsVisible = CreateProperty<bool>(new PropertyDefinition("relayControlsVisible", "Relay controls visible", DevicePropertyType.Boolean));
            _relayCommandText = CreateProperty<string>(new PropertyDefinition("relayCommandText", "Relay command", DevicePropertyType.String));
            _relayCommandText.Value = "Use On or Off to change the relay output.";

            _monitoringVisible = CreateProperty<bool>(new PropertyDefinition("monitoringVisible", "Monitoring visible", DevicePropertyType.Boolean));
            _licenceMessageVisible = CreateProperty<bool>(new PropertyDefinition("licenceMessageVisible", "Licence message visible", DevicePropertyType.Boolean));
            _monitoringVisible.Value = false;
            _licenceMessageVisible.Value = true;

            _processorMacText = CreateProperty<string>(new PropertyDefinition("processorMacText", "Processor MAC address", DevicePropertyType.String));
            try
            {
                _processorMacText.Value = ReadProcessorMacAddress();
            }
            catch (Exception)
            {
                // A MAC read failure at construction is shown as text instead of failing the
                // driver.
                _processorMacText.Value = "Unable to read";
            }

            _connectionStatus = CreateProperty<string>(new PropertyDefinition("connectionStatus", "Connection status", DevicePropertyType.String));
            _powerText = CreateProperty<string>(new PropertyDefinition("powerText", "Power", DevicePropertyType.String));
            _relayText = CreateProperty<string>(new PropertyDefinition("relayText", "Relay state", DevicePropertyType.String));
            _connectionStatus.Value = "Not checked";
            _powerText.Value = "Not checked";
            _relayText.Value = "Not checked";

            _runStateText = CreateProperty<string>(new PropertyDefinition("runStateText", "Pump activity", DevicePropertyType.String));
            _runStateText.Value = "Not checked";
            _runDurationText = CreateProperty<string>(new PropertyDefinition("runDurationText", "Current run duration", DevicePropertyType.String));
            _lastRunDurationText = CreateProperty<string>(new PropertyDefinition("lastRunDurationText", "Last run duration", DevicePropertyType.String));
            _runDurationText.Value = "Not running";
            _lastRunDurationText.Value = "No completed run recorded";
            _lastRanText = CreateProperty<string>(new PropertyDefinition("lastRanText", "Last ran", DevicePropertyType.String));
            _lastRanText.Value = "No completed run recorded";
        }

        private string ReadProcessorMacAddress()
        {
            // This reads the MAC of Ethernet adapter 0. The same value is sent to the licence
            // server and used to verify the offline licence.
            return CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
        }

        /// <summary>
        /// Unknown setting ids, and values equal to the current ones, return without a Commit. A
        /// real change re-evaluates run activity with no power sample, which sets the state to
        /// "Unknown" until the next poll. The next run is then reported with an "At least" prefix,
        /// because its start was not seen.
        /// </summary>
        private void ReceivePowerThreshold(string settingId, ushort value)
        {
            lock (_statusLock)
            {
                if (settingId == "RunningThresholdWatts")
                {
                    if (_runningThresholdWatts == value)
                        return;
                    _runningThresholdWatts = value;
                }
                else if (settingId == "IdleThresholdWatts")
                {
                    if (_idleThresholdWatts == value)
                        return;
                    _idleThresholdWatts = value;
                }
                else
                {
                    return;
                }

                UpdateRunActivity();
                UpdateLastRanText();
                Commit();
            }
        }

        private void ReceiveRunLimit(ushort minutes)
        {
            lock (_statusLock)
                _longRunAlertMilliseconds = minutes * 60000u;
        }

        private ushort _inactivityLimitDays;
        private bool _inactivityAlertRaised;
        private DateTime? _inactivitySinceUtc;

        private void ReceiveInactivityLimit(ushort days)
        {
            lock (_statusLock)
            {
                // A value of 0 turns the inactivity alert off, and GetInactivityEvent then never
                // fires.
                _inactivityLimitDays = days;
            }
        }

        /// <summary>
        /// The default of 120000 ms is a 2-minute long-run alert until the protocol sends a limit.
        /// </summary>
        private uint _longRunAlertMilliseconds = 120000u;
        private bool _longRunAlertRaised;
        private readonly PropertyValue<string> _connectionStatus;
		private readonly PropertyValue<string> _powerText;
		private readonly PropertyValue<string> _relayText;
		private readonly PropertyValue<string> _runStateText;
		/// <summary>
		/// With the defaults, power above 100 W means running and below 50 W means idle. Readings
		/// in between keep the previous state.
		/// </summary>
		private ushort _runningThresholdWatts = 100;
		private ushort _idleThresholdWatts = 50;
		private bool _pumpRunning;
		private readonly PropertyValue<string> _runDurationText;
		private readonly PropertyValue<string> _lastRunDurationText;
		private readonly PropertyValue<string> _lastRanText;
		private DateTime? _lastRunEndedUtc;
		/// <summary>
		/// This is false until a sample decides running or idle. While it is false, run durations,
		/// long-run alerts and inactivity tracking are all suspended.
		/// </summary>
		private bool _runStateKnown;
		/// <summary>
		/// This is the Environment.TickCount at the start of the current run, or at the first known
		/// sample. Elapsed time is computed with unsigned subtraction.
		/// </summary>
		private int _runStartedTick;
		/// <summary>
		/// This is false when the run was already under way at the first known sample. Durations
		/// are then prefixed "At least".
		/// </summary>
		private bool _runStartObserved;
        private CTimer _statusTimer;
		private int _statusGeneration;
        private bool _statusRequestInProgress;
        /// <summary>
        /// This is the tick of the last good status reply. CheckStatusFreshness marks the status
        /// stale 20000 ms after it.
        /// </summary>
        private int _lastSuccessfulStatusTick;
        private bool _hasFreshStatus;
        /// <summary>
        /// The raised flags make the connection and supply-off events edge-triggered. Each fires
        /// once per change instead of once per poll.
        /// </summary>
        private bool _unavailableAlertRaised;
        private bool _supplyOffAlertRaised;

        /// <summary>
        /// This builds an HTTP transport for the device address and port, then the protocol that
        /// delivers settings back through the callbacks wired below. Finally it stores the status
        /// URL: the address and port followed by the /rpc/Shelly.GetStatus path.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            ErrorLog.Notice("solvaDor Shelly Monitor: Initialize entered");
            HttpTransport transport = new HttpTransport();
            transport.Initialize(ipAddress, port);
            ConnectionTransport = transport;
            ShellyPro1PMProtocol protocol = new ShellyPro1PMProtocol(
                ConnectionTransport,
                Id,
                ReceiveRunLimit,
                ReceivePowerThreshold,
                ReceiveInactivityLimit);
			// A new key resets the licence state and marks a check pending, which the next timer
			// tick starts. FinishLicenseCheck drops any result for a key that no longer matches.
			// No Commit happens here, so the UI shows the new state at the next status completion.
			protocol.ReceiveLicenseKey = key => {
				lock (_statusLock)
				{
                    _licenseKey = key;
                    _licenseCheckPending = true;
					_licenseChecked = false;
					_licenseValid = false;
					_licenseStatus = "Checking";
				}
			};
			// Relay permission is applied and committed at once, so the buttons appear or vanish
			// without waiting for a poll.
			protocol.ReceiveRelayControl = enabled => {
				lock (_statusLock)
				{
					_allowRelayControl = enabled;
					ApplyLicenceTileStatus();
					Commit();
				}
			};
			// Setting names other than the two handled ones leave changed false. The UI definition
			// change is raised outside the lock, and only on a real change, so GetUiDefinition is
			// read again with the new flags.
			protocol.ReceiveTileVisibility = (setting, visible) => {
				bool changed = false;
				lock (_statusLock)
				{
					if (setting == "ShowOnHomePage")
					{
						changed = _showOnHomePage != visible;
						_showOnHomePage = visible;
					}
					else if (setting == "ShowInRoomPage")
					{
						changed = _showInRoomPage != visible;
						_showInRoomPage = visible;
					}
				}
				if (changed)
					RaiseUiDefinitionChangedEvent();
			};
            DeviceProtocol = protocol;
            // The protocol is initialised with the driver data after all callbacks are attached,
            // so settings it delivers during setup reach this driver.
            DeviceProtocol.Initialize(DriverData);
            lock (_statusLock)
                _statusUrl = string.Format("http://{0}:{1}/rpc/Shelly.GetStatus", ipAddress, port);
        }

        /// <summary>
        /// The supply-off event fires once when the relay is first read as "Off", and is re-armed
        /// when it is read as "On". Failed reads ("Unavailable") neither fire nor re-arm it. With
        /// no subscriber, the flag stays clear, so a later subscriber still gets the event.
        /// </summary>
        private Action GetSupplyOffEvent(bool statusValid, string relayText)
        {
            if (!_licenseChecked || !_licenseValid)
                return null;
            if (!statusValid)
                return null;
            if (relayText == "On")
            {
                _supplyOffAlertRaised = false;
                return null;
            }
            if (relayText != "Off" || _supplyOffAlertRaised)
                return null;

            Action action = PumpSupplySwitchedOff;
            if (action == null)
                return null;

            _supplyOffAlertRaised = true;
            return action;
        }

        /// <summary>
        /// This event fires on edges only: MonitorUnavailable on the first failure and
        /// ConnectionRestored on the first success after it. The flag flips even when no handler is
        /// attached, because the returned delegate may be null.
        /// </summary>
        private Action GetConnectionEvent(bool available)
        {
            if (!_licenseChecked || !_licenseValid)
                return null;
            if (!available && !_unavailableAlertRaised)
            {
                _unavailableAlertRaised = true;
                return MonitorUnavailable;
            }
            if (available && _unavailableAlertRaised)
            {
                _unavailableAlertRaised = false;
                return ConnectionRestored;
            }
            return null;
        }

        /// <summary>
        /// The alert fires once per run, when the elapsed time reaches the limit. It is re-armed
        /// when the pump goes idle.
        /// </summary>
        private Action GetLongRunEvent()
        {
            if (!_licenseChecked || !_licenseValid)
                return null;
            if (!_runStateKnown)
                return null;
            if (!_pumpRunning)
            {
                _longRunAlertRaised = false;
                return null;
            }

            // The unsigned difference stays correct across TickCount wrap-around. For example,
            // start 2,147,483,000 and now -2,147,483,000 give 1296 ms. Runs longer than about 49.7
            // days cannot be measured this way.
            uint elapsed = unchecked((uint)(Environment.TickCount - _runStartedTick));
            if (_longRunAlertMilliseconds == 0 || elapsed < _longRunAlertMilliseconds || _longRunAlertRaised)
                return null;

            _longRunAlertRaised = true;
            return PumpRunningTooLong;
        }

        /// <summary>
        /// The start of idleness is set at the first fresh idle sample and saved. Running clears it
        /// and the alert flag, and saves again. For example, with a 7-day limit and idleness that
        /// began 7.2 days ago, the event fires once. Without a subscriber the flag stays clear.
        /// </summary>
        private Action GetInactivityEvent()
        {
            if (!_licenseChecked || !_licenseValid)
                return null;
            if (!_hasFreshStatus || !_runStateKnown)
                return null;
            if (_pumpRunning)
            {
                if (_inactivitySinceUtc != null || _inactivityAlertRaised)
                {
                    _inactivitySinceUtc = null;
                    _inactivityAlertRaised = false;
                    SaveInactivityHistory();
                }
                return null;
            }

            if (_inactivitySinceUtc == null)
            {
                _inactivitySinceUtc = DateTime.UtcNow;
                SaveInactivityHistory();
            }
            if (_inactivityLimitDays == 0 || _inactivityAlertRaised)
                return null;
            if ((DateTime.UtcNow - _inactivitySinceUtc.Value).TotalDays < _inactivityLimitDays)
                return null;

            Action action = PumpInactivityLimitReached;
            if (action == null)
                return null;

            _inactivityAlertRaised = true;
            SaveInactivityHistory();
            return action;
        }

        /// <summary>
        /// The run state uses hysteresis. With the 100/50 W defaults, 120 W means running, 30 W
        /// means idle, and 75 W keeps the current state. If the state is still unknown at 75 W, the
        /// method returns and leaves the texts as they are. Thresholds where idle is 0 or running
        /// is not above idle disable detection. A missing or non-finite sample makes the state
        /// unknown.
        /// </summary>
        private void UpdateRunActivity(double? powerWatts = null)
        {
            if (_idleThresholdWatts == 0 || _runningThresholdWatts <= _idleThresholdWatts)
            {
                _runStateKnown = false;
                _runStartObserved = false;
                _runStateText.Value = "Check power thresholds";
                _runDurationText.Value = "Unknown";
                return;
            }
            if (powerWatts == null || double.IsNaN(powerWatts.Value) || double.IsInfinity(powerWatts.Value))
            {
                _runStateKnown = false;
                _runStartObserved = false;
                _runStateText.Value = "Unknown";
                _runDurationText.Value = "Unknown";
                return;
            }

            bool running;
            if (powerWatts.Value > _runningThresholdWatts)
                running = true;
            else if (powerWatts.Value < _idleThresholdWatts)
                running = false;
            else if (_runStateKnown)
                running = _pumpRunning;
            else
                return;

            int now = Environment.TickCount;
            // The first known sample starts timing at this moment without counting as an observed
            // start. This is why the displayed duration reads "At least".
            if (!_runStateKnown)
            {
                _pumpRunning = running;
                _runStateKnown = true;
                _runStartedTick = now;
                _runStartObserved = false;
            }
            else if (running && !_pumpRunning)
            {
                _runStartedTick = now;
                _runStartObserved = true;
            }
            else if (!running && _pumpRunning)
            {
                // When a run ends, its end time and formatted duration are recorded and saved, so
                // "Last ran" survives a restart.
                _lastRunEndedUtc = DateTime.UtcNow;
                uint elapsed = unchecked((uint)(now - _runStartedTick));
                _lastRunDurationText.Value = (_runStartObserved ? string.Empty : "At least ") + FormatRunDuration(elapsed);
                SaveRunHistory();
            }

            _pumpRunning = running;
            _runStateText.Value = running ? "Running" : "Idle";
            if (running)
            {
                uint elapsed = unchecked((uint)(now - _runStartedTick));
                _runDurationText.Value = (_runStartObserved ? string.Empty : "At least ") + FormatRunDuration(elapsed);
            }
            else
            {
                _runDurationText.Value = "Not running";
            }
        }

        /// <summary>
        /// The stored JSON holds "sinceUtc" in round-trip format and "alertRaised". The alert flag
        /// is honoured only when the date parses. A missing setting leaves the fields unchanged,
        /// and a parse error is logged and leaves them unchanged too.
        /// </summary>
        private void LoadInactivityHistory()
        {
            const string key = "PumpInactivityHistoryV1";
            try
            {
                object value = GetSetting(key);
                if (value == null)
                    return;
                JObject history = JObject.Parse(value.ToString());
                DateTime since;
                bool hasSince = DateTime.TryParse((string)history["sinceUtc"], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since);
                _inactivitySinceUtc = hasSince ? since : (DateTime?)null;
                _inactivityAlertRaised = hasSince && ((bool?)history["alertRaised"]).GetValueOrDefault();
            }
            catch (Exception)
            {
                CrestronConsole.PrintLine("Chatty: could not load inactivity history.");
            }
        }

        private void SaveInactivityHistory()
        {
            try
            {
                JObject history = new JObject();
                // A null start time is written as a JSON null. LoadInactivityHistory then fails
                // the date parse and restores no alert.
                history["sinceUtc"] = _inactivitySinceUtc == null ? null : (JToken)_inactivitySinceUtc.Value.ToString("o", CultureInfo.InvariantCulture);
                history["alertRaised"] = _inactivityAlertRaised;
                SaveSetting("PumpInactivityHistoryV1", history.ToString());
            }
            catch (Exception)
            {
                CrestronConsole.PrintLine("Chatty: could not save inactivity history.");
            }
        }

        /// <summary>
        /// Saved history is applied only when both a parsable end time and a non-empty duration
        /// text are present. Otherwise the defaults remain.
        /// </summary>
        private void LoadRunHistory()
        {
            try
            {
                object value = GetSetting("PumpRunHistoryV1");
                if (value == null)
                    return;
                JObject history = JObject.Parse(value.ToString());
                DateTime endedUtc;
                if (!DateTime.TryParse((string)history["endedUtc"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out endedUtc))
                    return;
                string durationText = (string)history["durationText"];
                if (string.IsNullOrEmpty(durationText))
                    return;

                _lastRunEndedUtc = endedUtc;
                _lastRunDurationText.Value = durationText;
                UpdateLastRanText();
            }
            catch (Exception)
            {
                CrestronConsole.PrintLine("Chatty: could not load saved run history.");
            }
        }

        private void SaveRunHistory()
        {
            // Nothing is saved until a run has ended, so an empty record never replaces saved
            // history.
            if (_lastRunEndedUtc == null)
                return;
            try
            {
                JObject history = new JObject();
                history["endedUtc"] = _lastRunEndedUtc.Value.ToString("o", CultureInfo.InvariantCulture);
                history["durationText"] = _lastRunDurationText.Value;
                SaveSetting("PumpRunHistoryV1", history.ToString());
            }
            catch (Exception)
            {
                CrestronConsole.PrintLine("Chatty: could not save run history.");
            }
        }

        /// <summary>
        /// Examples: 1 day 3 h 20 m ago gives "1d 3h ago", 2 h 5 m gives "2h 5m ago", and 45 s
        /// gives "Less than a minute ago". A negative age means the clock is behind the recorded
        /// time. While run state is unknown, the age is marked as the last recorded value.
        /// </summary>
        private void UpdateLastRanText()
        {
            if (_runStateKnown && _pumpRunning)
            {
                _lastRanText.Value = "Running now";
                return;
            }
            if (_lastRunEndedUtc == null)
            {
                _lastRanText.Value = "No completed run recorded";
                return;
            }

            TimeSpan elapsed = DateTime.UtcNow - _lastRunEndedUtc.Value;
            if (elapsed.TotalSeconds < 0)
            {
                _lastRanText.Value = "Recorded time is ahead of clock";
                return;
            }

            string age;
            if (elapsed.TotalDays >= 1)
                age = string.Format("{0}d {1}h ago", (int)elapsed.TotalDays, elapsed.Hours);
            else if (elapsed.TotalHours >= 1)
                age = string.Format("{0}h {1}m ago", (int)elapsed.TotalHours, elapsed.Minutes);
            else if (elapsed.TotalMinutes >= 1)
                age = string.Format("{0}m ago", (int)elapsed.TotalMinutes);
            else
                age = "Less than a minute ago";

            _lastRanText.Value = _runStateKnown ? age : age + " (last recorded; activity unknown)";
        }

        /// <summary>
        /// Sub-second parts are truncated. For example, 3,725,000 ms is 3725 s, giving "1h 2m 5s",
        /// and 65,000 ms gives "0m... no: "1m 5s"". The minute form is used below one hour.
        /// </summary>
        private static string FormatRunDuration(uint milliseconds)
        {
            uint seconds = milliseconds / 1000;
            uint hours = seconds / 3600;
            uint minutes = (seconds % 3600) / 60;
            uint remaining = seconds % 60;
            return hours > 0
                ? string.Format("{0}h {1}m {2}s", hours, minutes, remaining)
                : string.Format("{0}m {1}s", minutes, remaining);
        }

		/// <summary>
		/// A tick mark appears only when the licence is valid, the status is fresh and the driver
		/// is running. When the licence is unchecked or invalid, this overwrites the run-state
		/// text, so callers run it after UpdateRunActivity and the licence message wins.
		/// </summary>
		private void ApplyLicenceTileStatus()
		{
			bool licensed = _licenseChecked && _licenseValid;
			bool live = licensed && _hasFreshStatus && !_stopping;
			_relayOnLabel.Value = live && _relayText.Value == "On" ? "On ✓" : "On";
			_relayOffLabel.Value = live && _relayText.Value == "Off" ? "Off ✓" : "Off";
			_relayControlsVisible.Value = _allowRelayControl && licensed;
			_monitoringVisible.Value = licensed;
			_licenceMessageVisible.Value = !licensed;
			if (!_licenseChecked)
				_runStateText.Value = "Checking licence";
			else if (!_licenseValid && _licenseStatus == "key_required")
				_runStateText.Value = "Licence key required";
			else if (!_licenseValid && _licenseStatus == "expired")
				_runStateText.Value = "Trial expired";
			else if (!_licenseValid && _licenseStatus == "invalid")
				_runStateText.Value = "Licence key invalid";
			else if (!_licenseValid && _licenseStatus == "revoked")
				_runStateText.Value = "Licence revoked";
			else if (!_licenseValid)
				_runStateText.Value = "Licence check unavailable";
		}
		/// <summary>
		/// The status result is applied under the lock in order: connection, texts, run activity,
		/// run-state overrides, last-ran text, then licence overrides. After Commit, the events are
		/// chosen while still locked. They are invoked after the lock is released, so handlers
		/// never run while _statusLock is held.
		/// </summary>
		private void FinishStatusRequest(int generation, bool success, string powerText, string relayText, double? powerWatts = null, string failureReason = null)
        {
            Action connectionEvent;
            Action longRunEvent;
            Action inactivityEvent;
            Action supplyOffEvent;
            lock (_statusLock)
            {
				// A reply for an older generation, or one arriving after a stop, is dropped whole.
				// It neither frees the slot nor changes state.
				if (_stopping || generation != _statusGeneration)
					return;
                _statusRequestInProgress = false;
                if (success)
                    _lastSuccessfulStatusTick = Environment.TickCount;
                _hasFreshStatus = success;
                Connected = success;
                string statusDiagnostic = success ? "Status received" : (failureReason ?? "Status unavailable");
                if (_lastStatusDiagnostic != statusDiagnostic)
                {
                    _lastStatusDiagnostic = statusDiagnostic;
                    ErrorLog.Notice("solvaDor Shelly Monitor: " + statusDiagnostic);
                }
                // For example, a checked valid trial gives "Trial", so the connection status reads
                // "Connected - Trial". An unchecked licence gives "Licence not checked" whatever
                // the status word.
                string licenceText = !_licenseChecked ? "Licence not checked" : (_licenseValid && _licenseStatus == "active" ? "Licensed" : (_licenseValid && _licenseStatus == "trial" ? "Trial" : (_licenseStatus == "key_required" ? "Licence key required" : (_licenseStatus == "expired" ? "Trial expired" : (_licenseStatus == "invalid" ? "Licence key invalid" : (_licenseStatus == "revoked" ? "Licence revoked" : "Licence check unavailable"))))));
                _connectionStatus.Value = success
                    ? "Connected - " + licenceText
                    : (failureReason ?? "Status unavailable") + " - " + licenceText;
                _powerText.Value = success ? powerText : "Unavailable";
                _relayText.Value = success ? relayText : "Unavailable";
                if (success)
                    _relayCommandText.Value = "Relay output is " + relayText + ".";
                // A failed poll passes no power sample, so the run state becomes "Unknown" rather
                // than keeping a stale value.
                UpdateRunActivity(success ? powerWatts : null);
                if (!success && failureReason != null)
                    _runStateText.Value = failureReason;
                // With the relay off, the display says "Supply off", while run state is still
                // derived from power underneath.
                if (success && relayText == "Off")
                    _runStateText.Value = "Supply off";
                UpdateLastRanText();
				ApplyLicenceTileStatus();
                Commit();
                connectionEvent = GetConnectionEvent(success);
                longRunEvent = GetLongRunEvent();
                inactivityEvent = GetInactivityEvent();
                supplyOffEvent = GetSupplyOffEvent(success, relayText);
            }
            // Each event runs in its own try block, so a throwing handler does not stop the ones
            // after it.
            if (connectionEvent != null)
            {
                try
                {
                    connectionEvent();
                }
                catch (Exception ex)
                {
                    CrestronConsole.PrintLine("SOLVADOR Shelly licence test [" + _statusUrl + "]: " + ex.Message);
                }
            }
            if (longRunEvent != null)
            {
                try
                {
                    longRunEvent();
                }
                catch (Exception ex)
                {
                    CrestronConsole.PrintLine("Chatty long-run event: " + ex.Message);
                }
            }
            if (inactivityEvent != null)
            {
                try
                {
                    inactivityEvent();
                }
                catch (Exception ex)
                {
                    CrestronConsole.PrintLine("Chatty inactivity event: " + ex.Message);
                }
            }
            if (supplyOffEvent != null)
            {
                try
                {
                    supplyOffEvent();
                }
                catch (Exception ex)
                {
                    CrestronConsole.PrintLine("Chatty supply-off event: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This catches polls that neither succeed nor fail, since their callbacks may never
        /// arrive. Once 20000 ms pass without success, the status is marked stale, about ten missed
        /// 2-second polls. The _hasFreshStatus guard makes this happen once per loss.
        /// </summary>
        private void CheckStatusFreshness()
        {
            Action connectionEvent;
			lock (_statusLock)
			{
                if (_stopping || !_hasFreshStatus)
                    return;
                // The unsigned difference keeps the age correct across TickCount wrap-around, as
                // in GetLongRunEvent.
                if (unchecked((uint)(Environment.TickCount - _lastSuccessfulStatusTick)) < 20000)
                    return;

                _hasFreshStatus = false;
                Connected = false;
                _connectionStatus.Value = "Status unavailable";
                _powerText.Value = "Unavailable";
                _relayText.Value = "Unavailable";
                UpdateRunActivity();
                UpdateLastRanText();
				ApplyLicenceTileStatus();
				Commit();
				connectionEvent = GetConnectionEvent(false);
			}
			if (connectionEvent != null)
			{
				try { connectionEvent(); }
				catch (Exception ex) { CrestronConsole.PrintLine("Chatty event: " + ex.Message); }
			}
		}

		private void RequestStatus()
        {
            // The freshness check runs first, so a lost link is reported even when the slot is
            // still held and no new poll starts.
            CheckStatusFreshness();
            int generation;
            string url;
			lock (_statusLock)
			{
                if (_stopping)
                    return;
                // An outstanding request blocks new polls for up to 20000 ms. After that the slot
                // is taken again with a new generation, which makes the old callback return
                // without effect.
                if (_statusRequestInProgress && unchecked((uint)(Environment.TickCount - _statusRequestStartedTick)) < 20000)
                    return;
                _statusRequestInProgress = true;
                _statusRequestStartedTick = Environment.TickCount;
				generation = ++_statusGeneration;
				url = _statusUrl;
			}
            // With no URL, because Initialize has not run, the poll is finished as a failure with
            // no network call.
            if (string.IsNullOrEmpty(url))
            {
                FinishStatusRequest(generation, false, null, null);
                return;
            }
            try
            {
				// The reply must contain a "switch:0" object with a boolean "output". "apower" is
				// optional: 12.34 gives "12.3 W", using invariant culture so the decimal point is
				// always a dot. A reply without numeric power is still a success, but run state
				// becomes "Unknown".
				_statusClient.GetAsync(url, ReadShellyPassword(), (body, error) =>
                {
                    bool success = false;
                    string powerText = "Unavailable";
                    string relayText = "Unavailable";
                    double? powerWatts = null;
					try
					{
						if (error != null)
							throw new Exception(error);
						JObject root = JObject.Parse(body);
						JObject switchStatus = root["switch:0"] as JObject;
						if (switchStatus == null || switchStatus["output"] == null || switchStatus["output"].Type != JTokenType.Boolean)
							throw new FormatException("Unexpected status response");
						relayText = (bool)switchStatus["output"] ? "On" : "Off";
						JToken activePower = switchStatus["apower"];
						if (activePower != null && (activePower.Type == JTokenType.Float || activePower.Type == JTokenType.Integer))
						{
							powerWatts = (double)activePower;
							powerText = powerWatts.Value.ToString("0.0", CultureInfo.InvariantCulture) + " W";
						}
						success = true;
                    }
                    catch (Exception ex)
					{
						CrestronConsole.PrintLine("solvaDor Shelly Monitor [" + Id + "] [" + _statusUrl + "]: " + ex.Message);
					}
					// The failure reason is the transport error text when there is one. Otherwise
					// it is a generic response error.
					FinishStatusRequest(generation, success, powerText, relayText, powerWatts, success ? null : (error ?? "Shelly response error"));
				});
            }
            catch (Exception ex)
			{
				CrestronConsole.PrintLine("solvaDor Shelly Monitor [" + Id + "] [" + _statusUrl + "]: " + ex.Message);
				FinishStatusRequest(generation, false, null, null);
			}
		}

		/// <summary>
		/// Bumping the generation voids every pending callback, so the request slot is freed here.
		/// The timer is stopped outside the lock because its callback takes the lock.
		/// </summary>
		private void StopStatusTimer()
		{
			CTimer timer;
			lock (_statusLock)
			{
				// Stopping is set first, so status and licence callbacks arriving later are
				// ignored. The tick marks are removed and run state is reset to "Unknown".
				_stopping = true;
				_relayOnLabel.Value = "On";
				_relayOffLabel.Value = "Off";
				UpdateRunActivity();
				_statusGeneration++;
				_statusRequestInProgress = false;
				timer = _statusTimer;
				_statusTimer = null;
			}
            _statusClient.Reset();
            if (timer != null)
			{
				timer.Stop();
				timer.Dispose();
			}
		}

        /// <summary>
        /// The stored licence is returned only when OfflineLicence.IsValid accepts it for this MAC
        /// and key. Any exception returns null, and the caller then falls back to the network
        /// check.
        /// </summary>
        private string LoadVerifiedOfflineLicence(string processorMac, string licenseKey)
        {
            try
            {
                object value = GetSetting("PurchasedOfflineLicenceV1");
                string licence = value == null ? null : value.ToString();
                return OfflineLicence.IsValid(licence, processorMac, licenseKey) ? licence : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This runs on every timer tick. First it expires a passed trial locally, with no network
        /// call. It goes further only when a check is pending and none is in progress, so a
        /// finished check is not repeated until the key changes or Connect runs again. It tries the
        /// MAC, then a saved offline licence, and only then POSTs product, MAC and key as JSON.
        /// </summary>
        private void CheckLicense()
        {
            string licenseKey;
            string mac;
            lock (_statusLock)
            {
                if (!_stopping && _licenseValid && _licenseStatus == "trial" &&
                    _trialExpiresUtc.HasValue && DateTime.UtcNow >= _trialExpiresUtc.Value)
                {
                    _licenseValid = false;
                    _licenseStatus = "expired";
                    _licenseChecked = true;
                    _trialExpiresUtc = null;
                }
                if (_stopping || !_licenseCheckPending || _licenseCheckInProgress)
                    return;
                licenseKey = _licenseKey ?? string.Empty;
                _licenseCheckPending = false;
                _licenseCheckInProgress = true;
                _licenseChecked = false;
                _licenseStatus = "Checking";
            }
            try
            {
                mac = ReadProcessorMacAddress();
                if (string.IsNullOrWhiteSpace(mac))
                {
                    // Without a MAC neither licence path can be checked, so the result is invalid
                    // with a status word that maps to "Licence check unavailable".
                    FinishLicenseCheck(licenseKey, false, "MAC unavailable");
                    return;
                }
                if (LoadVerifiedOfflineLicence(mac, licenseKey) != null)
                {
                    FinishLicenseCheck(licenseKey, true, "active");
                    return;
                }

                HttpsClientRequest request = new HttpsClientRequest();
                request.Url.Parse("https://obrotro.example/shop/license.php");
                request.RequestType = RequestType.Post;
                request.Header.SetHeaderValue("Content-Type", "application/json");
                request.ContentSource = ContentSource.ContentString;
                request.ContentString = new JObject {
                    ["product"] = "shelly-pro1pm", ["mac"] = mac, ["key"] = licenseKey
                }.ToString(Formatting.None);
                HttpsClient.DISPATCHASYNC_ERROR dispatch = _licenseClient.DispatchAsync(
                    request,
                    (response, error) => {
                        bool valid = false;
                        string status = "unavailable";
                        DateTime? trialExpiresUtc = null;
                        string signedLicence = null;
                        try
                        {
                            // Both 200 and 403 bodies are parsed, so a refusal's status, such as
                            // "revoked", reaches the UI. Other codes and transport errors leave
                            // the result as "unavailable". A missing "status" counts as "invalid".
                            if (error == HTTPS_CALLBACK_ERROR.COMPLETED && response != null && (response.Code == 200 || response.Code == 403))
                            {
                                JObject body = JObject.Parse(response.ContentString);
                                status = (string)body["status"] ?? "invalid";
								// A trial reply must carry a parsable "expires_at". Otherwise the
								// throw makes the result "unavailable" rather than a trial with no
								// end.
								if (status == "trial")
								{
									DateTime parsedExpiry;
									if (!DateTime.TryParse((string)body["expires_at"], CultureInfo.InvariantCulture,
										DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsedExpiry))
										throw new FormatException("Missing or invalid trial expiry.");
									trialExpiresUtc = parsedExpiry;
								}
                                // Validity needs code 200, "ok" true and status "active" or
                                // "trial". For example, 403 with status "revoked" gives invalid
                                // with "revoked", shown as "Licence revoked".
                                valid = response.Code == 200 &&
                                    ((bool?)body["ok"]).GetValueOrDefault() &&
                                    (status == "active" || status == "trial");
                                // An active licence must include an "offline_license" object that
                                // verifies for this MAC and key. If it does not, the reply is
                                // treated as unavailable and nothing is saved.
                                if (valid && status == "active")
                                {
                                    JObject offlineLicence = body["offline_license"] as JObject;
                                    signedLicence = offlineLicence == null ? null : offlineLicence.ToString(Formatting.None);
                                    if (!OfflineLicence.IsValid(signedLicence, mac, licenseKey))
                                    {
                                        valid = false;
                                        status = "unavailable";
                                        signedLicence = null;
                                        CrestronConsole.PrintLine("solvaDor: purchased licence signature verification failed.");
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            valid = false;
                            status = "unavailable";
                        }
                        FinishLicenseCheck(licenseKey, valid, status, trialExpiresUtc, signedLicence);
                    });
                // A dispatch that is not pending is finished as unavailable here, so
                // _licenseCheckInProgress does not stay set.
                if (dispatch != HttpsClient.DISPATCHASYNC_ERROR.PENDING)
                    FinishLicenseCheck(licenseKey, false, "unavailable");
            }
            catch (Exception)
            {
                FinishLicenseCheck(licenseKey, false, "unavailable");
            }
        }

        /// <summary>
        /// The in-progress flag is cleared first even when the result is dropped, so a pending
        /// re-check can start. Results are dropped after a stop, when a newer check is pending, or
        /// when the key has changed. The UI picks up the new licence state at the next status
        /// completion or freshness check.
        /// </summary>
        private void FinishLicenseCheck(string checkedKey, bool valid, string status, DateTime? trialExpiresUtc = null, string signedLicence = null)
        {
            lock (_statusLock)
            {
                _licenseCheckInProgress = false;
                if (_stopping || _licenseCheckPending || checkedKey != _licenseKey)
                    return;

                if (valid && status == "active" && signedLicence != null)
                {
                    try
                    {
                        // The saved licence is read back and compared, so a store that failed
                        // silently is logged. The licence stays valid for this session either way.
                        SaveSetting("PurchasedOfflineLicenceV1", signedLicence);
                        object stored = GetSetting("PurchasedOfflineLicenceV1");
                        if (stored == null || stored.ToString() != signedLicence)
                            throw new InvalidOperationException("Licence storage read-back did not match.");
                        CrestronConsole.PrintLine("solvaDor: purchased licence verified and saved for offline use.");
                    }
                    catch (Exception)
                    {
                        CrestronConsole.PrintLine("solvaDor: licence valid but could not be saved; offline restart is not yet assured.");
                    }
                }

                _licenseValid = valid;
                _licenseStatus = status;
                _licenseChecked = true;
                // The expiry is kept only for a valid trial. DoCommand and CheckLicense compare it
                // with the current UTC time.
                _trialExpiresUtc = valid && status == "trial" ? trialExpiresUtc : null;
            }
        }

        #endregion

        /// <summary>
        /// Any previous timer and in-flight callbacks are stopped first, so a reconnect starts
        /// clean. History is restored before _stopping is cleared, so the first status reply sees
        /// the saved run and inactivity state.
        /// </summary>
        public override void Connect()
		{
			ErrorLog.Notice("solvaDor Shelly Monitor: Connect entered");
			StopStatusTimer();
            try
            {
                string processorMac = ReadProcessorMacAddress();
                _processorMacText.Value = string.IsNullOrWhiteSpace(processorMac)
                    ? "MAC unavailable at connection" : processorMac;
                Commit();
                ErrorLog.Notice("solvaDor Living - Processor MAC: " + processorMac);
            }
            catch (Exception ex)
            {
                ErrorLog.Error("solvaDor Living - Could not read processor MAC: " + ex.Message);
            }
            lock (_statusLock)
			{
				LoadRunHistory();
                LoadInactivityHistory();
				_stopping = false;
                // Each Connect re-checks the licence, but the offline path lets this succeed
                // without network access.
                _licenseCheckPending = true;
				// The timer first fires after 2000 ms and then every 2000 ms. The licence runs
				// before status, so an expired trial is applied before that tick's poll.
				_statusTimer = new CTimer(state => { CheckLicense(); RequestStatus(); }, null, 2000, 2000);
			}
			// One poll runs at once, outside the lock, so the status shows without waiting for the
			// first tick. The licence check has not run yet, so this first reply reports "Licence
			// not checked".
			RequestStatus();
		}

		public override void Disconnect()
		{
			// The timer and callbacks are stopped before the base disconnect.
			StopStatusTimer();
			base.Disconnect();
		}

		public override void Dispose()
		{
			// The timer is stopped and pending callbacks voided before the base class releases its
			// resources.
			StopStatusTimer();
			base.Dispose();
		}

		#region Stub overrides

		protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
		{
			// Property writes are acknowledged as successful without changing any driver state.
			return new OperationResult(OperationResultCode.Success);
		}

		protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
		{
			return new OperationResult(OperationResultCode.Success);
		}

		int ITcp.Port
		{
			// The explicit ITcp member returns the base Port value.
			get { return Port; }
		}

		#endregion
	}
}
