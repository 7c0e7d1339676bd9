/*
 * Controls one device chosen by its advertised name. Discovery events supply its address, and a
 * background poll opens a TCP socket to it. A pairing-verification handshake then runs over that
 * socket, and once it succeeds a CompanionSession carries remote presses, app launches, text entry
 * and now-playing updates. Licence state gates nearly every operation through CanOperate; that
 * state comes from a key check, a manifest provider or a one-hour trial timer. Session callbacks
 * feed the Signal methods, which compare against cached values and raise the Action fields only on
 * change. Identify must run first, because it sets the name that discovery matching, pairing and
 * licence lookup all use; Dispose undoes its subscriptions.
 */
namespace Zenvatix.SimplSharp.CompanionLink
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.CrestronSockets;
    using Zenvatix.Licensing;
    using Zenvatix.Protocol.CompanionLink;
    using telbetia;

    /// <summary>
    /// Provides an API class for apple to Control Apple TV devices...
    /// </summary>
    public class CLinkClient : IDisposable
    {
        /// <summary>
        /// Set once in the constructor. It picks the licence DeviceId in mJsonPayload and decides
        /// whether Identify starts the image server, which happens only for Custom.
        /// </summary>
        private ProcessorType mProcType;
        /// <summary>
        /// Used only as the DeviceId when RefreshLicenceManifest builds the licence manifest
        /// provider.
        /// </summary>
        private string mJsonPayload;
        /// <summary>
        /// Address and port come only from matching discovery adverts in OnServiceUpdated; the
        /// address stays null until the first one, and ConnectTcpClient builds its endpoint from
        /// both.
        /// </summary>
        private IPAddress mAppleTvIp;
        private ushort mAppleTvPort;
        private string mAppleTvName;
        private string mImageUrl;
        /// <summary>
        /// Nullable so the cache starts empty, which makes the first SignalNowPlayingStatus raise
        /// all three playback flags even when they are false.
        /// </summary>
        private bool? mIsPlaying;
        private bool? mIsPaused;
        private bool? mIsNotPlaying;
        /// <summary>
        /// Last values raised to callers; SignalNowPlayingStatus raises a callback only when the
        /// session's current value differs from these.
        /// </summary>
        private string mTitle;
        private string mDuration;
        private string mPosition;
        private string mBundleId;
        /// <summary>
        /// Key returned by the image server. It is non-null only while a server runs, which happens
        /// only for Custom, and it gates the image URL and its change events.
        /// </summary>
        private string mImagePath;
        /// <summary>
        /// Default base port for the image server. It must be set before Identify, because Identify
        /// is the only place it is read.
        /// </summary>
        private ushort mImageServerPort = 8090;
        /// <summary>
        /// Written only in OnSocketStatusChange from the client's own status, so it reflects the
        /// last reported socket state.
        /// </summary>
        private bool mIsTcpConnected;
        /// <summary>
        /// Serialises building and tearing down mClient and mSession, so a reconnect and a
        /// disconnect never interleave their steps.
        /// </summary>
        private CCriticalSection mTcpLock = new CCriticalSection();
        /// <summary>
        /// Guards the check-and-set of mPolling in ScheduleConnectionReset, so only one poll loop
        /// is ever started.
        /// </summary>
        private CCriticalSection mThreadLock = new CCriticalSection();
        private TCPClient mClient;
        /// <summary>
        /// Frame reassembler, rebuilt on every connect; it turns received bytes into whole frames
        /// delivered to OnCompanionFrame.
        /// </summary>
        private CompClient mProtocolClient;
        /// <summary>
        /// Handshake state for the current connection, replaced by StartMessageExchange each time
        /// the socket connects.
        /// </summary>
        private PairingState mPairingState;
        /// <summary>
        /// Null until verification succeeds and again after any disconnect. Public members copy it
        /// into a local first, so the null check and the call use the same object even if
        /// DisconnectClient clears the field between them.
        /// </summary>
        private CompanionSession mSession;
        /// <summary>
        /// Set from the session's connected state in OnSessionStateChanged and cleared on every
        /// socket status change; the poll loop reconnects while it is false.
        /// </summary>
        private bool mAppleTvActive;
        private LicenceManifest mLicenceManifest;
        private bool mLicenceOk;
        /// <summary>
        /// One-hour trial timer started by StartTrialMode; DisposeLicenceRefreshTimer stops and
        /// releases it.
        /// </summary>
        private CTimer mTrialTimer;
        /// <summary>
        /// Callbacks for the hosting wrapper, always invoked through Raise, which skips any that
        /// are unset.
        /// </summary>
        internal Action<string, bool> textFocusCallback;
        internal Action<ClientStatus> statusChanged;
        internal Action<PowerStatus> powerChanged;
        internal Action<int> appCountChanged;
        internal Action<Dictionary<string, string>> appListChanged;
        internal Action<string> imageUrlChanged;
        internal Action<bool> isPlayingChanged;
        internal Action<bool> isPausedChanged;
        internal Action<bool> notPlayingChanged;
        internal Action<string> titleChanged;
        internal Action<string> durationChanged;
        internal Action<string> positionChanged;
        internal Action<string> bundleIdChanged;
        /// <summary>
        /// True while the poll loop should keep running. ScheduleConnectionReset sets it once and
        /// only Dispose clears it; the loop notices within one sleep period.
        /// </summary>
        private bool mPolling;
        private bool mAppleTvVerified;
        /// <summary>
        /// Written only by the one-argument SignalAppleTvText overload and read back through
        /// AppleTvCurrentText.
        /// </summary>
        private string mCurrentTextInput;
        private bool mAppleTvFound;
        private bool mConfigOk;
        private bool mIsTrialMode;
        private bool mDebugMode;
        /// <summary>
        /// Created only when the manifest entry has no readable licence key. Its IsAuthorised
        /// result also counts towards LicenceIsOk, and its change event drives OnLicenceChanged.
        /// </summary>
        private SimpleDeviceLicenceManifestProvider mLicenceManifestProvider;

        /// <summary>
        /// Create an instance of the Apple TV API, using the specified Processor library.
        /// </summary>
        /// <param name="procType">The built in library to use.</param>
        public CLinkClient(ProcessorType procType)
        {
            this.mProcType = procType;
            // The Native and Custom processor types get different DeviceId strings for licensing.
            this.mJsonPayload = procType == ProcessorType.Native ? "UCCCDATVCOMP" : "UCMATVCOMP";
        }

        /// <summary>
        /// Gets or sets the base port used by the image server.
        /// Used when working with the processor library, so that multiple instances of the library can co-exist without clashing
        /// </summary>
        public ushort ImageServerBasePort
        {
            get
            {
                return this.mImageServerPort;
            }

            set
            {
                this.mImageServerPort = value;
            }
        }

        /// <summary>
        /// Identifies the Apple TV to control and loads the licence from the specified file.
        /// </summary>
        /// <param name="atvName">The Name that is Apple TV is broadcasting.</param>
        /// <param name="licPath">The full path to the license.</param>
        public void Identify(string atvName, string licPath)
        {
            this.mAppleTvName = atvName;
            if (this.mProcType == ProcessorType.Custom)
            {
                // Only Custom processors serve now-playing artwork over HTTP. The server pulls the
                // bytes through GetNowPlayingImage when asked, and the returned key is later used
                // both to build the URL and to stop the server.
                this.mImagePath = SimpleHttpImageServer.BeginSimpleHttpServer(atvName, this.ImageServerBasePort, this.GetNowPlayingImage);
            }

            // Loads the licence file before subscribing and then reads CurrentLicence directly, so
            // the manifest is taken even if no LicenseLoaded event reaches this handler for this
            // load.
            LicenseChecker.LoadLicense(licPath);

            LicenseChecker.LicenseLoaded += this.OnLicenceLoaded;
            this.mLicenceManifest = LicenseChecker.CurrentLicence;

            // Matches the name against the manifest, sets licence and trial state, and schedules
            // the poll loop if a manifest is present.
            this.RefreshLicenceManifest();

            // Discovery handlers are attached after the licence is processed, and the config
            // update is requested last, so adverts arrive with the licence state already set.
            SimpleAutoDiscovery.ConfigUpdated();

            SimpleAutoDiscovery.ServicesUpdated += this.OnServiceUpdated;
            SimpleAutoDiscovery.DebugMessageReceived += this.OnDiscoveryDebugMessage;

            SimpleAutoDiscovery.RequestUpdateConfig();
        }

        /// <summary>
        /// Disconnect, Dispose and Clean up the client.
        /// Explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            // Stops the poll loop only at its next wake-up, up to ten seconds later; a pass still
            // running finds the flag cleared and opens no new socket.
            this.mPolling = false;
            // Then drops the session and socket, so nothing is still talking to the device while
            // timers, the provider and the image server are released.
            this.DisconnectClient();
            this.DisposeLicenceRefreshTimer();
            this.DisposeLicenceManifestProvider();

            if (this.mImagePath != null)
            {
                SimpleHttpImageServer.StopSimpleHttpServer(this.mImagePath);
                this.mImagePath = null;
            }

            // A non-empty name means Identify ran, and Identify is where these handlers were
            // attached.
            if (!string.IsNullOrEmpty(this.mAppleTvName))
            {
                LicenseChecker.LicenseLoaded -= this.OnLicenceLoaded;
                SimpleAutoDiscovery.ServicesUpdated -= this.OnServiceUpdated;
                SimpleAutoDiscovery.DebugMessageReceived -= this.OnDiscoveryDebugMessage;
            }
        }

        private void OnSessionStateChanged()
        {
            // Called by the session when its state changes. It mirrors the session's connected
            // flag into AppleTvActive, which the poll loop checks before reconnecting.
            this.SignalAppleTvActiveChanged(this.mSession.GetConnected());
            this.RaiseStatusUpdate();
        }

        private void OnAppListChanged(Dictionary<string, string> apps)
        {
            // The count is always raised. Because AppListCount itself returns 0 when unlicensed,
            // an unlicensed client reports 0 and never receives the list.
            Raise(this.appCountChanged, this.AppListCount);

            if (this.CanOperate())
            {
                Raise(this.appListChanged, apps);
            }
        }

        private void SignalAppleTvText()
        {
            var text = this.TextContent;
            var focus = this.TextFocus;

            // Text and focus go both to the internal callback and to the public TextFocusChanged
            // event, in that order.
            this.SignalAppleTvText(text);
            Raise(this.textFocusCallback, text, focus);
            Raise(this.TextFocusChanged, text, focus);
        }

        private void SignalAppleTvPowerState()
        {
            var session = this.mSession;
            // With no session the default PowerStatus value is reported; otherwise the session's
            // numeric status is cast to the enum.
            Raise(this.powerChanged, session != null ? (PowerStatus)session.GetPowerStatus() : default(PowerStatus));
        }

        private void SignalNowPlayingStatus()
        {
            // The image URL is tracked only while an image server runs, since the URL has no
            // meaning without one.
            if (this.mImagePath != null)
            {
                this.SignalNowPlayingImageUrlUpdate();
            }

            var bundleId = this.NowPlayingBundleId;
            if (this.mBundleId != bundleId)
            {
                this.mBundleId = bundleId;
                Raise(this.bundleIdChanged, bundleId);
            }

            var isPlaying = this.NowPlayingIsPlaying;
            var isPaused = this.NowPlayingIsPaused;
            var notPlaying = this.NowPlayingNotPlaying;

            // An empty cache always differs from the new value, so the first update raises all
            // three flags; after that, each flag is raised only when it flips.
            if (this.mIsPlaying != isPlaying || !this.mIsPlaying.HasValue)
            {
                this.mIsPlaying = isPlaying;
                Raise(this.isPlayingChanged, isPlaying);
            }

            if (this.mIsPaused != isPaused || !this.mIsPaused.HasValue)
            {
                this.mIsPaused = isPaused;
                Raise(this.isPausedChanged, isPaused);
            }

            if (this.mIsNotPlaying != notPlaying || !this.mIsNotPlaying.HasValue)
            {
                this.mIsNotPlaying = notPlaying;
                Raise(this.notPlayingChanged, notPlaying);
            }

            // Strings compare by value. The caches start null while the getters return empty
            // strings or "0:00:00", so the first update raises every text callback even when
            // nothing is playing.
            var title = this.NowPlayingTitle;
            if (this.mTitle != title)
            {
                this.mTitle = title;
                Raise(this.titleChanged, title);
            }

            var duration = this.NowPlayingDuration;
            if (this.mDuration != duration)
            {
                this.mDuration = duration;
                Raise(this.durationChanged, duration);
            }

            var position = this.NowPlayingPosition;
            if (this.mPosition != position)
            {
                this.mPosition = position;
                Raise(this.positionChanged, position);
            }
        }

        private void SignalNowPlayingImageUrlUpdate()
        {
            var imageUrl = this.NowPlayingImageUrl;
            // The URL is the same for a given server, so this fires only when it switches between
            // empty and the address, that is, when artwork appears or disappears.
            if (this.mImageUrl == imageUrl)
            {
                return;
            }

            this.mImageUrl = imageUrl;
            Raise(this.imageUrlChanged, imageUrl);
        }

        /// <summary>
        /// The Apple TV connection status
        /// </summary>
        public bool AppleTvConnected
        {
            get
            {
                // Both conditions are needed: the flag can be stale after DisconnectClient has
                // disposed and cleared mClient.
                return this.mClient != null && this.mIsTcpConnected;
            }
        }

        private void SignalAppleTvVerificationChanged(bool verified)
        {
            // Cleared on every socket status change and set only when the handshake reaches
            // Success.
            this.mAppleTvVerified = verified;
        }

        /// <summary>
        /// Indicates if a session has been established
        /// </summary>
        public bool AppleTvVerified
        {
            get
            {
                return this.mAppleTvVerified;
            }
        }

        private void SignalAppleTvActiveChanged(bool active)
        {
            this.mAppleTvActive = active;
        }

        /// <summary>
        /// Indicates if the session with the Apple TV is active
        /// </summary>
        public bool AppleTvActive
        {
            get
            {
                return this.mAppleTvActive;
            }
        }

        private bool CanOperate()
        {
            // Trial or licence allows operation; every public command, the app-list getters,
            // reconnection and receive re-arming all check this.
            return this.InTrialMode || this.LicenceIsOk;
        }

        private void ScheduleConnectionReset()
        {
            try
            {
                this.mThreadLock.Enter();
                // Later calls from discovery or licence refreshes find the flag set and start
                // nothing, so only one loop ever exists.
                if (!this.mPolling)
                {
                    this.mPolling = true;
                    // Runs the loop on a pooled thread, because PollConnection blocks by sleeping.
                    CrestronInvoke.BeginInvoke(this.PollConnection);
                }
            }
            finally
            {
                this.mThreadLock.Leave();
            }
        }

        /// <summary>
        /// Retrieve the copy of the on screen text - Only works where the Apple TV support text getting and a focus type control is active.
        /// </summary>
        public string TextContent
        {
            get
            {
                var session = this.mSession;
                if (session == null)
                {
                    return string.Empty;
                }

                // Returns the session's textInputId field; an empty string when there is no
                // session.
                return session.textInputId;
            }
        }

        /// <summary>
        /// Checks for text focus on the ATV (indicates whether we can enter a text string).
        /// </summary>
        public bool TextFocus
        {
            get
            {
                var session = this.mSession;
                // False with no session, so callers never see focus without a session to send text
                // into.
                return session != null && session.hasTextInput;
            }
        }

        /// <summary>
        /// Current playback status
        /// </summary>
        public bool NowPlayingIsPlaying
        {
            get
            {
                var session = this.mSession;
                return session != null && session.nowPlaying.Status == Zenvatix.Protocol.CompanionLink.PlaybackStatus.Playing;
            }
        }

        /// <summary>
        /// Current playback status
        /// </summary>
        public bool NowPlayingIsPaused
        {
            get
            {
                var session = this.mSession;
                return session != null && session.nowPlaying.Status == Zenvatix.Protocol.CompanionLink.PlaybackStatus.Paused;
            }
        }

        /// <summary>
        /// Current playback status
        /// </summary>
        public bool NowPlayingNotPlaying
        {
            get
            {
                // Derived from the other two: with no session both are false, so this reports
                // true.
                return !this.NowPlayingIsPlaying && !this.NowPlayingIsPaused;
            }
        }

        /// <summary>
        /// Get the current title.
        /// </summary>
        public string NowPlayingTitle
        {
            get
            {
                var session = this.mSession;
                // A missing session or a null title both become an empty string, so the change
                // check in SignalNowPlayingStatus never compares null.
                var title = session != null ? session.nowPlaying.Metadata.Title : null;
                if (title == null)
                {
                    return string.Empty;
                }

                return title;
            }
        }

        /// <summary>
        /// Get the current bundleId.
        /// </summary>
        public string NowPlayingBundleId
        {
            get
            {
                var session = this.mSession;
                var bundleId = session != null ? session.nowPlaying.Metadata.BundleId : null;
                if (bundleId == null)
                {
                    return string.Empty;
                }

                return bundleId;
            }
        }

        /// <summary>
        /// Playback Duration
        /// </summary>
        public string NowPlayingDuration
        {
            get
            {
                var session = this.mSession;
                // Duration and position come from metadata seconds through FormatTime; with no
                // session they read "0:00:00".
                return this.FormatTime(session != null ? session.nowPlaying.Metadata.Duration : null);
            }
        }

        /// <summary>
        /// Playback Position
        /// </summary>
        public string NowPlayingPosition
        {
            get
            {
                var session = this.mSession;
                return this.FormatTime(session != null ? session.nowPlaying.Metadata.TimeOffset : null);
            }
        }

        /// <summary>
        /// Get the current image data
        /// </summary>
        public byte[] NowPlayingImage
        {
            get
            {
                var session = this.mSession;
                if (session == null)
                {
                    return null;
                }

                return session.nowPlaying.ImageData;
            }
        }

        /// <summary>
        /// Get the current Image url
        /// </summary>
        public string NowPlayingImageUrl
        {
            get
            {
                // Empty when no server runs or when there is no artwork, so callers never get a
                // URL that would serve nothing.
                if (this.mImagePath == null || this.NowPlayingImage == null)
                {
                    return string.Empty;
                }

                return SimpleHttpImageServer.GetHttpImageAddress(this.mImagePath);
            }
        }

        /// <summary>
        /// Rounds to the nearest second (Math.Round rounds halves to even), clamps negatives to
        /// zero and formats as H:MM:SS with hours unpadded. For example, 3725.6 becomes 3726, which
        /// is 1 h, 2 min and 6 s, giving "1:02:06".
        /// </summary>
        private string FormatTime(double? seconds)
        {
            const string separator = ":";
            if (!seconds.HasValue)
            {
                return "0:00:00";
            }

            int totalSeconds = (int)Math.Round(seconds.Value);
            if (totalSeconds < 0)
            {
                totalSeconds = 0;
            }

            var hours = totalSeconds / 3600;
            var minutes = (totalSeconds % 3600) / 60;
            var secs = totalSeconds % 60;

            return hours + separator + minutes.ToString("00") + separator + secs.ToString("00");
        }

        private void PollConnection(object userSpecified)
        {
            while (this.mPolling)
            {
                // Each pass, roughly every ten seconds, reconnects only when licensed, the device
                // has advertised, and no session is active.
                if (this.CanOperate() && this.AppleTvFound && !this.AppleTvActive)
                {
                    this.ConnectAppleTvClient();
                }

                CrestronEnvironment.Sleep(10000);
            }
        }

        private void ConnectAppleTvClient()
        {
            this.ConnectTcpClient();
        }

        private void DisconnectClientSession()
        {
            this.DisconnectClient();
        }

        /// <summary>
        /// Reset the connection - Breaks any existing connection and reconnect.
        /// </summary>
        public void ConnectionReset()
        {
            // Always disconnects first, even when reconnection is not allowed, so a reset while
            // unlicensed leaves the client disconnected.
            this.DisconnectClientSession();
            if (this.CanOperate() && this.AppleTvFound)
            {
                this.LogDebug("Connection restarting...");
                this.ConnectAppleTvClient();
            }
            else
            {
                if (!this.AppleTvFound)
                {
                    this.Log("Cannot reset connection - Apple TV has not advertised.");
                }

                if (!this.CanOperate())
                {
                    this.Log("Cannot reset connection - The module is not licenced or trial mode has expired.");
                }
            }
        }

        private void ConnectTcpClient()
        {
            // Releases any previous session and socket, so at most one TCPClient exists at a time.
            this.DisconnectClient();
            try
            {
                this.mTcpLock.Enter();
                if (!this.mPolling)
                {
                    return;
                }

                var endPoint = new IPEndPoint(this.mAppleTvIp, this.mAppleTvPort);
                this.mClient = new TCPClient(endPoint, 2000);
                // The status handler is attached before connecting, so the connected event reaches
                // OnSocketStatusChange and starts the handshake.
                this.mClient.SocketStatusChange += this.OnSocketStatusChange;
                var result = this.mClient.ConnectToServer();
                // A failed connect is only logged; the poll loop tries again on a later pass
                // because the session is still inactive.
                if (result != SocketErrorCodes.SOCKET_OK)
                {
                    this.LogDebug("Unable to connect to Apple TV: " + result);
                }
            }
            finally
            {
                this.mTcpLock.Leave();
            }
        }

        private void DisconnectClient()
        {
            try
            {
                this.mTcpLock.Enter();
                // The session is released before the socket, because it sends through the same
                // TCPClient.
                if (this.mSession != null)
                {
                    this.mSession.Dispose();
                    this.mSession = null;
                }

                if (this.mClient != null)
                {
                    if (this.mClient.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                    {
                        this.mClient.DisconnectFromServer();
                    }

                    // The handler is detached before disposal, so no further status callbacks
                    // arrive for a client that is being released.
                    this.mClient.SocketStatusChange -= this.OnSocketStatusChange;
                    this.mClient.Dispose();
                    this.mClient = null;
                }
            }
            finally
            {
                this.mTcpLock.Leave();
            }
        }

        private void OnSocketStatusChange(TCPClient client, SocketStatus status)
        {
            // Reads the client's own status rather than the status argument; the argument is used
            // only in the log line.
            this.mIsTcpConnected = client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;

            this.Log(
                "Apple TV '{0}' is '{1}'",
                this.mAppleTvName,
                status);

            // Any status change, connect or drop, invalidates verification and activity; a fresh
            // connect must redo the whole handshake.
            this.SignalAppleTvVerificationChanged(false);
            this.SignalAppleTvActiveChanged(false);
            this.RaiseStatusUpdate();

            if (this.mIsTcpConnected)
            {
                // A new parser per connection, so no partial frame from an earlier socket is
                // carried over.
                this.mProtocolClient = new CompClient();
                this.mProtocolClient.NewCompProtocolMessage += this.OnCompanionFrame;

                // Receiving is armed before the first handshake message is sent, so the reply is
                // captured.
                this.mClient.ReceiveDataAsync(this.OnDataReceived, null);

                this.StartMessageExchange();
            }
        }

        private void OnDataReceived(TCPClient client, int length, object userObject)
        {
            try
            {
                // Zero or negative lengths are not passed to the parser.
                if (length > 0)
                {
                    this.mProtocolClient.AddIncomingData(client.IncomingDataBuffer, length);
                }
            }
            catch (Exception ex)
            {
                // Parser faults are logged and swallowed, so one bad message does not stop the
                // receive loop.
                this.Log(
                    "A fault occurred processing the Apple TV message: {0}",
                    ex.Message);
            }

            // Receiving is re-armed only while licensed and still connected; once the trial
            // expires or the link drops, reading stops after this callback.
            if (this.CanOperate() && client != null && client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                client.ReceiveDataAsync(this.OnDataReceived, null);
            }
        }

        private void OnCompanionFrame(byte[] frame)
        {
            // PV_Next frames drive the verification handshake, E_OPACK frames carry session
            // traffic, and NoOp frames are answered to keep the link up.
            switch (CompClient.GetCompanionFrameType(frame))
            {
                case CompClient.CompanionFrameType.PV_Next:
                    if (this.mPairingState != null)
                    {
                        // The pairing state consumes the frame without its protocol prefix and
                        // then reports which step it has reached.
                        this.mPairingState.ReceiveMessage(CompClient.StripCompPrefix(frame));

                        var state = this.mPairingState.State;
                        // At M3 the next verification message is sent; at Success the session is
                        // built on the secret shared during verification.
                        if (state == PairingState.VerifyState.M3)
                        {
                            this.LogDebug("Initiating verification...");
                            var data = this.mPairingState.NextVerificationFrame();
                            this.mClient.SendData(data, data.Length);
                        }
                        else if (state == PairingState.VerifyState.Success)
                        {
                            this.SignalAppleTvVerificationChanged(true);
                            this.RaiseStatusUpdate();

                            this.Log("Verification successful.");
                            // The session writes through a TcpCommunicator over the same
                            // TCPClient, so DisconnectClient's disposal order matters.
                            this.mSession = new CompanionSession(
                                new TcpCommunicator(this.mClient),
                                this.mPairingState.SharedSecret);

                            // All callbacks are attached before SendSessionStart, so no update
                            // that follows the start is missed.
                            this.mSession.SetLogCallback(this.LogDebug);
                            this.mSession.SetTextInputChanged(this.SignalAppleTvText);
                            this.mSession.SetConnectionChanged(this.OnSessionStateChanged);
                            this.mSession.SetAppsChanged(this.OnAppListChanged);
                            this.mSession.SetPowerChanged(this.SignalAppleTvPowerState);
                            this.mSession.SetNowPlayingChanged(this.SignalNowPlayingStatus);

                            this.mSession.SendSessionStart();
                        }
                        else if (state == PairingState.VerifyState.BadIdentifier)
                        {
                            this.Log("Verification error. The Apple TV Identifier doesn't match the paired value.");
                        }
                        else
                        {
                            this.Log(
                                "Verifying failed: {0}",
                                this.mPairingState.State);
                        }
                    }
                    else
                    {
                        this.Log("Verifying message received, but we're not verifying!");
                    }

                    break;

                case CompClient.CompanionFrameType.E_OPACK:
                    // Session frames that arrive before verification succeeds are ignored.
                    if (this.mSession != null)
                    {
                        this.mSession.ProcessFrame(frame);
                    }

                    break;

                case CompClient.CompanionFrameType.NoOp:
                    if (this.mSession != null)
                    {
                        this.mSession.SendNoOp();
                    }

                    break;

                default:
                    this.Log(
                        "Unhandled Companion Protocol Frame Type! '{0}'",
                        CompClient.GetCompanionFrameType(frame));
                    break;
            }
        }

        private void StartMessageExchange()
        {
            this.SignalAppleTvVerificationChanged(false);
            // Each connection gets a fresh pairing state built from the name and current manifest,
            // whose first step message is sent at once.
            this.mPairingState = new PairingState(
                this.mAppleTvName,
                this.mLicenceManifest);

            var data = this.mPairingState.NextVerificationFrame();
            this.mClient.SendData(data, data.Length);
        }

        /// <summary>
        /// Sends a remote HID command
        /// </summary>
        /// <param name="nav">The HID Trigger - See also MRP Specification.</param>
        /// <param name="act">Indicates whether we will be pressing or releasing the command. For short presses, use both in sequence</param>
        public void Navigate(HidCommand nav, HidAction act)
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                // HidAction.Press sends true and anything else sends false, so a full press needs
                // a Press call followed by a release call.
                session.SendHidButton((int)nav, act == HidAction.Press);
            }
            else
            {
                this.Log(
                    "Cannot process command: '{0}' - No active session",
                    nav);
            }
        }

        /// <summary>
        /// Performs a short press helper
        /// </summary>
        /// <param name="nav">The HID navigation.</param>
        public void Tap(HidCommand nav)
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                // One call does a full short press through the session's own press helper.
                session.SendHidPress((int)nav);
            }
            else
            {
                this.Log(
                    "Cannot process command: '{0}' - No active session",
                    nav);
            }
        }

        /// <summary>
        /// Requests the list of apps installed on the Apple TV. Get request - request, wait, then read it.
        /// </summary>
        public void RequestAppList()
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                // Only asks the device; the result arrives later through the session's app-list
                // callback and OnAppListChanged.
                session.RequestAppList();
            }
            else
            {
                this.Log("Cannot process app list refresh: No active session");
            }
        }

        /// <summary>
        /// Refresh the App list
        /// </summary>
        internal void RefreshAppList()
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                // Uses the session's refresh request, which is separate from RequestAppList.
                session.RequestAppListRefresh();
            }
            else
            {
                this.Log("Cannot process refresh app list: No active session");
            }
        }

        /// <summary>
        /// Number of Apps on the Apple TV
        /// </summary>
        public int AppListCount
        {
            get
            {
                var session = this.mSession;
                if (session != null && this.CanOperate())
                {
                    // Returns 0 rather than a stale count when there is no session or no licence.
                    return session.GetAppCount();
                }

                return 0;
            }
        }

        /// <summary>
        /// Get a COPY of the Apple TV app names
        /// </summary>
        public List<string> AppListCopy
        {
            get
            {
                var session = this.mSession;
                if (session != null && this.CanOperate())
                {
                    return session.GetAppNames();
                }

                // With no session or licence, a one-element list holding an error message is
                // returned instead of an empty list.
                var errorList = new List<string>();
                errorList.Add("Apple TV session error.");

                return errorList;
            }
        }

        /// <summary>
        /// Gets the app name by index. Be careful to only send in valid indices obtained from the AppListCount method.
        /// Subject to a thread race if you request the app list, after checking the app count and asking for this method.
        /// </summary>
        /// <param name="idx">The index.</param>
        /// <returns>The app name.</returns>
        public string GetAppNameByIndex(int idx)
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                var appNames = session.GetAppNames();
                // Only the upper bound is checked; a negative index reaches the list indexer,
                // which throws ArgumentOutOfRangeException.
                if (idx < appNames.Count)
                {
                    return appNames[idx];
                }

                throw new IndexOutOfRangeException("The index was larger than the Apple TV application list size.");
            }

            // An empty string, not an exception, when there is no session or no licence.
            return string.Empty;
        }

        /// <summary>
        /// Launch BundleId
        /// </summary>
        /// <param name="bundleId">The Apple TV App identifier.</param>
        public void LaunchAppByBundleId(string bundleId)
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                // The identifier is passed through unchecked; a launch by display name uses
                // TryLaunchApp instead.
                session.SendLaunchApp(bundleId);
            }
            else
            {
                this.Log(
                    "Cannot process command: Launch '{0}' - No active session",
                    bundleId);
            }
        }

        /// <summary>
        /// Launch an app by name
        /// </summary>
        /// <param name="appName">The apple TV app name.</param>
        public void LaunchAppByName(string appName)
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                session.TryLaunchApp(appName);
            }
            else
            {
                this.Log(
                    "Cannot process command: Launch '{0}' - No active session",
                    appName);
            }
        }

        private void SignalAppleTvText(string text)
        {
            // Stores the text for AppleTvCurrentText; no callback is raised here.
            this.mCurrentTextInput = text;
        }

        /// <summary>
        /// Gets the last input text received from the ATV.
        /// </summary>
        public string AppleTvCurrentText
        {
            get
            {
                return this.mCurrentTextInput;
            }
        }

        /// <summary>
        /// Request input text
        /// </summary>
        public void GetInputText()
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                // A null argument asks the session to start text input without sending any text,
                // which is how the current text is requested.
                session.StartTextInput(null);
            }
            else
            {
                this.Log("Cannot process command: Get Input text - No active session");
            }
        }

        /// <summary>
        /// Send text entry
        /// </summary>
        /// <param name="inputText">The text to enter.</param>
        public void TextEntry(string inputText)
        {
            var session = this.mSession;
            if (session != null && this.CanOperate())
            {
                session.StartTextInput(inputText);
            }
            else
            {
                this.Log("Cannot process command: TextInput - No active session");
            }
        }

        private void SignalAppleTvDevicesFound(bool found)
        {
            this.mAppleTvFound = found;
        }

        /// <summary>
        /// Indicates that one or more Apple TV devices have advertised
        /// </summary>
        public bool AppleTvFound
        {
            get
            {
                return this.mAppleTvFound;
            }
        }

        private void OnServiceUpdated(object sender, IxpBrowser2BrowserEventArgs args)
        {
            // Names are matched case-insensitively, and adverts for any other name are ignored
            // entirely.
            if (args.BrowserName.ToLower() == this.mAppleTvName.ToLower())
            {
                this.SignalAppleTvDevicesFound(true);
                // The endpoint is replaced and logged only when the address or port has changed.
                if (this.mAppleTvIp == null ||
                    !args.Address.Equals(this.mAppleTvIp) ||
                    args.Port != this.mAppleTvPort)
                {
                    this.Log(
                        "Service Update '{0}' @ '{1}:{2}'",
                        args.BrowserName,
                        args.Address.ToString(),
                        args.Port);
                    this.mAppleTvIp = args.Address;
                    this.mAppleTvPort = args.Port;
                }

                // Status is raised and the poll loop is scheduled on every matching advert, not
                // just on changes; ScheduleConnectionReset ignores repeats.
                this.RaiseStatusUpdate();

                this.ScheduleConnectionReset();
            }
        }

        private void SignalConfigIsOk(bool configOk)
        {
            this.mConfigOk = configOk;
        }

        /// <summary>
        /// Gets a value indicating whether [configuration is ok].
        /// </summary>
        /// <value><c>true</c> if [configuration is ok]; otherwise, <c>false</c>.</value>
        public bool ConfigIsOk
        {
            get
            {
                return this.mConfigOk;
            }
        }

        /// <summary>
        /// Indicates whether the licence is valid.
        /// </summary>
        public bool LicenceIsOk
        {
            get
            {
                // Either the key check passed or the manifest provider reports authorisation.
                return this.mLicenceOk || this.mLicenceManifestProvider != null && this.mLicenceManifestProvider.IsAuthorised();
            }
        }

        private void SignalTrialModeChanged(bool trialMode)
        {
            this.mIsTrialMode = trialMode;
        }

        /// <summary>
        /// Gets a value indicating whether [in trial mode].
        /// </summary>
        public bool InTrialMode
        {
            get
            {
                return this.mIsTrialMode;
            }
        }

        private void OnLicenceLoaded(object sender, LicenceLoadedEventArgs args)
        {
            this.Log("Licence file has been (re-)loaded");
            // A reloaded file replaces the manifest and repeats the full licence evaluation.
            this.mLicenceManifest = args.Licence;
            this.RefreshLicenceManifest();
        }

        private void OnLicenceChanged(object sender, LicenceChangedEventArgs args)
        {
            // Authorisation ends the trial; losing it drops the session. The trial timer is
            // released either way.
            if (args.IsAuthorised)
            {
                this.SignalTrialModeChanged(false);
            }
            else
            {
                this.DisconnectClientSession();
            }

            this.DisposeLicenceRefreshTimer();

            this.RaiseStatusUpdate();
        }

        private void RefreshLicenceManifest()
        {
            // A null manifest changes nothing, not even status or polling, so the client stays
            // idle until a licence loads.
            if (this.mLicenceManifest != null)
            {
                // No entry for this name means a configuration failure. If an entry exists, a key
                // that validates ends the trial, a key that fails starts a one-hour trial, and no
                // key falls back to the manifest provider.
                var credentials = this.mLicenceManifest.FindCompanionService(this.mAppleTvName);
                this.SignalConfigIsOk(credentials != null);

                if (this.ConfigIsOk)
                {
                    var licenceKey = SimpleHttpLicenseProvider.ReadLicenceKey(credentials.LicenceKey);
                    if (!string.IsNullOrEmpty(licenceKey))
                    {
                        this.mLicenceOk = SimpleHttpLicenseProvider.ReadIAmData(this.mAppleTvName, licenceKey);

                        if (this.mLicenceOk)
                        {
                            this.SignalTrialModeChanged(false);
                            this.DisposeLicenceRefreshTimer();
                        }
                        else
                        {
                            this.SignalTrialModeChanged(true);
                            this.StartTrialMode();
                        }
                    }
                    else
                    {
                        // Without a key, the provider is created only once; a later refresh
                        // returns early, skipping the status update and poll scheduling below.
                        if (this.mLicenceManifestProvider != null)
                        {
                            ErrorLog.Notice("RefreshLicenceManifest - Licensing already initialised for this device, you may need to reboot for changes to take effect.");
                            return;
                        }

                        this.mLicenceManifestProvider = new SimpleDeviceLicenceManifestProvider(
                            new DeviceLicenceData
                            {
                                DeviceId = this.mJsonPayload,
                                Namespace = "CompanionLink",
                                ProductCode = "Apples - Done Differently",
                                AllowUpdates = true,
                                RequiresIdentifier = true,
                            });
                        this.mLicenceManifestProvider.LicenceManifestChanged += this.OnLicenceChanged;

                        // Trial state is taken from the provider at creation; later changes arrive
                        // through OnLicenceChanged.
                        this.SignalTrialModeChanged(this.mLicenceManifestProvider.InTrialMode);
                    }
                }
                else
                {
                    ErrorLog.Warn(
                        "RefreshLicenceManifest - The processor cannot find an Apple TV with name '{0}'",
                        this.mAppleTvName);
                }

                // Every path with a manifest, except the early return, raises status and makes
                // sure the poll loop is running.
                this.RaiseStatusUpdate();
                this.ScheduleConnectionReset();
            }
        }

        private void DisposeLicenceManifestProvider()
        {
            if (this.mLicenceManifestProvider != null)
            {
                this.mLicenceManifestProvider.Dispose();
                this.mLicenceManifestProvider = null;
            }
        }

        private void StartTrialMode()
        {
            // Any running timer is released first, so a repeated refresh restarts the trial rather
            // than stacking timers.
            this.DisposeLicenceRefreshTimer();

            // The timer fires once after 3,600,000 ms, which is one hour.
            this.mTrialTimer = new CTimer(this.OnTrialTimerExpired, 3600000);
            this.Log("Trial mode has started.");
        }

        private void OnTrialTimerExpired(object userSpecified)
        {
            this.Log("Trial mode has ended.");
            // Clearing the trial makes CanOperate false unless a licence also holds, so commands
            // stop and receiving stops after the drop.
            this.SignalTrialModeChanged(false);
            this.DisconnectClientSession();
            this.DisposeLicenceRefreshTimer();
            this.RaiseStatusUpdate();
        }

        private void DisposeLicenceRefreshTimer()
        {
            if (this.mTrialTimer != null)
            {
                this.mTrialTimer.Stop();
                this.mTrialTimer.Dispose();
                this.mTrialTimer = null;
            }
        }

        /// <summary>
        /// Occurs when [text focus changed].
        /// </summary>
        public event Action<string, bool> TextFocusChanged;

        private void RaiseStatusUpdate()
        {
            // Snapshots every flag at once, so listeners get a consistent view rather than
            // separate updates.
            var status = new ClientStatus();
            status.SetConfigIsOk(this.ConfigIsOk);
            status.SetInTrialMode(this.InTrialMode);
            status.SetLicenceIsOk(this.LicenceIsOk);
            status.SetAppleTvFound(this.AppleTvFound);
            status.SetAppleTvConnected(this.AppleTvConnected);
            status.SetAppleTvVerified(this.AppleTvVerified);
            status.SetAppleTvActive(this.AppleTvActive);

            Raise(this.statusChanged, status);
        }

        private static void Raise<T>(Action<T> a, T t)
        {
            // Unset callbacks are skipped, so the wrapper can subscribe to only the events it
            // needs.
            if (a != null)
            {
                a(t);
            }
        }

        private static void Raise<T1, T2>(Action<T1, T2> a, T1 t1, T2 t2)
        {
            if (a != null)
            {
                a(t1, t2);
            }
        }

        /// <summary>
        /// Debug mode helper
        /// </summary>
        public bool DebugIsOn
        {
            get
            {
                return this.mDebugMode;
            }

            set
            {
                this.mDebugMode = value;
            }
        }

        private void OnDiscoveryDebugMessage(object sender, SimpleAutoDiscovery.DebugMessageEventArgs args)
        {
            this.LogDebug(args.Message);
        }

        private void LogDebug(string format, params object[] args)
        {
            if (this.DebugIsOn)
            {
                // The formatted text is passed as an argument rather than as a format string, so
                // braces inside it are not read as format items a second time.
                this.Log("[DEBUG] {0}", string.Format(format, args));
            }
        }

        /// <summary>
        /// logging delegate for library callers...
        /// </summary>
        public delegate void CLinkLogDelegate(string msg);

        /// <summary>
        /// Set to get logging callbacks
        /// </summary>
        public CLinkLogDelegate Logger { get; set; }

        private void Log(string format, params object[] args)
        {
            // Every message is prefixed with the device name. With no Logger set, messages are
            // formatted and then dropped.
            var message = string.Format("CompProt '{0}': ", this.mAppleTvName) + string.Format(format, args);
            var logger = this.Logger;
            if (logger != null)
            {
                logger(message);
            }
        }

        /// <summary>
        /// Retrieve the copy of the streaming image
        /// </summary>
        /// <returns>The current image data.</returns>
        private byte[] GetNowPlayingImage()
        {
            // Handed to the image server as its image source, so each HTTP request reads the
            // session's current artwork, or null with no session.
            return this.NowPlayingImage;
        }
    }
}
