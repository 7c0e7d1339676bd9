// A plain Apple TV stand-in (a device is not rebuilt here): on 127.0.0.1 it answers the DNS-SD query
// for its name, runs the device side of pair-verify with its own keys and the paired client's public
// key, and answers the Companion session from its own small state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using telbetia;
using Zenvatix.Protocol.CompanionLink;

namespace AppleTv
{
    public class AppleTvStandIn : IDisposable
    {
        private const string ServiceName = "_companion-link._tcp.local";

        /// <summary>A blank 1x1 PNG, the artwork of whatever plays.</summary>
        public static readonly byte[] PlaceholderArtwork = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

        private readonly string identifier;
        private readonly byte[] privateKey = new byte[KeyHelper.PrivateKeySize];
        private readonly byte[] clientLtpk;
        private readonly TcpListener listener;
        private readonly UdpClient dns;
        private readonly byte[] fieldSession = Guid.NewGuid().ToByteArray();
        private int eventId = 1000000;

        /// <param name="apps">Bundle identifier to display name.</param>
        /// <param name="seed">The 32-byte seed of the device's Ed25519 key.</param>
        /// <param name="clientLtpk">The paired client's Ed25519 public key.</param>
        public AppleTvStandIn(string name, int companionPort, int dnsPort, IDictionary<string, string> apps, string identifier, byte[] seed, byte[] clientLtpk)
        {
            this.Name = name;
            this.Apps = new Dictionary<string, string>(apps);
            this.identifier = identifier;
            this.clientLtpk = clientLtpk;
            Ed25519Operations.CreateKeyPair(new byte[KeyHelper.PublicKeySize], 0, this.privateKey, 0, seed, 0);
            this.Power = PowerStatus.Awake;
            this.FieldText = string.Empty;
            this.listener = new TcpListener(IPAddress.Loopback, companionPort);
            this.listener.Start();
            this.dns = new UdpClient(new IPEndPoint(IPAddress.Loopback, dnsPort));
            new Thread(this.Accept) { IsBackground = true }.Start();
            new Thread(this.AnswerQueries) { IsBackground = true }.Start();
        }

        public string Name { get; private set; }

        public Dictionary<string, string> Apps { get; private set; }

        public int CompanionPort
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        public int DnsPort
        {
            get { return ((IPEndPoint)this.dns.Client.LocalEndPoint).Port; }
        }

        public PowerStatus Power { get; private set; }

        public string FieldText { get; private set; }

        /// <summary>The bundle identifier of the app that plays, or null.</summary>
        public string Playing { get; private set; }

        public bool Paused { get; private set; }

        /// <summary>Every line the stand-in logged, such as "HID Up pressed".</summary>
        public List<string> Log { get; } = new List<string>();

        /// <summary>The number of sessions whose pair-verify succeeded.</summary>
        public int Sessions { get; private set; }

        public event Action<string> Logged;

        internal void Write(string format, params object[] args)
        {
            string line = string.Format(format, args);
            lock (this.Log)
            {
                this.Log.Add(line);
            }

            var handler = this.Logged;
            if (handler != null)
            {
                handler(line);
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
            this.dns.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var connection = new Connection(this, this.listener.AcceptTcpClient());
                    new Thread(connection.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Answers a PTR query for the Companion service with its instance (PTR), where the instance
        /// runs (SRV) and the host's address (A).
        /// </summary>
        private void AnswerQueries()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] query = this.dns.Receive(ref from);
                    var question = new List<string>();
                    for (int offset = 12; offset < query.Length && query[offset] != 0; offset += query[offset] + 1)
                    {
                        question.Add(Encoding.UTF8.GetString(query, offset + 1, query[offset]));
                    }

                    if (!string.Equals(string.Join(".", question), ServiceName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string instance = this.Name + "." + ServiceName;
                    string host = "standin-" + this.CompanionPort + ".local";
                    var answer = new List<byte> { query[0], query[1], 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 2 };
                    Record(answer, ServiceName, 12, DnsName(instance));
                    Record(answer, instance, 33, new byte[] { 0, 0, 0, 0, (byte)(this.CompanionPort >> 8), (byte)this.CompanionPort }.Concat(DnsName(host)).ToArray());
                    Record(answer, host, 1, IPAddress.Loopback.GetAddressBytes());
                    this.dns.Send(answer.ToArray(), answer.Count, from);
                    this.Write("DNS-SD: answered {0}", from);
                }
            }
            catch (Exception)
            {
            }
        }

        private static byte[] DnsName(string name)
        {
            var bytes = new List<byte>();
            int split = name.EndsWith(ServiceName, StringComparison.Ordinal) && name != ServiceName ? name.Length - ServiceName.Length - 1 : -1;
            var labels = split < 0 ? name.Split('.') : new[] { name.Substring(0, split) }.Concat(ServiceName.Split('.'));
            foreach (string label in labels)
            {
                bytes.Add((byte)Encoding.UTF8.GetByteCount(label));
                bytes.AddRange(Encoding.UTF8.GetBytes(label));
            }

            bytes.Add(0);
            return bytes.ToArray();
        }

        private static void Record(List<byte> message, string owner, byte type, byte[] data)
        {
            message.AddRange(DnsName(owner));
            message.AddRange(new byte[] { 0, type, 0, 1, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length });
            message.AddRange(data);
        }

        /// <summary>
        /// One client's connection: pair-verify, then the encrypted session.
        /// </summary>
        private sealed class Connection : IFrameConnection
        {
            private readonly AppleTvStandIn device;
            private readonly TcpClient client;
            private readonly CompClient frames = new CompClient();
            private byte[] clientPublic;
            private byte[] ownPublic;
            private byte[] verifyKey;
            private byte[] sharedSecret;
            private CompanionSession session;

            public Connection(AppleTvStandIn device, TcpClient client)
            {
                this.device = device;
                this.client = client;
                this.frames.NewCompProtocolMessage += this.OnFrame;
            }

            public void Run()
            {
                byte[] buffer = new byte[4096];
                try
                {
                    int count;
                    while ((count = this.client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        this.frames.AddIncomingData(buffer, count);
                    }
                }
                catch (Exception ex)
                {
                    this.device.Write("Connection: {0}", ex.Message);
                }

                this.client.Close();
                this.device.Write("Connection closed");
            }

            public void Send(byte[] data)
            {
                lock (this.frames)
                {
                    this.client.GetStream().Write(data, 0, data.Length);
                }
            }

            public bool IsConnected()
            {
                return this.client.Connected;
            }

            private void OnFrame(byte[] frame)
            {
                switch (CompClient.GetCompanionFrameType(frame))
                {
                    case CompClient.CompanionFrameType.PV_Start:
                        this.VerifyStart(Tlv8.Decode(PairingState.Unwrap(CompClient.StripCompPrefix(frame))));
                        break;
                    case CompClient.CompanionFrameType.PV_Next:
                        this.VerifyFinish(Tlv8.Decode(PairingState.Unwrap(CompClient.StripCompPrefix(frame))));
                        break;
                    case CompClient.CompanionFrameType.E_OPACK:
                        this.Handle((Dictionary<string, object>)Opack.Decode(this.session.Decrypt(frame)));
                        break;
                    case CompClient.CompanionFrameType.NoOp:
                        this.session.Decrypt(frame);
                        this.device.Write("NoOp received");
                        break;
                }
            }

            /// <summary>M1 in, M2 out: an ephemeral key, and the device's identifier and signature sealed.</summary>
            private void VerifyStart(Dictionary<byte, byte[]> m1)
            {
                this.clientPublic = m1[Tlv8.PublicKey];
                byte[] ownPrivate = PairingState.NewKeyPair(out this.ownPublic);
                this.sharedSecret = PairingState.CalculateSharedSecret(ownPrivate, this.clientPublic);
                this.verifyKey = PairingState.SessionKey(this.sharedSecret);
                byte[] id = Encoding.UTF8.GetBytes(this.device.identifier);
                byte[] signature = KeyHelper.Sign(PairingState.Concat(this.ownPublic, id, this.clientPublic), this.device.privateKey);
                byte[] sealedText = ChaChaPoly.Seal(this.verifyKey, new byte[0], Tlv8.Encode(Tlv8.Identifier, id, Tlv8.Signature, signature), PairingState.Nonce("PV-Msg02"));
                this.Send(PairingState.Wrap(CompanionFrame.FrameType.PV_Next, Tlv8.Encode(Tlv8.State, new byte[] { 2 }, Tlv8.PublicKey, this.ownPublic, Tlv8.EncryptedData, sealedText)));
            }

            /// <summary>M3 in, M4 out: the client's signature must be the paired client's.</summary>
            private void VerifyFinish(Dictionary<byte, byte[]> m3)
            {
                bool verified;
                try
                {
                    var sealedPart = Tlv8.Decode(ChaChaPoly.Open(this.verifyKey, new byte[0], m3[Tlv8.EncryptedData], PairingState.Nonce("PV-Msg03")));
                    // A real device looks up the identifier sent in M3 among its paired clients
                    // and checks the signature with that client's key. This stub ignores the
                    // identifier and accepts only a signature made with the single clientLtpk it
                    // was given.
                    verified = Ed25519Operations.Verify(sealedPart[Tlv8.Signature], PairingState.Concat(this.clientPublic, sealedPart[Tlv8.Identifier], this.ownPublic), this.device.clientLtpk);
                }
                catch (Exception)
                {
                    verified = false;
                }

                this.device.Write("Pair-verify: {0}", verified ? "client verified" : "client refused");
                this.Send(PairingState.Wrap(CompanionFrame.FrameType.PV_Next, verified ? Tlv8.Encode(Tlv8.State, new byte[] { 4 }) : Tlv8.Encode(Tlv8.State, new byte[] { 4 }, Tlv8.Error, new byte[] { 2 })));
                if (verified)
                {
                    this.session = new CompanionSession(this, this.sharedSecret);
                    this.session.SwapKeys();
                    this.device.Sessions++;
                }
            }

            private void Send(Dictionary<string, object> message)
            {
                lock (this.frames)
                {
                    this.Send(this.session.Encrypt(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message)));
                }
            }

            private void Reply(object requestId, Dictionary<string, object> content)
            {
                this.Send(new Dictionary<string, object> { { "_c", content }, { "_t", 3 }, { "_x", requestId } });
            }

            /// <summary>An event with an _x of its own when numbered, without one when not.</summary>
            private void Event(string name, Dictionary<string, object> content, bool numbered)
            {
                var message = new Dictionary<string, object> { { "_i", name }, { "_c", content }, { "_t", 1 } };
                if (numbered)
                {
                    message.Add("_x", Interlocked.Increment(ref this.device.eventId));
                }

                this.Send(message);
            }

            private void Handle(Dictionary<string, object> message)
            {
                object requestId;
                message.TryGetValue("_x", out requestId);
                object content;
                message.TryGetValue("_c", out content);
                var c = content as Dictionary<string, object> ?? new Dictionary<string, object>();
                string name = message["_i"] as string;
                this.device.Write("Request: {0}", name);
                switch (name)
                {
                    case "_sessionStart":
                        this.Reply(requestId, new Dictionary<string, object> { { "_sid", new Random().Next() } });

                        // A keep-alive, sent in the clear; the client answers it with a sealed NoOp.
                        this.Send(CompanionFrame.Build(CompanionFrame.FrameType.NoOp, new byte[0]));
                        break;
                    case "_systemInfo":
                        this.Reply(requestId, new Dictionary<string, object> { { "name", this.device.Name }, { "model", "AppleTV" } });
                        break;
                    case "FetchAttentionState":
                        this.Reply(requestId, new Dictionary<string, object> { { "state", (int)this.device.Power } });
                        break;
                    case "FetchLaunchableApplicationsEvent":
                        this.Reply(requestId, this.device.Apps.ToDictionary(app => app.Key, app => (object)app.Value));
                        break;
                    case "_tiStart":
                        this.Reply(requestId, new Dictionary<string, object> { { "_tiD", BinaryPlist.Write(TextInputField.Create(this.device.fieldSession, this.device.FieldText)) } });
                        break;
                    case "_tiC":
                        PlistDictionary field = BinaryPlist.Parse((byte[])c["_tiD"]);
                        if (TextInputField.GetSession(field).SequenceEqual(this.device.fieldSession))
                        {
                            this.device.FieldText = TextInputField.GetText(field);
                            this.device.Write("Text field: '{0}'", this.device.FieldText);
                        }

                        break;
                    case "_hidC":
                        this.Reply(requestId, new Dictionary<string, object>());
                        this.Press((HidCommand)(int)c["_hidC"], (int)c["_hBtS"] == 1);
                        break;
                    case "_launchApp":
                        this.Reply(requestId, new Dictionary<string, object>());
                        this.Launch((string)c["_bundleID"]);
                        break;
                    case "_interest":
                        break;
                    default:
                        this.Reply(requestId, new Dictionary<string, object>());
                        break;
                }
            }

            /// <summary>
            /// Logs each press and release; a press of Sleep, Wake or Screensaver changes the power
            /// state (told in an event without _x), and one of PlayPause flips playing and paused.
            /// </summary>
            private void Press(HidCommand button, bool pressed)
            {
                this.device.Write("HID {0} {1}", button, pressed ? "pressed" : "released");
                if (!pressed)
                {
                    return;
                }

                var power = button == HidCommand.Sleep ? PowerStatus.Asleep : button == HidCommand.Wake ? PowerStatus.Awake : button == HidCommand.Screensaver ? PowerStatus.Screensaver : (PowerStatus?)null;
                if (power.HasValue)
                {
                    this.device.Power = power.Value;
                    this.Event("TVSystemStatus", new Dictionary<string, object> { { "state", (int)power.Value } }, false);
                }
                else if (button == HidCommand.PlayPause && this.device.Playing != null)
                {
                    this.device.Paused = !this.device.Paused;
                    var update = new NowPlayingInfo { Status = this.device.Paused ? PlaybackStatus.Paused : PlaybackStatus.Playing };
                    this.NowPlaying(update);
                }
            }

            private void Launch(string bundleId)
            {
                string title;
                if (!this.device.Apps.TryGetValue(bundleId, out title))
                {
                    this.device.Write("Launch: no app '{0}'", bundleId);
                    return;
                }

                this.device.Playing = bundleId;
                this.device.Paused = false;
                this.device.Write("Launch: '{0}' plays", title);
                var info = new NowPlayingInfo { Status = PlaybackStatus.Playing, ImageData = PlaceholderArtwork };
                info.Metadata.Title = title;
                info.Metadata.BundleId = bundleId;
                // Every launched app gets the same fixed duration of 3600 seconds, an elapsed time
                // of 12 seconds and the blank placeholder artwork. A real device reports those
                // values from whatever is actually playing.
                info.Metadata.Duration = 3600;
                info.Metadata.TimeOffset = 12;
                this.NowPlaying(info);
            }

            private void NowPlaying(NowPlayingInfo info)
            {
                this.Event("NowPlayingInfo", new Dictionary<string, object> { { "NowPlayingInfoKey", BinaryPlist.Write(NowPlayingUpdate.Create(info)) } }, true);
            }
        }
    }
}
