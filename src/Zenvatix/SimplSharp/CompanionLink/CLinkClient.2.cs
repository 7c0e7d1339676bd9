using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Zenvatix.Licensing;
using Zenvatix.Protocol.CompanionLink;
using telbetia;

namespace Zenvatix.SimplSharp.CompanionLink
{
    /// <summary>
    /// Wraps one Apple TV found by name. It handles discovery, licence or trial checks, the TCP
    /// session with pair verification, and raises status changes to subscribers.
    /// </summary>
    public class CLinkClient : IDisposable
    {
        private LicenceManager _themeLicenceVerification;
        private CLinkClient.CLinkLogDelegate _logger;

        private readonly ProcessorType _processorType;
        private readonly string _licenceMachineToken;
        private string _atvName;
        private IPAddress _atvIp;
        private ushort _atvPort;

        private string _iconUrlPrefix;
        
        private ushort _iconServerPort = 8090;

        #region NowPlaying Cached Values

        private string _nowPlayingThumbUrl;
        private bool? _nowPlayingIsPlaying;
        private bool? _nowPlayingIsPaused;
        private bool? _nowPlayingNotPlaying;
        private string _npTitle;
        private string _npDuration;
        private string _npPosition;

        #endregion

        private bool _atvSocketConnected;
        private TCPClient _tcpClient;
        private PairVerify _pairVerify;
        private CmdMessageInterpreter _cmdMessageInterpreter;
        private bool _stayConnected;
        private CPacketStream _packetStream;
        private LicenceManifest _licenceManifest;
        private bool _licenced;

        internal Action<string, bool> TextContentChanged;
        internal Action<ClientStatus> HostStatusChanged;
        internal Action<PowerStatus> PowerStateChanged;
        internal Action<int> AppListCountChanged;
        internal Action<string> NowPlayingImageUrlChanged;
        internal Action<bool> NowPlayingIsPlayingChanged;
        internal Action<bool> NowPlayingIsPausedChanged;
        internal Action<bool> NowPlayingNotPlayingChanged;
        internal Action<string> NowPlayingTitleChanged;
        internal Action<string> NowPlayingDurationChanged;
        internal Action<string> NowPlayingPositionChanged;

        private bool _credentialsVerified;
        private bool _isAtvActive;
        private string _appleTvCurrentText;
        private bool _isAppleTvFound;
        private bool _configIsOk;
        private bool _trialModeValid;
        private bool _debug;

        private readonly CCriticalSection _connectionToAtvRefresh = new CCriticalSection();
        private readonly CCriticalSection _csKeepAlive = new CCriticalSection();

        /// <summary>
        /// Creates new CLinkClient class that provides an interface for Crestron users.
        /// </summary>
        /// <param name="procType">The processor type of the hosting machine.</param>
        public CLinkClient(ProcessorType procType)
        {
            _processorType = procType;
            // The machine token sent to the licence manager depends on the processor type.
            _licenceMachineToken = _processorType == ProcessorType.Cp ? "UCCCDATVCOMP" : "UCMATVCOMP";
        }

        /// <summary>
        /// Picture server port. Default is 8090.
        /// </summary>
        public ushort ImageServerBasePort
        {
            // Set this before Identify, because Register reads the port there.
            set { _iconServerPort = value; }
            get { return _iconServerPort; }
        }

        /// <summary>
        /// Identify the Apple TV device name to connect to this instance. This should be called before Initialise.
        /// </summary>
        /// <param name="atvName">The Apple TV name in the Control / Settings / AirPlay / Apple TV Name.</param>
        /// <param name="licPath">The full file path to 'Crestron_Licences.xml'. This file is pushed to every Crestron SIMPL# Prog and UC Engine</param>
        public void Identify(string atvName, string licPath)
        {
            _atvName = atvName;
            if (_processorType == ProcessorType.Custom)
            {
                // Only the Custom processor type registers an image server. On other types
                // _iconUrlPrefix stays null, so NowPlayingImageUrl is always empty and
                // CheckIconUrl is never called.
                _iconUrlPrefix = ImageServer.Register(atvName, ImageServerBasePort, GetNowPlayingImageBytesLambda);
            }

            // The loaded handler is attached before the current manifest is read and applied
            // directly. An already-loaded manifest is used straight away instead of waiting for
            // the next load event.
            LicenceFileWatcher.Initialise(licPath);
            LicenceFileWatcher.AddLoadedHandler(LicenceManifestLoaded);
            _licenceManifest = LicenceFileWatcher.CurrentManifest();

            RefreshLicenceManifest();

            // Discovery starts last, so licence and trial state are set before the first matching
            // advertisement calls RestartConnection.
            ServiceDiscovery.Initialise();
            ServiceDiscovery.AddServiceHandler(OnSvcsAdded);
            ServiceDiscovery.AddDebugHandler(OnSvcsDebugMsg);
            ServiceDiscovery.Start();
        }

        /// <summary>
        /// Disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // The KeepAlive loop sees this at its next check, which can be up to 10 seconds later;
            // a pass still running finds it cleared and opens no new client.
            _stayConnected = false;
            CloseConnectionToAtv();
            KillTheWatch();

            KillLicences();

            if (this._iconUrlPrefix != null)
            {
                ImageServer.Unregister(this._iconUrlPrefix);
                _iconUrlPrefix = null;
            }
            // Identify is the only place these handlers are added, and it also sets _atvName.
            if (!string.IsNullOrEmpty(_atvName))
            {
                LicenceFileWatcher.RemoveLoadedHandler(LicenceManifestLoaded);
                ServiceDiscovery.RemoveServiceHandler(OnSvcsAdded);
                ServiceDiscovery.RemoveDebugHandler(OnSvcsDebugMsg);
            }
        }

        /// <summary>
        /// The Apple TV active state has changed - cache it and notify subscribers.
        /// </summary>
        private void ActiveStateChanged()
        {
            SetAppleTvActive(this._cmdMessageInterpreter.IsActive());
            RefreshHost();
        }

        /// <summary>
        /// Notify subscribers of the new Apple TV app page count
        /// </summary>
        private void OnAppListCountChanged()
        {
            RaiseEvent(AppListCountChanged, this.AppListCount);
        }

        /// <summary>
        /// Notify subscribers of the new text input state changes
        /// </summary>
        private void TextInputChanged()
        {
            // Both events receive the same snapshot of text and focus.
            var txtInput = TextContent;
            var txtFocus = TextFocus;
            
            RaiseEvent(TextContentChanged, txtInput, txtFocus);
            RaiseEvent(TextFocusChanged, txtInput, txtFocus);
        }

        /// <summary>
        /// Notify subscribers of the new Apple TV power state
        /// </summary>
        private void PowerStatusChanged()
        {
            var pwr = this._cmdMessageInterpreter;
            // Reports Off when there is no session.
            RaiseEvent(PowerStateChanged, (pwr != null ? pwr.PowerStatus : Zenvatix.Protocol.CompanionLink.PowerStatus.Off));
        }

        /// <summary>
        /// Notify subscribers of the new Apple TV Now Playing Metadata.
        /// </summary>
        private void NowPlayingInfoChanged()
        {
            // The URL check runs only when an image server is registered, which happens only for
            // the Custom processor type.
            if (this._iconUrlPrefix != null)
            {
                CheckIconUrl();
            }

            // The cached values start as null, so the first notification always raises every
            // event. Later notifications raise only the values that changed.
            bool rNowPlayingIsPlaying = this.NowPlayingIsPlaying;
            if (_nowPlayingIsPlaying != rNowPlayingIsPlaying)
            {
                _nowPlayingIsPlaying = rNowPlayingIsPlaying;
                RaiseEvent(NowPlayingIsPlayingChanged, rNowPlayingIsPlaying);
            }

            bool rNowPlayingIsPaused = this.NowPlayingIsPaused;
            if (_nowPlayingIsPaused != rNowPlayingIsPaused)
            {
                _nowPlayingIsPaused = rNowPlayingIsPaused;
                RaiseEvent(NowPlayingIsPausedChanged, rNowPlayingIsPaused);
            }

            bool rNowPlayingNotPlaying = this.NowPlayingNotPlaying;
            if (_nowPlayingNotPlaying != rNowPlayingNotPlaying)
            {
                _nowPlayingNotPlaying = rNowPlayingNotPlaying;
                RaiseEvent(NowPlayingNotPlayingChanged, rNowPlayingNotPlaying);
            }

            // NowPlayingTitle never returns null, so a null cache differs on the first pass and
            // the event fires once with "" if there is no title.
            var npTitle = NowPlayingTitle;
            if (_npTitle != npTitle)
            {
                _npTitle = npTitle;
                RaiseEvent(NowPlayingTitleChanged, npTitle);
            }

            var npDuration = NowPlayingDuration;
            if (_npDuration != npDuration)
            {
                _npDuration = npDuration;
                RaiseEvent(NowPlayingDurationChanged, npDuration);
            }

            var npPosition = NowPlayingPosition;
            if (_npPosition != npPosition)
            {
                _npPosition = npPosition;
                RaiseEvent(NowPlayingPositionChanged, npPosition);
            }
        }

        /// <summary>
        /// If the Now Playing Image URI has changed, notify subscribers if the new value is different to the cached (previous) value.
        /// </summary>
        private void CheckIconUrl()
        {
            string nowPlayingImageUrl = this.NowPlayingImageUrl;
            if (_nowPlayingThumbUrl == nowPlayingImageUrl)
            {
                return;
            }

            _nowPlayingThumbUrl = nowPlayingImageUrl;
            RaiseEvent(NowPlayingImageUrlChanged, nowPlayingImageUrl);
        }

        /// <summary>
        /// Gets a value indicating whether this client is connected to the Apple TV - true, the session is active.
        /// </summary>
        public bool AppleTvConnected
        {
            // Both conditions are needed: the flag can be left stale after CloseConnectionToAtv
            // clears the client.
            get { return _tcpClient != null && _atvSocketConnected; }
        }

        private void SetAppleTvVerified(bool value)
        {
            _credentialsVerified = value;
        }

        /// <summary>
        /// Gets a value indicating whether this client is Verified to the Apple TV - true, the Apple TV has trusted the Client/Processor device.
        /// </summary>
        public bool AppleTvVerified
        {
            get { return _credentialsVerified; }
        }

        private void SetAppleTvActive(bool isActive)
        {
            _isAtvActive = isActive;
        }

        /// <summary>
        /// Returns a value indicating whether the Apple TV is currently active (true) - i.e., not paired or otherwise asleep.
        /// </summary>
        public bool AppleTvActive
        {
            get { return _isAtvActive; }
        }

        private bool InTrialModeOrLicenced
        {
            get { return InTrialMode || LicenceIsOk; }
        }

        /// <summary>
        /// Keep the connection alive, i.e., reconnect if there is a drop. This should be called after all event handlers are
        /// registered to ensure that a rapid disconnect messge is not missed.
        /// </summary>
        private void RestartConnection()
        {
            try
            {
                _csKeepAlive.Enter();
                // The flag means at most one KeepAlive loop runs, even though this is called on
                // every advertisement and licence refresh.
                if (!_stayConnected)
                {
                    _stayConnected = true;
                    CrestronInvoke.BeginInvoke(KeepAlive);
                }
            }
            finally
            {
                _csKeepAlive.Leave();
            }
        }

        /// <summary>
        /// Gets the current on-screen text.
        /// </summary>
        public string TextContent
        {
            get
            {
                if (this._cmdMessageInterpreter == null)
                {
                    return string.Empty;
                }
                return this._cmdMessageInterpreter.CurrentText;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the source has on-screen text input.
        /// </summary>
        public bool TextFocus
        {
            get
            {
                return this._cmdMessageInterpreter != null && this._cmdMessageInterpreter.TextInputFocused;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the source is playing content that is Playing
        /// </summary>
        public bool NowPlayingIsPlaying
        {
            get {
                return this._cmdMessageInterpreter != null && this._cmdMessageInterpreter.NowPlayingStatus.Status == Zenvatix.Protocol.CompanionLink.PlaybackStatus.Playing; }
        }

        /// <summary>
        /// Gets a value indicating whether the source is playing content that is Paused
        /// </summary>
        public bool NowPlayingIsPaused
        {
            get
            {
                return this._cmdMessageInterpreter != null && this._cmdMessageInterpreter.NowPlayingStatus.Status == Zenvatix.Protocol.CompanionLink.PlaybackStatus.Paused;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the source is not playing
        /// </summary>
        public bool NowPlayingNotPlaying
        {
            // This is also true when there is no session, because both getters above return false
            // then.
            get { return (!NowPlayingIsPlaying && !NowPlayingIsPaused); }
        }

        /// <summary>
        /// Gets the Title metadata from the Apple TV Now Playing objects
        /// </summary>
        public string NowPlayingTitle
        {
            get
            {
                string s;
                if (_cmdMessageInterpreter != null) { s = _cmdMessageInterpreter.NowPlayingStatus.Metadata.Title; }
                else { s = string.Empty; }
                // Metadata may return a null title, and it is normalised to an empty string.
                return s ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets the Duration metadata from the Apple TV Now Playing objects
        /// </summary>
        public string NowPlayingDuration
        {
            get { return ConvertSecondsToTimecode((_cmdMessageInterpreter != null) ? _cmdMessageInterpreter.NowPlayingStatus.Metadata.Duration : (double?)null); }
        }

        /// <summary>
        /// Gets the Position metadata from the Apple TV Now Playing objects
        /// </summary>
        public string NowPlayingPosition
        {
            get { return ConvertSecondsToTimecode((_cmdMessageInterpreter != null) ? _cmdMessageInterpreter.NowPlayingStatus.Metadata.TimeOffset : (double?)null); }
        }

        /// <summary>
        /// Gets the Artwork metadata from the Apple TV Now Playing objects as a byte array.
        /// </summary>
        public byte[] NowPlayingImage
        {
            get
            {
                if (_cmdMessageInterpreter == null)
                {
                    return null;
                }
                
                return _cmdMessageInterpreter.NowPlayingStatus.ImageData;
            }
        }

        /// <summary>
        /// Gets the Artwork URL. If you choose, you can reference an image through a URL if your software respects these.
        /// </summary>
        public string NowPlayingImageUrl
        {
            get
            {
                // A URL is given only while image data exists, so subscribers get "" when there is
                // no artwork.
                if (_iconUrlPrefix == null || NowPlayingImage == null)
                {
                    return string.Empty;
                }

                return ImageServer.GetImageUrl(_iconUrlPrefix);
            }
        }

        /// <summary>
        /// Returns a "H:MM:SS" formatted timecode from a double, can be null and returns zero seconds.
        /// </summary>
        /// <param name="seconds">The total number of seconds in a playback.</param>
        /// <returns>String formatted timecode.</returns>
        private string ConvertSecondsToTimecode(double? seconds)
        {
            if (seconds == null)
            {
                // No session or no value reads as zero time, not an empty string.
                return "0:00:00";
            }
            else
            {
                // Rounds to whole seconds and clamps negatives to zero. Hours are not padded:
                // 3725.6 gives 3726, which is "1:02:06", and 36000 gives "10:00:00".
                var secs = (int)Math.Round(seconds.Value);
                if (secs < 0) { secs = 0; }
                var hrs = (secs / 3600);
                var mins = (secs % 3600 / 60);
                var sex = (secs % 60);
                return hrs + ":" + mins.ToString("00") + ":" + sex.ToString("00");
            }
        }

        /// <summary>
        /// Keep Alive
        /// </summary>
        /// <param name="threadObject">The context or thread subject object. >null<</param>
        private void KeepAlive(object threadObject)
        {
            while (_stayConnected)
            {
                // Checks every 10 seconds. The loop reopens when the Apple TV is not active, even
                // if the socket is still connected. Each pass closes and recreates the client, and
                // a connection that failed to open is retried on the next pass.
                if (InTrialModeOrLicenced && AppleTvFound && !AppleTvActive)
                {
                    ConnectToAppleTv();
                }
                CrestronEnvironment.Sleep(10000);
            }
        }

        /// <summary>
        /// Connect to the Apple TV - effectively connection.Restart
        /// </summary>
        private void ConnectToAppleTv()
        {
            ReOpenConnectionToAtv();
        }

        /// <summary>
        /// Close DOWN the Companion Protocol Session.
        /// </summary>
        private void EndCompanionSessionIfActive()
        {
            CloseConnectionToAtv();
        }

        /// <summary>
        /// If we've got the process going, restart it.
        /// </summary>
        public void ConnectionReset()
        {
            EndCompanionSessionIfActive();
            if (InTrialModeOrLicenced && AppleTvFound)
            {
                DebugLog("Connection restarting...");
                ConnectToAppleTv();
            }
            else
            {
                if (!AppleTvFound) { Log("Cannot reset connection - Apple TV has not advertised."); }
                if (!InTrialModeOrLicenced) { Log("Cannot reset connection - The module is not licenced or trial mode has expired."); }
            }
        }

        /// <summary>
        /// Catch-All and launch the process to connect to the Apple TV
        /// </summary>
        private void ReOpenConnectionToAtv()
        {
            // The previous client is always torn down first, so only one TCPClient and one status
            // handler are live at a time.
            CloseConnectionToAtv();

            try
            {
                _connectionToAtvRefresh.Enter();
                if (!_stayConnected) return;

                var endPoint = new IPEndPoint(_atvIp, _atvPort);
                
                // 2000 is the receive buffer size in bytes for the TCP client.
                _tcpClient = new TCPClient(endPoint, 2000);
                _tcpClient.SocketStatusChange += ClientSocketStatusChange;
                var res = _tcpClient.ConnectToServer();
                // A failed connect is only logged. The KeepAlive loop tries again on its next
                // pass.
                if (res != SocketErrorCodes.SOCKET_OK)
                {
                    DebugLog("Unable to connect to Apple TV: " + res);
                }
            }
            finally
            {
                _connectionToAtvRefresh.Leave();
            }
        }

        /// <summary>
        /// Close connection to the Apple TV
        /// <para />
        /// * Be sure to CloseConnectionToAtv or stack ups may occur. 
        /// </summary>
        private void CloseConnectionToAtv()
        {
            try
            {
                _connectionToAtvRefresh.Enter();
                // The interpreter is disposed before the client because it writes through a stream
                // wrapped around this client.
                if (_cmdMessageInterpreter != null)
                {
                    _cmdMessageInterpreter.Dispose();
                    _cmdMessageInterpreter = null;
                }
                if (_tcpClient != null)
                {
                    if (_tcpClient.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED) _tcpClient.DisconnectFromServer();
                    // The handler is removed before Dispose, so a dying client cannot raise a
                    // status change into this instance.
                    _tcpClient.SocketStatusChange -= ClientSocketStatusChange;
                    _tcpClient.Dispose();
                    _tcpClient = null;
                }
            }
            finally
            {
                _connectionToAtvRefresh.Leave();
            }
        }

        /// <summary>
        /// Notify users of Apple TV connect/disconnect notifications.
        /// </summary>
        /// <param name="tcpClient">The TCP Client instance</param>
        /// <param name="clientSocketStatus">The TCP Client Socket currentStatus, i.e., connected, disconnected, etc.</param>
        private void ClientSocketStatusChange(TCPClient tcpClient, SocketStatus clientSocketStatus)
        {
            // Every socket status change, whether connect or drop, clears the verified and active
            // flags. A new socket must pass pair verification again before any command is
            // accepted.
            _atvSocketConnected = tcpClient.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
            Log("Apple TV '{0}' is '{1}'", _atvName, clientSocketStatus);
            SetAppleTvVerified(false);
            SetAppleTvActive(false);
            RefreshHost();

            // Each new connection gets a fresh packet stream, so framing never carries over bytes
            // buffered from an earlier socket.
            if (_atvSocketConnected)
            {
                this._packetStream = new CPacketStream();
                this._packetStream.FrameIsComplete(OnPacketFrame);
                // Receiving is armed before the first verification frame is sent, so the Apple
                // TV's reply is handled as soon as it arrives.
                this._tcpClient.ReceiveDataAsync(TcpSocketReceive, null);

                StartVerification();
            }
        }

        private void TcpSocketReceive(TCPClient client, int numberOfBytesReceived, object tag)
        {
            try
            {
                if (numberOfBytesReceived > 0)
                {
                    this._packetStream.StreamData(client.IncomingDataBuffer, numberOfBytesReceived);
                }
            }
            catch (Exception ex)
            {
                Log("A fault occurred processing the Apple TV message: {0}", ex.Message);
            }

            // The next receive is queued only while licenced or in trial and the socket is
            // connected. Once the trial lapses, incoming data stops being read.
            if (InTrialModeOrLicenced && client != null && client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                client.ReceiveDataAsync(TcpSocketReceive, null);
            }
        }

        /// <summary>
        /// Process incoming HID Command / Status Messages from the Apple TV
        /// </summary>
        /// <param name="packetBytes">The data received from the Apple TV.</param>
        private void OnPacketFrame(byte[] packetBytes)
        {
            switch (CPacketStream.GetPacketType(packetBytes))
            {
                case CPacketStream.CpPacketType.PV_Next:
                    if (this._pairVerify == null)
                    {
                        // A verification frame that arrives with no verifier in progress is logged
                        // and dropped.
                        Log("Verifying message received, but we're not verifying!");
                        break;
                    }
                    
                    this._pairVerify.ParsePairVerifyMessage(CPacketStream.GetPayload(packetBytes));
                    // The step set by ParsePairVerifyMessage decides the next action. M3 sends the
                    // next frame, Success opens the command session, and any other step is only
                    // logged and ends verification.
                    switch (_pairVerify.PvStep)
                    {
                        case PairVerify.Step.M3:
                            DebugLog("Initiating verification...");
                            var verifyM3 = this._pairVerify.NextVerificationFrame();
                            _tcpClient.SendData(verifyM3, verifyM3.Length);
                            break;
                        case PairVerify.Step.Success:
                            SetAppleTvVerified(true);
                            RefreshHost();
                            Log("Verification successful.");
                            // The command interpreter exists only after verification succeeds.
                            // Every command and status getter treats a null interpreter as "no
                            // session", so this assignment is what enables them.
                            this._cmdMessageInterpreter = new CmdMessageInterpreter(new TcpToNetworkStreamConverter(this._tcpClient), _pairVerify.SessionKeys());
                            // The handlers are attached before Initialise, so the first status
                            // messages it triggers reach subscribers.
                            _cmdMessageInterpreter.SetCurrentTextHandler(SetAppleTvCurrentText);
                            _cmdMessageInterpreter.SetTextInputHandler(TextInputChanged);
                            _cmdMessageInterpreter.SetActiveStateHandler(ActiveStateChanged);
                            _cmdMessageInterpreter.SetAppListHandler(OnAppListCountChanged);
                            _cmdMessageInterpreter.SetPowerStatusHandler(PowerStatusChanged);
                            _cmdMessageInterpreter.SetNowPlayingHandler(this.NowPlayingInfoChanged);
                            _cmdMessageInterpreter.Initialise();
                            break;
                        case PairVerify.Step.BadIdentifier:
                            Log("Verification error. The Apple TV Identifier doesn't match the paired value.");
                            break;
                        default:
                            Log("Verifying failed: {0}", _pairVerify.PvStep);
                            break;
                    }
                    break;
                case CPacketStream.CpPacketType.E_OPACK:
                    // Companion frames received before verification succeeds are dropped.
                    if (this._cmdMessageInterpreter != null)
                    {
                        _cmdMessageInterpreter.CompanionRawFrameFromTv(packetBytes);
                    }
                    break;
                case CPacketStream.CpPacketType.NoOp:
                    if (this._cmdMessageInterpreter != null)
                    {
                        _cmdMessageInterpreter.KeepAliveReceived();
                    }
                    break;
                // U_OPACK frames are treated the same as unknown types.
                case CPacketStream.CpPacketType.U_OPACK:
                default:
                    Log("Unhandled Companion Protocol Frame Type! '{0}'", CPacketStream.GetPacketType(packetBytes));
                    break;
            }
        }

        /// <summary>
        /// Start the pair verification with the Apple TV.
        /// </summary>
        private void StartVerification()
        {
            SetAppleTvVerified(false);
            // A new verifier is made for every connection, from the device name and the current
            // licence manifest.
            _pairVerify = new PairVerify(_atvName, _licenceManifest);
            var verBytes = _pairVerify.NextVerificationFrame();
            this._tcpClient.SendData(verBytes, verBytes.Length);
        }

        /// <summary>
        /// Navigate the on-screen content of the Apple TV
        /// </summary>
        /// <param name="nav">The HID Command type</param>
        /// <param name="act">The. HID Act Type</param>
        public void Navigate(HidCommand nav, HidAction act)
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                // Only Press maps to true. Every other action is sent as false.
                _cmdMessageInterpreter.HidCmd((int)nav, (act == HidAction.Press));
            }
            else
            {
                Log("Cannot process command: '{0}' - No active session", nav);
            }
        }

        /// <summary>
        /// A single tap action to the Apple TV (Menu, Select, TV)
        /// </summary>
        /// <param name="nav">The HID Command type</param>
        public void Tap(HidCommand nav)
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                _cmdMessageInterpreter.SingleTapHidCmd((int)nav);
            }
            else
            {
                Log("Cannot process command: '{0}' - No active session", nav);
            }
        }

        /// <summary>
        /// Request Apps List on the Apple TV.
        /// </summary>
        public void RequestAppList()
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                _cmdMessageInterpreter.RequestAppList();
            }
            else
            {
                Log("Cannot process app list refresh: No active session");
            }
        }

        /// <summary>
        /// Refetch Apps List on the Apple TV.
        /// </summary>
        internal void RefreshAppListCommand()
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                _cmdMessageInterpreter.RefreshAppList();
            }
            else
            {
                Log("Cannot process refresh app list: No active session");
            }
        }

        /// <summary>
        /// Returns the total top level Application count 
        /// </summary>
        public int AppListCount
        {
            get
            {
                if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
                {
                    return _cmdMessageInterpreter.AppCount();
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the Application List which has been returned by the player. 
        /// </summary>
        public List<string> AppListCopy
        {
            get
            {
                if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
                {
                    return _cmdMessageInterpreter.CopyAppList();
                }

                // Without a session this returns a one-entry placeholder list. AppListCount
                // reports 0 in the same state, so the two can disagree.
                var dummy = new List<string>();
                dummy.Add("Apple TV session error.");
                return dummy;
            }
        }

        /// <summary>
        /// Get the Application name by index.  
        /// </summary>
        /// <param name="idx">The array index of the stores Application List.</param>
        /// <returns>A string representation of the name of the application requested, as advertised by the Apple TV.</returns>
        public string GetAppNameByIndex(int idx)
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                var appList = _cmdMessageInterpreter.CopyAppList();
                // Only the upper bound is checked. A negative idx throws from the list indexer
                // instead. With no session the result is an empty string, not an exception.
                if (idx < appList.Count)
                {
                    return appList[idx];
                }
                throw new IndexOutOfRangeException("The index was larger than the Apple TV application list size.");
            }
            return string.Empty;
        }

        /// <summary>
        /// Launch the Apple TV application that the user requests
        /// </summary>
        /// <param name="appName">The discoverable application name that is returned by AppListCopy - e.g., "Netflix", "Spotify" etc.</param>
        public void LaunchAppByName(string appName)
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                _cmdMessageInterpreter.LaunchApp(appName);
            }
            else
            {
                Log("Cannot process command: Launch '{0}' - No active session", appName);
            }
        }

        /// <summary>
        /// Cache the Apple TV Input Text (if any).
        /// </summary>
        /// <param name="inputText">The input text on screen</param>
        private void SetAppleTvCurrentText(string inputText)
        {
            _appleTvCurrentText = inputText;
        }

        /// <summary>
        /// Gets the current Apple TV input (text box) text. 
        /// </summary>
        public string AppleTvCurrentText { get { return _appleTvCurrentText; } }

        /// <summary>
        /// Fetch the current Apple TV Input Text state. 
        /// </summary>
        public void GetInputText()
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                _cmdMessageInterpreter.FetchInputText();
            }
            else
            {
                Log("Cannot process command: Get Input text - No active session");
            }
        }

        /// <summary>
        /// Allows the user to write to the Apple TV on-screen text input.
        /// </summary>
        /// <param name="inputText">The text to set in the Apple TV's Text Box.</param>
        public void TextEntry(string inputText)
        {
            if (_cmdMessageInterpreter != null && InTrialModeOrLicenced)
            {
                _cmdMessageInterpreter.SetInputText(inputText);
            }
            else
            {
                Log("Cannot process command: TextInput - No active session");
            }
        }

        private void SetAppleTvFound(bool f)
        {
            _isAppleTvFound = f;
        }

        /// <summary>
        /// Gets a value indicating whether the Apple TV has been found.
        /// </summary>
        public bool AppleTvFound
        {
            get { return _isAppleTvFound; }
        }

        /// <summary>
        /// A service has been advertised - if it is our Apple TV, record its address and keep the connection alive.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnSvcsAdded(object sender, ServiceAddedEventArgs args)
        {
            // The name match ignores case. A repeat advertisement for the same device still
            // refreshes host status and calls RestartConnection.
            if (args.Name().ToLower() == _atvName.ToLower())
            {
                SetAppleTvFound(true);

                // The address and port are replaced only when they differ, so an unchanged
                // re-advertisement is not logged.
                if (_atvIp == null || !args.Address().Equals(_atvIp) || args.Port() != _atvPort)
                {
                    Log("Service Update '{0}' @ '{1}:{2}'", args.Name(), args.Address().ToString(), args.Port());
                    _atvIp = args.Address();
                    _atvPort = args.Port();
                }
                RefreshHost();
                RestartConnection();
            }
        }

        private void SetConfigIsOk(bool value)
        {
            _configIsOk = value;
        }

        /// <summary>
        /// Gets a value indicating whether the license file (crestron_licences.xml) is OK - properly configured and contains the required data.
        /// </summary>
        public bool ConfigIsOk
        {
            get { return _configIsOk; }
        }

        /// <summary>
        /// Gets a value indicating whether the license file (crestron_licences.xml) is ok - i.e., a valid AtV licence has been confimed.
        /// </summary>
        public bool LicenceIsOk
        {
            // Licenced either by a locally validated key or by the online manager reporting
            // LicenceOk.
            get { return _licenced || (this._themeLicenceVerification != null && this._themeLicenceVerification.LicenceOk); }
        }

        private void SetTrialModeValid(bool value)
        {
            _trialModeValid = value;
        }

        public bool InTrialMode
        {
            get { return _trialModeValid; }
        }

        /// <summary>
        /// If there's a new licence file, fetch the licence data and validate it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void LicenceManifestLoaded(object sender, LicenceLoadSuccessEventArgs args)
        {
            Log("Licence file has been (re-)loaded");
            _licenceManifest = args.LicenceManifest();
            RefreshLicenceManifest();
        }

        /// <summary>
        /// The licence verification state has changed - end trial mode when verified, otherwise close the session.
        /// </summary>
        /// <param name="sender">The licence verification manager.</param>
        /// <param name="args"></param>
        private void LicenceChanged(object sender, LicenceVerificationEventArgs args)
        {
            // A verified result ends trial mode. Any other result closes the session. Both paths
            // stop the trial timer.
            if (args.Verified)
            {
                SetTrialModeValid(false);
            }
            else
            {
                EndCompanionSessionIfActive();
            }
            KillTheWatch();
            RefreshHost();
        }

        /// <summary>
        /// Find the licence credentials for this Apple TV and validate them. 
        /// </summary>
        private void RefreshLicenceManifest()
        {
            if (_licenceManifest != null)
            {
                Zenvatix.Licensing.RemoteCredentials remoteCredentials = _licenceManifest.FindCredentials(this._atvName);
                SetConfigIsOk(remoteCredentials != null);
                if (ConfigIsOk)
                {
                    // A key that decodes to a non-empty value is validated locally. An empty
                    // result falls through to the online licence manager.
                    var keyB = LicenceKeyDecoder.Decode(remoteCredentials.LicenceKey);
                    if (!string.IsNullOrEmpty(keyB))
                    {
                        _licenced = LicenceKeyDecoder.Validate(_atvName, keyB);
                        if (_licenced)
                        {
                            SetTrialModeValid(false);
                            KillTheWatch();
                        }
                        else
                        {
                            // A key that decodes but fails validation starts a one-hour trial.
                            SetTrialModeValid(true);
                            StartTrialMode();
                        }
                    }
                    else
                    {
                        // The manager is created only once per instance. A later reload takes this
                        // early return, which skips RefreshHost and RestartConnection.
                        if (this._themeLicenceVerification != null)
                        {
                            ErrorLog.Notice("RefreshLicenceManifest - Licensing already initialised for this device, you may need to reboot for changes to take effect.");
                            return;
                        }

                        this._themeLicenceVerification = new LicenceManager(
                            new LicenceManagerSettings
                            {
                                MachineToken = _licenceMachineToken,
                                RevertCallback = "CompanionLink",
                                VerificationMessage = "Apples - Done Differently",
                                Debug = true,
                                Enabled = true
                            });
                        this._themeLicenceVerification.LicenceVerificationChanged += LicenceChanged;

                        // Trial validity is whatever Start returns. LicenceChanged later ends the
                        // trial when verification succeeds.
                        SetTrialModeValid(this._themeLicenceVerification.Start());
                    }
                }
                else
                {
                    ErrorLog.Warn("RefreshLicenceManifest - The processor cannot find an Apple TV with name '{0}'", _atvName);
                }
                RefreshHost();
                // This is called even when no credentials match. KeepAlive itself checks licence
                // or trial before connecting.
                RestartConnection();
            }
        }

        #region Trial

        CTimer _trialWatch;

        /// <summary>
        /// Tidy up the licence verification.
        /// </summary>
        private void KillLicences()
        {
            if (this._themeLicenceVerification != null)
            {
                this._themeLicenceVerification.Dispose();
                this._themeLicenceVerification = null;
            }
        }

        private void StartTrialMode()
        {
            KillTheWatch();
            // 3600000 ms = 1 hour
            _trialWatch = new CTimer(TrialExpired, 3600000); 
            Log("Trial mode has started.");
        }

        /// <summary>
        /// The trial period has expired - end trial mode and close the session.
        /// </summary>
        /// <param name="threadContext">The thread context or calling subject >null<.</param>
        private void TrialExpired(object threadContext)
        {
            Log("Trial mode has ended.");
            SetTrialModeValid(false);
            // After this, KeepAlive skips reconnecting and commands are refused, unless a licence
            // is also valid.
            CloseConnectionToAtv();
            KillTheWatch();
            RefreshHost();
        }

        /// <summary>
        /// Kill and remove old refs
        /// </summary>
        private void KillTheWatch()
        {
            if (_trialWatch != null)
            {
                _trialWatch.Stop();
                _trialWatch.Dispose();
                _trialWatch = null;
            }
        }

        #endregion

        /// <summary>
        /// Event to notify the user when the on-screen text or its input focus changes.
        /// </summary>
        public event Action<string, bool> TextFocusChanged;

        // Notify subscribers
        private void RefreshHost()
        {
            // Sends a full snapshot of all status flags each time, not only the one that changed.
            RaiseEvent(HostStatusChanged,
            new ClientStatus
                {
                    IsConfigOk = ConfigIsOk,
                    IsInTrialMode = InTrialMode,
                    IsLicenced = LicenceIsOk,
                    IsAppleTvFound = AppleTvFound,
                    IsAppleTvConnected =  AppleTvConnected,
                    IsVerified = AppleTvVerified,
                    IsAppleTvActive = AppleTvActive
                });
        }

        /// <summary>
        /// The delegate is passed as a parameter, so the null check and the call use the same
        /// reference even if a subscriber detaches in between.
        /// </summary>
        private static void RaiseEvent<T>(Action<T> delegateB, T args)
        {
            if (delegateB != null)
            {
                delegateB(args);
            }
        }

        private static void RaiseEvent<T1, T2>(Action<T1, T2> delegateB, T1 arg1, T2 arg2)
        {
            if (delegateB != null)
            {
                delegateB(arg1, arg2);
            }
        }

        public bool DebugIsOn
        {
            set { _debug = value; }
            get { return _debug; }
        }

        /// <summary>
        /// Sink the discovery debug message output - if Debug is on, then we'll log the message.
        /// </summary>
        /// <param name="sender">The service discovery manager.</param>
        /// <param name="args">A string containing the discovery debug output message.</param>
        private void OnSvcsDebugMsg(object sender, ServiceDiscovery.DebugMessageEventArgs args)
        {
            DebugLog("{0}", args.Message());
        }

        /// <summary>
        /// Print debug output.
        /// </summary>
        /// <param name="format">The string formatter.</param>
        /// <param name="args">The string arguments.</param>
        private void DebugLog(string format, params object[] args)
        {
            if (DebugIsOn)
            {
                // The message is formatted first and then passed as an argument, so braces in the
                // formatted text are not read as format items again.
                Log("[DEBUG] {0}", string.Format(format, args));
            }
        }

        public CLinkClient.CLinkLogDelegate Logger
        {
            get { return this._logger; }
            set { this._logger = value; }
        }

        /// <summary>
        /// All log messages to this plugin come through here. 
        /// </summary>
        /// <param name="format">The string message format.</param>
        /// <param name="args">The string message arguments to be interpolated.</param>
        private void Log(string format, params object[] args)
        {
            // Default logging method - just log the string.
            string arg = string.Format("CompProt '{0}': ", _atvName) + string.Format(format, args);
            
            var logger = Logger;
            // With no logger assigned, messages are dropped.
            if (logger != null)
            {
                logger(arg);
            }
        }

        /// <summary>
        /// Lambda function for iconUrlPrefix
        /// </summary>
        /// <returns>The image bytes contained in the Apple TV Now Playing object.</returns>
        private byte[] GetNowPlayingImageBytesLambda()
        {
            // The image server calls this on demand. It returns null while there is no session.
            return this.NowPlayingImage;
        }

        public delegate void CLinkLogDelegate(string msg);
    }
}
