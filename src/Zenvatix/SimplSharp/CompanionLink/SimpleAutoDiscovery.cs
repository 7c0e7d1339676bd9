/*
 * Runs one shared browser for the whole process. ConfigUpdated opens a UDP socket, a background
 * listener and a timer; RequestUpdateConfig builds and sends the PTR query. Read matches each PTR
 * instance to its SRV record, and that record's host to an A record, before reporting it. All
 * state is static and set up once under a lock. Events have a null sender, and ServicesUpdated is
 * raised on the listener thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zenvatix.SimplSharp.CompanionLink
{
    /// <summary>
    /// An advertised Companion service: its instance name, the address of its host and its port.
    /// </summary>
    public class IxpBrowser2BrowserEventArgs : EventArgs
    {
        public string BrowserName { get; set; }

        public IPAddress Address { get; set; }

        public ushort Port { get; set; }
    }

    /// <summary>
    /// Finds _companion-link._tcp.local services with a DNS-SD query (a DNS PTR question, answered with
    /// PTR, SRV and A records) and raises ServicesUpdated for each instance answered. The query goes to
    /// the mDNS group, or to the host:port that the ZENVATIX_MDNS_ENDPOINT environment variable names.
    /// </summary>
    public static class SimpleAutoDiscovery
    {
        public class DebugMessageEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        private const string ServiceName = "_companion-link._tcp.local";
        private const ushort TypeA = 1;
        private const byte TypePtr = 12;
        private const ushort TypeSrv = 33;

        private static readonly object Sync = new object();
        private static UdpClient socket;
        private static IPEndPoint target;
        private static Timer queryTimer;

        public static event EventHandler<IxpBrowser2BrowserEventArgs> ServicesUpdated;

        public static event EventHandler<DebugMessageEventArgs> DebugMessageReceived;

        /// <summary>
        /// Starts the browser once: it listens for answers and asks again every half minute.
        /// </summary>
        public static void ConfigUpdated()
        {
            // A non-null socket marks the browser as started, so the repeated calls, including the
            // one in each query, set up the socket, thread and timer only once.
            lock (Sync)
            {
                if (socket != null)
                {
                    return;
                }

                string setting = Environment.GetEnvironmentVariable("ZENVATIX_MDNS_ENDPOINT");
                // The setting is split at ':' into address and port; without it the query goes to
                // the standard mDNS group and port.
                string[] parts = string.IsNullOrEmpty(setting) ? new[] { "224.0.0.251", "5353" } : setting.Split(':');
                target = new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
                socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                new Thread(Listen) { IsBackground = true }.Start();
                // A due time of 0 sends the first query at once, then one every 30000 ms. The
                // callback's ConfigUpdated waits for this lock, then returns early.
                queryTimer = new Timer(state => RequestUpdateConfig(), null, 0, 30000);
            }
        }

        /// <summary>
        /// Sends the query now.
        /// </summary>
        public static void RequestUpdateConfig()
        {
            ConfigUpdated();
            // The 12-byte DNS header: ID and flags 0, a question count of 1 in bytes 4-5, and no
            // other records.
            var query = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            // Each label is written as its byte length and then its bytes, e.g. 5 and then
            // "local".
            foreach (string label in ServiceName.Split('.'))
            {
                query.Add((byte)Encoding.UTF8.GetByteCount(label));
                query.AddRange(Encoding.UTF8.GetBytes(label));
            }

            // A zero byte ends the name, then QTYPE 12 (PTR) and QCLASS 1 (IN), each as 2 bytes.
            query.AddRange(new byte[] { 0, 0, TypePtr, 0, 1 });
            try
            {
                socket.Send(query.ToArray(), query.Count, target);
                Debug("Sent a query for '{0}' to {1}", ServiceName, target);
            }
            catch (SocketException ex)
            {
                Debug("The query to {0} failed: {1}", target, ex.Message);
            }
        }

        private static void Listen()
        {
            while (true)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Read(socket.Receive(ref from));
                }
                catch (Exception ex)
                {
                    Debug("Discovery answer not read: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads a DNS answer and raises ServicesUpdated for each instance whose SRV and A records it
        /// holds.
        /// </summary>
        private static void Read(byte[] message)
        {
            // Questions are skipped past the 12-byte header by reading each name plus its 4 bytes
            // of type and class.
            int offset = 12;
            for (int i = 0; i < ReadUshort(message, 4); i++)
            {
                ReadName(message, ref offset);
                offset += 4;
            }

            var instances = new List<List<string>>();
            var services = new Dictionary<string, KeyValuePair<string, ushort>>(StringComparer.OrdinalIgnoreCase);
            var addresses = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
            // Answer, authority and additional records are read alike, so SRV and A records count
            // wherever they appear.
            int records = ReadUshort(message, 6) + ReadUshort(message, 8) + ReadUshort(message, 10);
            for (int i = 0; i < records; i++)
            {
                string owner = string.Join(".", ReadName(message, ref offset).ToArray());
                ushort type = ReadUshort(message, offset);
                // After the owner name come type, class, TTL and data length (2+2+4+2 bytes), so
                // the data starts 10 bytes on and the next record follows it.
                int data = offset + 10;
                offset = data + ReadUshort(message, offset + 8);
                if (type == TypePtr && string.Equals(owner, ServiceName, StringComparison.OrdinalIgnoreCase))
                {
                    // The labels of an instance such as "Living Room._companion-link._tcp.local",
                    // whose first label is the name reported.
                    instances.Add(ReadName(message, ref data));
                }
                else if (type == TypeSrv)
                {
                    // SRV data is priority, weight and port, 2 bytes each, then the target host
                    // name.
                    ushort port = ReadUshort(message, data + 4);
                    data += 6;
                    services[owner] = new KeyValuePair<string, ushort>(string.Join(".", ReadName(message, ref data).ToArray()), port);
                }
                else if (type == TypeA)
                {
                    addresses[owner] = new IPAddress(new[] { message[data], message[data + 1], message[data + 2], message[data + 3] });
                }
            }

            // An instance is reported only if its SRV record and its host's A record arrived in
            // this same message.
            foreach (var instance in instances)
            {
                KeyValuePair<string, ushort> service;
                IPAddress address;
                if (services.TryGetValue(string.Join(".", instance.ToArray()), out service) && addresses.TryGetValue(service.Key, out address))
                {
                    Debug("Found '{0}' at {1}:{2}", instance[0], address, service.Value);
                    var handler = ServicesUpdated;
                    if (handler != null)
                    {
                        handler(null, new IxpBrowser2BrowserEventArgs { BrowserName = instance[0], Address = address, Port = service.Value });
                    }
                }
            }
        }

        private static ushort ReadUshort(byte[] message, int offset)
        {
            return (ushort)(message[offset] << 8 | message[offset + 1]);
        }

        /// <summary>
        /// The labels of a name, following compression pointers.
        /// </summary>
        private static List<string> ReadName(byte[] message, ref int offset)
        {
            var labels = new List<string>();
            int position = offset;
            int end = -1;
            // A zero length byte ends the name; the 64-jump limit stops a pointer loop.
            for (int jumps = 0; message[position] != 0 && jumps < 64;)
            {
                // Both top bits set mark a 2-byte pointer; its other 14 bits give the offset where
                // the name goes on.
                if ((message[position] & 0xC0) == 0xC0)
                {
                    // Only the first pointer decides where the caller resumes: just past its 2
                    // bytes.
                    end = jumps++ == 0 ? position + 2 : end;
                    position = (message[position] & 0x3F) << 8 | message[position + 1];
                    continue;
                }

                labels.Add(Encoding.UTF8.GetString(message, position + 1, message[position]));
                position += message[position] + 1;
            }

            offset = end >= 0 ? end : position + 1;
            return labels;
        }

        private static void Debug(string format, params object[] args)
        {
            var handler = DebugMessageReceived;
            if (handler != null)
            {
                handler(null, new DebugMessageEventArgs { Message = string.Format(format, args) });
            }
        }
    }
}
