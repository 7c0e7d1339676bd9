/*
 * Runs one encrypted remote-control session with a streaming box, and also holds a tree node list,
 * a value box, text formatters and key-size helpers. CompanionSession gets the shared secret,
 * builds its two keys from it, and sends every request as a numbered message. The number and the
 * RequestType are stored in pendingRequests, so ProcessFrame can match each reply to the request
 * that caused it. The startup runs as a chain of replies: session start, system info, the TVRC
 * session (or a 2000 ms timeout), app list, interest registration and text-input start.
 * Unsolicited messages such as power status, now-playing and text-input updates go through
 * ProcessEvent, which updates shared state and raises the registered callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;
using Zenvatix.Protocol.CompanionLink;

namespace telbetia
{
    /// <summary>
    /// A list of nodes that is itself a Node, so lists can nest inside lists to form a tree that
    /// DumpTree prints and Equals compares.
    /// </summary>
    internal sealed class NodeList : Node, IEnumerable<Node>, IEnumerable
    {
        /// <summary>
        /// Keeps insertion order, which is the order used by the indexer, Equals and the indices
        /// that DumpTree prints.
        /// </summary>
        private List<Node> items;

        public NodeList()
        {
            this.items = new List<Node>();
        }

        /// <summary>
        /// A method rather than a property; it returns the live size of the item list.
        /// </summary>
        public int Count()
        {
            return this.items.Count;
        }

        public Node this[int index]
        {
            get
            {
                return this.items[index];
            }
            set
            {
                this.items[index] = value;
            }
        }

        public void Add(Node node)
        {
            this.items.Add(node);
        }

        /// <summary>
        /// Enumerates through a NodeEnumerator built over the live item list, so the foreach loops
        /// in this class and outside it see the current items.
        /// </summary>
        public IEnumerator<Node> GetEnumerator()
        {
            return new NodeEnumerator(this.items);
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Returns only a newline, so a parent's DumpTree puts no inline value on a list's line;
        /// the children are printed through the nested DumpTree call instead.
        /// </summary>
        public override string ToString()
        {
            return "\n";
        }

        /// <summary>
        /// Prints one line per child, indented by indent spaces, with the child's position as
        /// two-digit hex and its type name. NodeList and KeyedNode children get a trailing colon
        /// and recurse with indent + 2. Other children get " =&gt; 'value'" taken from ToString.
        /// For example, the eleventh child at indent 2 that is a NodeList prints "   [0A]
        /// NodeList:" and its own children follow at indent 4. Positions above 0xFF print with
        /// three digits.
        /// </summary>
        public override string DumpTree(int indent)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int index = 0;
            foreach (Node node in this.items)
            {
                // Only these two types are treated as containers; any other Node is printed as a
                // single leaf line.
                if (node is NodeList || node is KeyedNode)
                {
                    stringBuilder.AppendFormat("{0} [{1:X02}] {2}:\n", new string(' ', indent), index++, node.GetType().Name);
                    stringBuilder.Append(node.DumpTree(indent + 2));
                }
                else
                {
                    stringBuilder.AppendFormat("{0} [{1:X02}] {2} => '{3}'\n", new string(' ', indent), index++, node.GetType().Name, node.ToString());
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Two lists are equal only when both are NodeList, have the same count and each pair of
        /// items at the same position is equal under Node.Equals. Order therefore matters, and any
        /// non-NodeList argument, null included, gives false.
        /// </summary>
        public override bool Equals(Node other)
        {
            NodeList list = other as NodeList;
            if (list != null)
            {
                if (list.Count() == this.Count())
                {
                    for (int i = 0; i < this.Count(); i++)
                    {
                        if (!this.items[i].Equals(list[i]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Keeps one encrypted session: send and receive counters, request bookkeeping, the app
    /// catalogue, text-input state, power state and now-playing info. It reports changes through
    /// optional callbacks. Frames are sent through SendFrame under sendLock. The request table, the
    /// app data and the TVRC timer are guarded by requestLock.
    /// </summary>
    internal sealed class CompanionSession : IDisposable
    {
        /// <summary>
        /// Tags each outstanding request id so that ProcessFrame knows how to handle the reply;
        /// None is what TakeRequest returns for an id that is not pending.
        /// </summary>
        private enum RequestType
        {
            None = 0,
            SessionStart = 1,
            SessionStop = 2,
            HidCommand = 3,
            LaunchApp = 4,
            AppList = 5,
            SystemInfo = 6,
            TextInputStart = 7,
            TextInputChange = 9,
            TvrcSessionStart = 10,
            Interest = 11,
            AttentionState = 13,
            AppListRefresh = 14
        }

        /// <summary>
        /// Holds the last accepted power state; ProcessSystemStatus updates it and raises
        /// powerChanged only when the value actually changes.
        /// </summary>
        private PowerStatus powerStatus;

        /// <summary>
        /// Source of request ids; RegisterRequest keeps it between 1 and int.MaxValue.
        /// </summary>
        private int lastRequestId;

        /// <summary>
        /// Key for outgoing frames, built in the constructor with the client label; SwapKeys
        /// exchanges it with decryptKey.
        /// </summary>
        private byte[] encryptKey;

        private byte[] decryptKey;

        private IFrameConnection connection;

        /// <summary>
        /// Count of frames sent, starting at 0; each Encrypt call turns the current value into its
        /// nonce and then increments it, so the peer must see frames in exactly this order.
        /// </summary>
        private ulong sendCounter;

        private ulong receiveCounter;

        /// <summary>
        /// Field data returned by TextInputField.GetSession when text input starts; SendTextChange
        /// combines it with new text, so no text can be sent while it is null.
        /// </summary>
        private byte[] textInputData;

        /// <summary>
        /// True while the box reports an active text field; StartTextInput uses it to choose
        /// between sending text now and opening a field first.
        /// </summary>
        public bool hasTextInput;

        /// <summary>
        /// Text waiting for a field to open; ProcessTextInputStarted sends it and clears it, and it
        /// is also cleared when input stops or fails to start.
        /// </summary>
        private string pendingText;

        /// <summary>
        /// SendSessionStart puts a random 31-bit value in the low half; the session-start reply
        /// puts the peer's _sid in the high 32 bits.
        /// </summary>
        private ulong sessionId;

        private bool disposed;

        /// <summary>
        /// Id of the last TVRC start request, used by the timeout to cancel it.
        /// </summary>
        private int tvrcRequestId;

        /// <summary>
        /// Single-shot 2000 ms timer that starts the app-list fetch if the TVRC reply does not
        /// arrive; it is created and disposed only under requestLock.
        /// </summary>
        private CTimer tvrcTimer;

        private bool connected;

        private Action connectionChanged;

        private Action<Dictionary<string, string>> appsChanged;

        private Action textInputChanged;

        private Action powerChanged;

        private Action nowPlayingChanged;

        private LogCallback logCallback;

        /// <summary>
        /// Maps each request id that has been sent but not answered to its type; entries are
        /// removed by TakeRequest when a reply arrives or by CancelRequest on timeout.
        /// </summary>
        private Dictionary<int, RequestType> pendingRequests;

        /// <summary>
        /// Keeps Encrypt and the socket write together, so sendCounter values reach the wire in the
        /// order they were taken.
        /// </summary>
        private CCriticalSection sendLock;

        /// <summary>
        /// Guards pendingRequests, lastRequestId, apps, appNames and tvrcTimer.
        /// </summary>
        private CCriticalSection requestLock;

        /// <summary>
        /// Set from TextInputField.GetText when the box reports a field, and overwritten with the
        /// text sent by ApplyText or by the pending-text path.
        /// </summary>
        public string textInputId;

        /// <summary>
        /// Replaced, not mutated, on each now-playing update: NowPlayingInfo.Apply merges the new
        /// data into the previous value.
        /// </summary>
        public NowPlayingInfo nowPlaying;

        /// <summary>
        /// Maps each app id to its display name; it is rebuilt completely on every app-list reply.
        /// </summary>
        private Dictionary<string, string> apps;

        /// <summary>
        /// Display names in the same order as they were added to apps; names can repeat when two
        /// ids share one name.
        /// </summary>
        private List<string> appNames;

        /// <summary>
        /// Only derives keys and initialises state; nothing is sent until SendSessionStart is
        /// called, and both counters start at 0.
        /// </summary>
        public CompanionSession(IFrameConnection connection, byte[] sharedSecret)
        {
            this.pendingRequests = new Dictionary<int, RequestType>();
            this.sendLock = new CCriticalSection();
            this.requestLock = new CCriticalSection();
            this.textInputId = string.Empty;
            this.nowPlaying = new NowPlayingInfo();
            this.apps = new Dictionary<string, string>();
            this.appNames = new List<string>();
            this.connection = connection;
            // Both keys are derived from the same first argument and shared secret by
            // Hkdf.DeriveKey, so they differ only by the label.
            byte[] salt = Encoding.UTF8.GetBytes("");
            byte[] clientInfo = Encoding.UTF8.GetBytes("ClientEncrypt-main");
            byte[] serverInfo = Encoding.UTF8.GetBytes("ServerEncrypt-main");
            this.encryptKey = Hkdf.DeriveKey(salt, clientInfo, sharedSecret);
            this.decryptKey = Hkdf.DeriveKey(salt, serverInfo, sharedSecret);
        }

        public PowerStatus GetPowerStatus()
        {
            return this.powerStatus;
        }

        /// <summary>
        /// Exchanges the two keys so that each one is used in the other direction; it does not
        /// reset either counter.
        /// </summary>
        public void SwapKeys()
        {
            byte[] key = this.encryptKey;
            this.encryptKey = this.decryptKey;
            this.decryptKey = key;
        }

        /// <summary>
        /// Builds a nonce from the send counter and a 4-byte header whose length is the payload
        /// length plus 16, then passes them to ChaChaPoly.Seal with the key. CompanionFrame.Build
        /// then wraps the result with the frame type. For example, the third frame sent uses
        /// counter 2.
        /// </summary>
        public byte[] Encrypt(CompanionFrame.FrameType frameType, byte[] payload)
        {
            // The counter is taken and advanced before any work is done, so a failure later in
            // this method still uses up that counter value.
            ulong counter = this.sendCounter++;
            byte[] nonce = this.MakeNonce(counter);
            byte[] header = this.MakeHeader(frameType, payload.Length + 16);
            return CompanionFrame.Build(frameType, ChaChaPoly.Seal(this.encryptKey, header, payload, nonce));
        }

        /// <summary>
        /// Reads the frame type and body with CompanionFrame, rebuilds the header from the body
        /// length as received, and passes both to ChaChaPoly.Open with the receive-counter nonce.
        /// No lock is taken here, so frames must be fed in arrival order by one caller at a time.
        /// </summary>
        public byte[] Decrypt(byte[] frame)
        {
            CompanionFrame.FrameType frameType = CompanionFrame.ReadType(frame);
            byte[] body = CompanionFrame.ReadPayload(frame);

            // The counter advances before ChaChaPoly.Open runs, so a frame that fails to decrypt
            // still uses up its counter value.
            ulong counter = this.receiveCounter++;
            byte[] nonce = this.MakeNonce(counter);
            byte[] header = this.MakeHeader(frameType, body.Length);
            return ChaChaPoly.Open(this.decryptKey, header, body, nonce);
        }

        /// <summary>
        /// Every outgoing frame goes through here; holding sendLock across Encrypt and the write
        /// keeps the counter order and the wire order the same when several threads send.
        /// </summary>
        private void SendFrame(CompanionFrame.FrameType frameType, byte[] payload)
        {
            try
            {
                this.sendLock.Enter();
                this.connection.Send(this.Encrypt(frameType, payload));
            }
            finally
            {
                this.sendLock.Leave();
            }
        }

        /// <summary>
        /// Writes the counter into a 12-byte array, least significant byte first, leaving the rest
        /// zero. Counter 0x0102 gives 02 01 00 00 ..., and counter 0 gives all zeros.
        /// </summary>
        private byte[] MakeNonce(ulong counter)
        {
            byte[] nonce = new byte[12];
            int index = 0;
            ulong value = counter;
            while (value > 0ul && index < 12)
            {
                nonce[index++] = (byte)value;
                value >>= 8;
            }
            return nonce;
        }

        /// <summary>
        /// Lays out the frame type in byte 0 and the length big-endian in bytes 1 to 3. Length
        /// 0x0123 goes through the loop as [3]=0x23, then [2]=0x01, then stops, giving type, 00,
        /// 01, 23. Only three length bytes fit, so bits above 0xFFFFFF are dropped.
        /// </summary>
        private byte[] MakeHeader(CompanionFrame.FrameType frameType, int length)
        {
            byte[] header = new byte[] { 0, 0, 0, 0 };
            int index = 3;
            for (; length > 0 && index > 0; length >>= 8)
            {
                header[index] = (byte)length;
                index--;
            }
            // Written after the loop, because the loop never touches index 0.
            header[0] = (byte)frameType;
            return header;
        }

        /// <summary>
        /// Allocates the next id and records its type under requestLock, so concurrent senders
        /// never get the same id.
        /// </summary>
        private int RegisterRequest(RequestType requestType)
        {
            int requestId;
            try
            {
                this.requestLock.Enter();
                // Cycles ids through 1 to int.MaxValue without overflow: at int.MaxValue, the
                // remainder is 0 and the next id is 1.
                this.lastRequestId = this.lastRequestId % int.MaxValue + 1;
                // Dictionary.Add throws if the id is still pending after a full wrap, and that
                // exception reaches the sending caller.
                this.pendingRequests.Add(this.lastRequestId, requestType);
                requestId = this.lastRequestId;
            }
            finally
            {
                this.requestLock.Leave();
            }
            return requestId;
        }

        /// <summary>
        /// Removes and returns the type for an id in one locked step, so a reply and a timeout
        /// cannot both claim the same request; ids that are unknown or already taken give None.
        /// </summary>
        private RequestType TakeRequest(int requestId)
        {
            RequestType requestType;

            try
            {
                this.requestLock.Enter();
                if (this.pendingRequests.TryGetValue(requestId, out requestType))
                {
                    this.pendingRequests.Remove(requestId);
                    return requestType;
                }
                else
                {
                    return RequestType.None;
                }
            }
            finally
            {
                this.requestLock.Leave();
            }
        }

        /// <summary>
        /// Returns true only if the request was still pending, which lets OnTvrcTimeout act only
        /// when no reply has arrived.
        /// </summary>
        private bool CancelRequest(int requestId)
        {
            bool removed;
            try
            {
                this.requestLock.Enter();
                removed = this.pendingRequests.Remove(requestId);
            }
            finally
            {
                this.requestLock.Leave();
            }
            return removed;
        }

        public bool GetConnected()
        {
            return this.connected;
        }

        public void SetConnected(bool value)
        {
            this.connected = value;
        }

        public Action GetConnectionChanged()
        {
            return this.connectionChanged;
        }

        public void SetConnectionChanged(Action handler)
        {
            this.connectionChanged = handler;
        }

        /// <summary>
        /// Updates the flag before calling the handler, so the handler reads the new value through
        /// GetConnected.
        /// </summary>
        private void ChangeConnected(bool value)
        {
            this.SetConnected(value);
            Action action = this.GetConnectionChanged();
            if (action != null)
            {
                action();
            }
        }

        public Action<Dictionary<string, string>> GetAppsChanged()
        {
            return this.appsChanged;
        }

        public void SetAppsChanged(Action<Dictionary<string, string>> handler)
        {
            this.appsChanged = handler;
        }

        /// <summary>
        /// Passes a copy made by GetApps, so the handler can keep or change it without touching the
        /// session's own dictionary.
        /// </summary>
        private void RaiseAppsChanged()
        {
            Action<Dictionary<string, string>> action = this.GetAppsChanged();
            if (action != null)
            {
                action(this.GetApps());
            }
        }

        public Action GetTextInputChanged()
        {
            return this.textInputChanged;
        }

        public void SetTextInputChanged(Action handler)
        {
            this.textInputChanged = handler;
        }

        private void RaiseTextInputChanged()
        {
            Action action = this.GetTextInputChanged();
            if (action != null)
            {
                action();
            }
        }

        public Action GetPowerChanged()
        {
            return this.powerChanged;
        }

        public void SetPowerChanged(Action handler)
        {
            this.powerChanged = handler;
        }

        private void RaisePowerChanged()
        {
            Action action = this.GetPowerChanged();
            if (action != null)
            {
                action();
            }
        }

        public Action GetNowPlayingChanged()
        {
            return this.nowPlayingChanged;
        }

        public void SetNowPlayingChanged(Action handler)
        {
            this.nowPlayingChanged = handler;
        }

        private void RaiseNowPlayingChanged()
        {
            Action action = this.GetNowPlayingChanged();
            if (action != null)
            {
                action();
            }
        }

        /// <summary>
        /// First step of the startup chain: its reply, handled in ProcessFrame, marks the session
        /// connected and asks for system info.
        /// </summary>
        public void SendSessionStart()
        {
            Random random = new Random();
            // Random.Next is never negative, so only the low 31 bits are set, and the high 32 bits
            // stay free for the peer's _sid.
            this.sessionId = (ulong)random.Next();
            int requestId = this.RegisterRequest(RequestType.SessionStart);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_sessionStart");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            Dictionary<string, object> content = new Dictionary<string, object>();
            content.Add("_srvT", "com.apple.tvremoteservices");
            content.Add("_sid", this.sessionId);
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        /// <summary>
        /// Marks the session disconnected before sending, so listeners see the change even if the
        /// send then throws; the reply only logs.
        /// </summary>
        public void SendSessionStop()
        {
            this.ChangeConnected(false);
            int requestId = this.RegisterRequest(RequestType.SessionStop);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_sessionStop");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            Dictionary<string, object> content = new Dictionary<string, object>();
            content.Add("_sid", this.sessionId);
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        public int GetAppCount()
        {
            int count;
            try
            {
                this.requestLock.Enter();
                count = this.appNames.Count;
            }
            finally
            {
                this.requestLock.Leave();
            }
            return count;
        }

        /// <summary>
        /// Returns a copy taken under requestLock, so callers can enumerate it while a new app list
        /// is being loaded.
        /// </summary>
        public List<string> GetAppNames()
        {
            List<string> names;

            try
            {
                this.requestLock.Enter();
                names = new List<string>(this.appNames);
            }
            finally
            {
                this.requestLock.Leave();
            }
            return names;
        }

        public Dictionary<string, string> GetApps()
        {
            Dictionary<string, string> apps;

            try
            {
                this.requestLock.Enter();
                apps = new Dictionary<string, string>(this.apps);
            }
            finally
            {
                this.requestLock.Leave();
            }
            return apps;
        }

        /// <summary>
        /// Records the id for the timeout and starts the 2000 ms timer after the frame is sent; the
        /// reply arms the rest of the startup through the TvrcSessionStart case.
        /// </summary>
        public void SendTvrcSessionStart()
        {
            int requestId = this.RegisterRequest(RequestType.TvrcSessionStart);
            this.tvrcRequestId = requestId;
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "TVRCSessionStart");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            Dictionary<string, object> content = new Dictionary<string, object>();
            content.Add("ProtocolVersionKey", "1.2");
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
            this.StartTvrcTimer();
        }

        /// <summary>
        /// Replaces any timer that is still running, so repeated TVRC starts leave only one pending
        /// timeout.
        /// </summary>
        private void StartTvrcTimer()
        {
            try
            {
                this.requestLock.Enter();
                if (this.tvrcTimer != null)
                {
                    this.tvrcTimer.Stop();
                    this.tvrcTimer.Dispose();
                }
                this.tvrcTimer = new CTimer(new CTimerCallbackFunction(this.OnTvrcTimeout), 2000L);
            }
            finally
            {
                this.requestLock.Leave();
            }
        }

        private void StopTvrcTimer()
        {
            try
            {
                this.requestLock.Enter();
                if (this.tvrcTimer != null)
                {
                    this.tvrcTimer.Stop();
                    this.tvrcTimer.Dispose();
                    this.tvrcTimer = null;
                }
            }
            finally
            {
                this.requestLock.Leave();
            }
        }

        /// <summary>
        /// If the reply already arrived, TakeRequest removed the id and CancelRequest returns
        /// false, so the app list is not requested twice.
        /// </summary>
        private void OnTvrcTimeout(object state)
        {
            this.StopTvrcTimer();
            if (this.CancelRequest(this.tvrcRequestId))
            {
                this.RequestAppList();
            }
        }

        /// <summary>
        /// AppList and AppListRefresh send the same message; only the stored type differs, and that
        /// decides whether the reply continues the startup chain or only reloads the catalogue.
        /// </summary>
        private void SendFetchApps(RequestType requestType)
        {
            int requestId = this.RegisterRequest(requestType);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "FetchLaunchableApplicationsEvent");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            message.Add("_c", new Dictionary<string, object>());
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        public void RequestAppList()
        {
            this.SendFetchApps(RequestType.AppList);
        }

        public void RequestAppListRefresh()
        {
            this.SendFetchApps(RequestType.AppListRefresh);
        }

        /// <summary>
        /// Rebuilds apps and appNames under the lock and copies the names to a local list, so
        /// logging and the callback run without requestLock held. A value that is not a string
        /// throws InvalidCastException; the lock is still released and ProcessFrame logs the
        /// failure. A null content throws before the lock is taken.
        /// </summary>
        private void ProcessAppList(Dictionary<string, object> content)
        {
            List<string> names = new List<string>(content.Count);
            try
            {
                this.requestLock.Enter();
                this.apps.Clear();
                this.appNames.Clear();
                foreach (KeyValuePair<string, object> entry in content)
                {
                    // The keys of content are already unique, and both collections were cleared
                    // just above, so apps.Add cannot hit a duplicate key here.
                    string value = (string)entry.Value;
                    this.apps.Add(entry.Key, value);
                    this.appNames.Add(value);
                    names.Add(value);
                }
            }
            finally
            {
                this.requestLock.Leave();
            }
            foreach (string name in names)
            {
                this.Log("App: '{0}'", new object[] { name });
            }
            this.RaiseAppsChanged();
        }

        /// <summary>
        /// A content with byte[] data under _tiD marks the field active and stores its data and id;
        /// any pending text is then sent at once. Missing data marks no field and drops the pending
        /// text. A parse failure is logged, and the pending text is still cleared. textInputChanged
        /// is raised in every case.
        /// </summary>
        private void ProcessTextInputStarted(Dictionary<string, object> content)
        {
            object data;
            if (content != null && content.TryGetValue("_tiD", out data) && data is byte[])
            {
                try
                {
                    PlistDictionary textInput = BinaryPlist.Parse((byte[])data);
                    this.textInputData = TextInputField.GetSession(textInput);
                    this.textInputId = TextInputField.GetText(textInput);
                    this.hasTextInput = true;
                    // Sends text queued by StartTextInput only once TextInputField.GetSession has
                    // produced field data, because SendTextChange needs it.
                    if (this.pendingText != null && this.textInputData != null)
                    {
                        this.textInputId = this.pendingText;
                        this.SendTextChange(this.pendingText);
                    }
                }
                catch (Exception exception)
                {
                    ErrorLog.Error("ProcessTiStart: Exception = {0}", new object[] { exception });
                }
            }
            else
            {
                this.hasTextInput = false;
                this.pendingText = null;
            }
            // Runs on every path, so queued text is tried once at most and never sent to a later
            // field.
            this.pendingText = null;
            this.RaiseTextInputChanged();
        }

        /// <summary>
        /// Unlike the start handler, it marks a field active even without _tiD data, and it keeps
        /// the previous field data when TextInputField.GetSession returns null.
        /// </summary>
        private void ProcessTextInputChanged(Dictionary<string, object> content)
        {
            byte[] session;
            object data;
            this.hasTextInput = true;
            if (content != null && content.TryGetValue("_tiD", out data) && data is byte[])
            {
                try
                {
                    PlistDictionary textInput = BinaryPlist.Parse((byte[])data);
                    this.textInputId = TextInputField.GetText(textInput);
                    session = TextInputField.GetSession(textInput);
                    if (session != null)
                    {
                        this.textInputData = session;
                    }
                }
                catch (Exception exception)
                {
                    ErrorLog.Error("ProcessTiChanged: Exception = {0}", new object[] { exception });
                }
            }
            this.RaiseTextInputChanged();
        }

        private void ProcessTextInputStopped()
        {
            this.hasTextInput = false;
            this.pendingText = null;
            this.RaiseTextInputChanged();
        }

        /// <summary>
        /// Updates nowPlaying only when NowPlayingInfoKey holds a byte array; the change event is
        /// raised only after a successful merge. A parse failure returns without raising it, and a
        /// null content throws to ProcessFrame.
        /// </summary>
        private void ProcessNowPlayingInfo(Dictionary<string, object> content)
        {
            object data;
            if (content.TryGetValue("NowPlayingInfoKey", out data) && data != null && data is byte[])
            {
                try
                {
                    PlistDictionary info = BinaryPlist.Parse((byte[])data);
                    this.nowPlaying = NowPlayingInfo.Apply(this.nowPlaying, NowPlayingUpdate.Read(info));
                }
                catch (Exception exception)
                {
                    ErrorLog.Error("ProcessNowPlayingInfo: Exception = {0}", new object[] { exception });
                    return;
                }
                this.RaiseNowPlayingChanged();
            }
        }

        /// <summary>
        /// Reads "state" as an integer through its text form, so boxed numbers and numeric strings
        /// both work. An unparsable value is logged and treated as 0, as is any number the
        /// PowerStatus enum does not define. A message without "state" changes nothing.
        /// </summary>
        private void ProcessSystemStatus(Dictionary<string, object> content)
        {
            int state;

            object value;
            if (content.TryGetValue("state", out value))
            {
                state = 0;
                try
                {
                    state = int.Parse(value.ToString());
                }
                catch (Exception exception)
                {
                    ErrorLog.Error("ProcessSystemStatus: Error parsing int = {0}", new object[] { exception });
                }
                PowerStatus status = (PowerStatus)(Enum.IsDefined(typeof(PowerStatus), state) ? state : 0);
                // Repeated reports of the same state raise no event.
                if (status != this.powerStatus)
                {
                    this.powerStatus = status;
                    this.RaisePowerChanged();
                }
            }
        }

        /// <summary>
        /// Matches the display name without regard to case, first exactly and then as a prefix. For
        /// example, "mus" has no exact match but finds "Music Player". When several names share the
        /// prefix, the first one in dictionary order wins. Returns an empty string when nothing
        /// matches; a null name throws.
        /// </summary>
        private string FindAppBundleId(string appName)
        {
            string name = appName.ToLower();
            try
            {
                this.requestLock.Enter();
                foreach (KeyValuePair<string, string> app in this.apps)
                {
                    if (app.Value.ToLower() == name)
                    {
                        return app.Key;
                    }
                }
                // Reached only when no name matched exactly, so an exact match always wins over a
                // prefix match.
                foreach (KeyValuePair<string, string> app in this.apps)
                {
                    if (!app.Value.ToLower().StartsWith(name))
                    {
                        continue;
                    }
                    return app.Key;
                }
                return string.Empty;
            }
            finally
            {
                this.requestLock.Leave();
            }
        }

        /// <summary>
        /// Returns false and sends nothing when no installed app matches; the app list must have
        /// been received before, or every lookup fails.
        /// </summary>
        public bool TryLaunchApp(string appName)
        {
            string bundleId = this.FindAppBundleId(appName);
            if (string.IsNullOrEmpty(bundleId))
            {
                return false;
            }
            this.SendLaunchApp(bundleId);
            return true;
        }

        public void SendLaunchApp(string bundleId)
        {
            int requestId = this.RegisterRequest(RequestType.LaunchApp);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_launchApp");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            Dictionary<string, object> content = new Dictionary<string, object>();
            content.Add("_bundleID", bundleId);
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        /// <summary>
        /// Sends a press followed by a release for the same button, each as its own numbered
        /// request.
        /// </summary>
        public void SendHidPress(int button)
        {
            this.SendHidButton(button, true);
            this.SendHidButton(button, false);
        }

        public void SendHidButton(int button, bool pressed)
        {
            int requestId = this.RegisterRequest(RequestType.HidCommand);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_hidC");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            Dictionary<string, object> content = new Dictionary<string, object>();
            // State 1 marks the button going down and 2 marks it coming up.
            content.Add("_hBtS", (pressed ? 1 : 2));
            content.Add("_hidC", button);
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        public void SendSystemInfoRequest()
        {
            int requestId = this.RegisterRequest(RequestType.SystemInfo);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_systemInfo");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            Dictionary<string, object> content = new Dictionary<string, object>();
            content.Add("_i", "Zenvatix");
            content.Add("_pubID", "Zenvatix");
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        private void SendFetchAttentionState()
        {
            int requestId = this.RegisterRequest(RequestType.AttentionState);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "FetchAttentionState");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            message.Add("_c", new Dictionary<string, object>());
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        private void SendTextInputStart()
        {
            int requestId = this.RegisterRequest(RequestType.TextInputStart);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_tiStart");
            message.Add("_x", requestId);
            message.Add("_t", 2);
            message.Add("_c", new Dictionary<string, object>());
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        /// <summary>
        /// If a field is already active with known data, the text is applied at once. Otherwise it
        /// is queued in pendingText and a field is opened, and ProcessTextInputStarted sends the
        /// text when the field reports back. A second call before that replaces the queued text.
        /// </summary>
        public void StartTextInput(string text)
        {
            if (this.hasTextInput && this.textInputData != null)
            {
                this.ApplyText(text);
                return;
            }
            this.pendingText = text;
            this.SendTextInputStart();
        }

        /// <summary>
        /// A null text sends nothing but still raises textInputChanged.
        /// </summary>
        private void ApplyText(string text)
        {
            if (text != null)
            {
                this.textInputId = text;
                this.SendTextChange(text);
            }
            this.RaiseTextInputChanged();
        }

        /// <summary>
        /// Builds the _tiD payload from the stored field data and the new text, so textInputData
        /// must already be set by a start or change message.
        /// </summary>
        private void SendTextChange(string text)
        {
            if (text != null)
            {
                int requestId = this.RegisterRequest(RequestType.TextInputChange);
                Dictionary<string, object> message = new Dictionary<string, object>();
                message.Add("_i", "_tiC");
                message.Add("_x", requestId);
                message.Add("_t", 1);
                Dictionary<string, object> content = new Dictionary<string, object>();
                content.Add("_tiV", 1);
                content.Add("_tiD", BinaryPlist.Write(TextInputField.Create(this.textInputData, text)));
                message.Add("_c", content);
                this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
            }
        }

        /// <summary>
        /// Registers for the SystemStatus and _iMC events; it is sent after the first app list in
        /// the startup chain.
        /// </summary>
        private void SendInterest()
        {
            int requestId = this.RegisterRequest(RequestType.Interest);
            Dictionary<string, object> message = new Dictionary<string, object>();
            message.Add("_i", "_interest");
            message.Add("_x", requestId);
            message.Add("_t", 1);
            Dictionary<string, object> content = new Dictionary<string, object>();
            content.Add("_regEvents", new string[] { "SystemStatus", "_iMC" });
            message.Add("_c", content);
            this.SendFrame(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
        }

        /// <summary>
        /// Sends an empty frame that still uses up a send counter value like any other frame.
        /// </summary>
        public void SendNoOp()
        {
            this.SendFrame(CompanionFrame.FrameType.NoOp, new byte[0]);
        }

        /// <summary>
        /// Decrypts and decodes one frame, then chooses between request replies and events by the
        /// _x field; a frame without one is an event. A reply with an int _x is matched through
        /// TakeRequest and continues the startup chain by type. Replies to requests not handled
        /// here, and ids no longer pending, fall through to ProcessEvent. Decoding or handling
        /// errors are logged with a hex dump, and callbacks that throw are logged the same way.
        /// </summary>
        public void ProcessFrame(byte[] frame)
        {
            Dictionary<string, object> message;

            // Runs outside the try block, so a decrypt failure reaches the caller instead of being
            // logged here.
            byte[] payload = this.Decrypt(frame);
            try
            {
                // A payload that does not decode to a dictionary leaves message null, and the next
                // line then throws into the catch below.
                message = Opack.Decode(payload) as Dictionary<string, object>;

                int? requestId = null;
                object value;
                // An _x that is present but not a boxed int is handled as an event instead of a
                // reply.
                if (message.TryGetValue("_x", out value) && value != null)
                {
                    requestId = message["_x"] as int?;
                    if (!requestId.HasValue)
                    {
                        this.ProcessEvent(message);
                        return;
                    }
                }
                if (requestId.HasValue)
                {
                    RequestType requestType = this.TakeRequest(requestId.Value);
                    switch (requestType)
                    {
                        case RequestType.SessionStart:
                            {
                                try
                                {
                                    ulong peerSessionId = Convert.ToUInt64((message["_c"] as Dictionary<string, object>)["_sid"]);
                                    // Puts the peer's _sid above the local 31-bit value: local
                                    // 0x1234 and peer 5 give 0x0000000500001234.
                                    this.sessionId = peerSessionId << 32 | this.sessionId;
                                }
                                catch (Exception exception)
                                {
                                    CompanionSession.LogProtocolError("Session", exception.Message, payload);
                                }
                                // Reached even when _sid could not be read, so the session is
                                // still marked connected and startup continues.
                                this.Log("Session: Started", new object[0]);
                                this.ChangeConnected(true);
                                this.SendSystemInfoRequest();
                                break;
                            }
                        case RequestType.SessionStop:
                            {
                                this.Log("Session: Stopped", new object[0]);
                                break;
                            }
                        case RequestType.SystemInfo:
                            {
                                this.Log("Session: Session Info Received", new object[0]);
                                this.SendTvrcSessionStart();
                                break;
                            }
                        case RequestType.TvrcSessionStart:
                            {
                                this.Log("Session: TVRC Session Started", new object[0]);
                                // Stops the timer first; OnTvrcTimeout would in any case do
                                // nothing once TakeRequest has removed this id.
                                this.StopTvrcTimer();
                                this.SendFetchAttentionState();
                                this.RequestAppList();
                                break;
                            }
                        case RequestType.AppList:
                            {
                                this.Log("Session: App List Received", new object[0]);
                                // Only the startup app list continues with interest registration
                                // and a text-input start; a refresh only reloads the catalogue.
                                this.ProcessAppList(message["_c"] as Dictionary<string, object>);
                                this.SendInterest();
                                this.SendTextInputStart();
                                break;
                            }
                        case RequestType.TextInputStart:
                            {
                                this.Log("Session: Text Input Received", new object[0]);
                                this.ProcessTextInputStarted(message["_c"] as Dictionary<string, object>);
                                break;
                            }
                        case RequestType.AttentionState:
                            {
                                this.Log("Session: Received PowerStatus", new object[0]);
                                this.ProcessSystemStatus(message["_c"] as Dictionary<string, object>);
                                break;
                            }
                        case RequestType.AppListRefresh:
                            {
                                this.ProcessAppList(message["_c"] as Dictionary<string, object>);
                                break;
                            }
                        // Covers ids whose replies need no handling here (HID, launch, text
                        // change, interest, stop replies already matched) and ids no longer
                        // pending, so any event data they carry still gets a chance to be handled.
                        default:
                            {
                                this.ProcessEvent(message);
                                break;
                            }
                    }
                }
                else
                {
                    // A frame without an _x is an unsolicited event.
                    this.ProcessEvent(message);
                }
            }
            catch (Exception exception)
            {
                CompanionSession.LogProtocolError("OPACK", exception.Message, payload);
            }
        }

        /// <summary>
        /// Dispatches by the _i name; a missing or non-string name, or one not listed, is ignored.
        /// Power, now-playing and text-input events update state, and the media and action notices
        /// are only logged. A missing _c is passed on as null, and the handlers that need it throw
        /// back to ProcessFrame.
        /// </summary>
        private void ProcessEvent(Dictionary<string, object> message)
        {
            object value;
            if (message.TryGetValue("_i", out value))
            {
                string name = value as string;
                if (name != null)
                {
                    switch (name)
                    {
                        case "TVSystemStatus":
                            {
                                this.Log("Session: Received TVSystemStatus", new object[0]);
                                this.ProcessSystemStatus(message["_c"] as Dictionary<string, object>);
                                return;
                            }
                        case "NowPlayingInfo":
                            {
                                this.Log("Session: Now Playing Info Received", new object[0]);
                                this.ProcessNowPlayingInfo(message["_c"] as Dictionary<string, object>);
                                return;
                            }
                        case "_tiStarted":
                            {
                                this.Log("Session: Text Input Received", new object[0]);
                                this.ProcessTextInputStarted(message["_c"] as Dictionary<string, object>);
                                return;
                            }
                        case "_tiC":
                            {
                                this.Log("Session: Text Input Changed Received", new object[0]);
                                this.ProcessTextInputChanged(message["_c"] as Dictionary<string, object>);
                                return;
                            }
                        case "_tiStopped":
                            {
                                this.Log("Session: Text Input Over Received", new object[0]);
                                this.ProcessTextInputStopped();
                                return;
                            }
                        // Both names are only logged; no state is kept for them.
                        case "_iMC":
                        case "MediaControlStatus":
                            {
                                this.Log("Session: Media Control Flags Received", new object[0]);
                                return;
                            }
                        case "SupportedActions":
                            {
                                this.Log("Session: Supported Actions Received", new object[0]);
                                return;
                            }
                        case "PushSiriRemoteInfo":
                            {
                                this.Log("Session: Siri Remote Information Received", new object[0]);
                                return;
                            }
                        default:
                            {
                                return;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a banner and then the hex form of the decrypted payload from Hex.Encode, in
        /// chunks of 64 characters; the last chunk may be shorter.
        /// </summary>
        private static void LogProtocolError(string area, string message, byte[] data)
        {
            ErrorLog.Error("=== Send this to Zenvatix: support@zenvatix.example ===", new object[0]);
            ErrorLog.Error(string.Concat("=== Apple TV ", area, " Error ==="), new object[0]);
            ErrorLog.Error(string.Concat("=== ", message, " ==="), new object[0]);
            // Math.Min in the loop below keeps the last Substring within the string, so a
            // 130-character dump gives lines of 64, 64 and 2 characters.
            string hex = Hex.Encode(data);
            for (int i = 0; i < hex.Length; i = i + 64)
            {
                ErrorLog.Error(hex.Substring(i, Math.Min(64, hex.Length - i)), new object[0]);
            }
            ErrorLog.Error("=== END ===", new object[0]);
        }

        /// <summary>
        /// Does its work only on the first call. With disposing set, it stops the timer and, when
        /// connection.IsConnected returns true, sends a session stop before
        /// dropping the connection. It then clears the request table and disposes both locks, so
        /// any later send, request or timer call throws NullReferenceException.
        /// </summary>
        private void DisposeCore(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.StopTvrcTimer();
                    // The session stop must be sent here, before sendLock is disposed further
                    // down, because SendFrame needs that lock.
                    if (this.connection != null && this.connection.IsConnected())
                    {
                        this.SendSessionStop();
                        this.connection = null;
                    }
                }
                // Runs again outside the disposing branch; StopTvrcTimer does nothing when the
                // timer is already gone.
                this.StopTvrcTimer();
                try
                {
                    this.requestLock.Enter();
                    if (this.pendingRequests != null)
                    {
                        this.pendingRequests.Clear();
                        this.pendingRequests = null;
                    }
                }
                finally
                {
                    this.requestLock.Leave();
                }
                if (this.sendLock != null)
                {
                    this.sendLock.Dispose();
                    this.sendLock = null;
                }
                if (this.requestLock != null)
                {
                    this.requestLock.Dispose();
                    this.requestLock = null;
                }
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.DisposeCore(true);
        }

        public CompanionSession.LogCallback GetLogCallback()
        {
            return this.logCallback;
        }

        public void SetLogCallback(CompanionSession.LogCallback callback)
        {
            this.logCallback = callback;
        }

        /// <summary>
        /// Passes the format and arguments unformatted to the handler, and does nothing when none
        /// is set.
        /// </summary>
        private void Log(string format, object[] args)
        {
            CompanionSession.LogCallback callback = this.GetLogCallback();
            if (callback != null)
            {
                callback(format, args);
            }
        }

        public delegate void LogCallback(string format, params object[] args);
    }

    /// <summary>
    /// Wraps a single value as a Node leaf; DumpTree in NodeList prints it through ToString. A null
    /// value makes ToString and Equals throw.
    /// </summary>
    internal sealed class ValueBox<T> : Node
    {
        private T value;

        public ValueBox(T value)
        {
            this.SetValue(value);
        }

        public T GetValue()
        {
            return this.value;
        }

        public void SetValue(T value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return this.GetValue().ToString();
        }

        /// <summary>
        /// Equal only to another ValueBox of the same T whose value compares equal by
        /// object.Equals; other box types and other Node kinds give false.
        /// </summary>
        public override bool Equals(Node other)
        {
            ValueBox<T> box = other as ValueBox<T>;
            if (box == null || !box.GetValue().Equals(this.GetValue()))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Turns nullable values into text, using the word "null" for missing values. Strings are
    /// wrapped in double quotes without escaping, and numbers use the current culture's ToString.
    /// </summary>
    internal static class ValueFormatter
    {
        public static string FormatString(string value)
        {
            if (value == null)
            {
                return "null";
            }
            return string.Concat("\"", value, "\"");
        }

        public static string FormatBool(bool? value)
        {
            if (!value.HasValue)
            {
                return "null";
            }
            if (!value.Value)
            {
                return "false";
            }
            return "true";
        }

        public static string FormatInt(int? value)
        {
            if (!value.HasValue)
            {
                return "null";
            }
            return value.Value.ToString();
        }

        public static string FormatDouble(double? value)
        {
            if (!value.HasValue)
            {
                return "null";
            }
            return value.Value.ToString();
        }

        /// <summary>
        /// Shows only the length, not the content: a 16-byte array gives "&lt;16 bytes&gt;".
        /// </summary>
        public static string FormatBytes(byte[] value)
        {
            if (value == null)
            {
                return "null";
            }
            return string.Concat("<", value.Length, " bytes>");
        }

        /// <summary>
        /// Indents every line after the first by two spaces; the first line is not changed, so the
        /// caller supplies its indent.
        /// </summary>
        public static string IndentText(string text)
        {
            return text.Replace("\n", "\n  ");
        }
    }

    /// <summary>
    /// Buffer sizes for the Ed25519Operations key and signature routines; Sign checks its key
    /// against PrivateKeySize.
    /// </summary>
    internal static class KeyHelper
    {
        public readonly static int PublicKeySize = 32;

        public readonly static int SignatureSize = 64;

        public readonly static int PrivateKeySize = 64;

        public readonly static int SeedSize = 32;

        public readonly static int SecretSize = 32;

        /// <summary>
        /// Rejects any private key that is not 64 bytes with ArgumentException before
        /// Ed25519Operations.Sign is called; it writes the 64-byte result into the new buffer,
        /// reading the whole message from offset 0.
        /// </summary>
        public static byte[] Sign(byte[] message, byte[] privateKey)
        {
            byte[] signature = new byte[KeyHelper.SignatureSize];
            if (privateKey.Length != KeyHelper.PrivateKeySize)
            {
                throw new ArgumentException("Private key is not of correct length");
            }
            Ed25519Operations.Sign(signature, 0, message, 0, message.Length, privateKey, 0);
            return signature;
        }

        /// <summary>
        /// Ed25519Operations.CreateKeyPair fills both a 32-byte public buffer and a 64-byte private
        /// buffer from the seed, and only the public one is returned. The seed length is not
        /// checked here.
        /// </summary>
        public static byte[] DerivePublicKey(byte[] seed)
        {
            byte[] publicKey = new byte[KeyHelper.PublicKeySize];
            byte[] privateKey = new byte[KeyHelper.PrivateKeySize];
            Ed25519Operations.CreateKeyPair(publicKey, 0, privateKey, 0, seed, 0);
            return publicKey;
        }
    }
}
