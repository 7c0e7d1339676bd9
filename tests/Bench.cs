/*
 * Builds the fixture that every test in the assembly shares. The static constructor makes random
 * seeds for the client and device keys and writes a licence manifest into a new temp folder: one
 * entry with a key and one without. It then starts a single AppleTvStandIn and sets environment
 * variables that point the processor file root, discovery and the image host at that folder and at
 * loopback. The constructor runs once per run and test parallelization is off, so every test talks
 * to the same device. Tests therefore read its Log through Count by comparing counts taken before
 * and after. Module wraps a CLinkSPlus and records each Update output as text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AppleTv;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Xunit;
using Zenvatix.Licensing;
using Zenvatix.SimplSharp.CompanionLink;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvatix.Tests
{
    /// <summary>
    /// One Apple TV stand-in for the whole run, the processor's files under a folder of its own, and
    /// the settings that point discovery and the artwork URL at 127.0.0.1.
    /// </summary>
    internal static class Bench
    {
        /// <summary>
        /// The keyed manifest entry and the name ConnectedModule and ConnectedClient identify with;
        /// discovery also accepts it in lower case.
        /// </summary>
        public static readonly string Name = "Living Room";
        /// <summary>
        /// The second manifest entry, written with a null LicenceKey.
        /// </summary>
        public static readonly string UnkeyedName = "Bedroom";
        /// <summary>
        /// Processor-style path to the file written below under the folder set as CRESTRON_FS_ROOT.
        /// </summary>
        public static readonly string LicencePath = @"\user\Zenvatix\licence.json";

        /// <summary>
        /// Bundle id to display name; its three entries are why the fixtures wait for an app count
        /// of 3.
        /// </summary>
        public static readonly Dictionary<string, string> Apps = new Dictionary<string, string>
        {
            { "com.apple.TVMusic", "Music" },
            { "com.netflix.Netflix", "Netflix" },
            { "com.apple.TVMovies", "Movies" },
        };

        public static readonly RemoteCredentials Credentials;
        public static readonly AppleTvStandIn Device;

        static Bench()
        {
            // Each seed is 32 bytes: 16 from one Guid followed by 16 from a second Guid added by
            // Concat16.
            byte[] clientSeed = Guid.NewGuid().ToByteArray().Concat16();
            byte[] deviceSeed = Guid.NewGuid().ToByteArray().Concat16();
            Credentials = new RemoteCredentials
            {
                Name = Name,
                LicenceKey = "NOT-A-VALID-KEY",
                ClientIdentifier = "client-" + Guid.NewGuid(),
                ClientSeed = clientSeed,
                DeviceIdentifier = "device-" + Guid.NewGuid(),
                DeviceLtpk = telbetia.KeyHelper.DerivePublicKey(deviceSeed),
            };
            // Deep copy by a JSON round trip, so renaming the copy and clearing its key leaves
            // Credentials unchanged.
            var unkeyed = JsonConvert.DeserializeObject<RemoteCredentials>(JsonConvert.SerializeObject(Credentials));
            unkeyed.Name = UnkeyedName;
            unkeyed.LicenceKey = null;

            // A fresh folder per run, so a manifest from an earlier run is never read.
            string root = Path.Combine(Path.GetTempPath(), "zenvatix-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(root, "user", "Zenvatix"));
            File.WriteAllText(Path.Combine(root, "user", "Zenvatix", "licence.json"), JsonConvert.SerializeObject(new LicenceManifest { CompanionServices = new List<RemoteCredentials> { Credentials, unkeyed } }));

            // The device gets the device seed and the public key derived from clientSeed, matching
            // Credentials.DeviceLtpk and ClientSeed, so pair-verify with Credentials can succeed.
            Device = new AppleTvStandIn(Name, 0, 0, Apps, Credentials.DeviceIdentifier, deviceSeed, telbetia.KeyHelper.DerivePublicKey(clientSeed));
            Environment.SetEnvironmentVariable("CRESTRON_FS_ROOT", root);
            // Set after the device is built, because its DnsPort is only known then.
            Environment.SetEnvironmentVariable("ZENVATIX_MDNS_ENDPOINT", "127.0.0.1:" + Device.DnsPort);
            Environment.SetEnvironmentVariable("ZENVATIX_IMAGE_HOST", "127.0.0.1");
        }

        /// <summary>
        /// Takes the first 16 bytes of the given array (a Guid's 16 bytes here) and fills bytes 16
        /// to 31 from a new Guid; an array shorter than 16 bytes would make the first copy throw.
        /// </summary>
        private static byte[] Concat16(this byte[] first)
        {
            byte[] seed = new byte[32];
            Buffer.BlockCopy(first, 0, seed, 0, 16);
            Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, seed, 16, 16);
            return seed;
        }

        public static ushort FreePort()
        {
            // Binding to port 0 lets the OS pick a free port; the port is read and the listener
            // stopped, so the port is only free at that moment and nothing holds it for the
            // caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (ushort)port;
        }

        /// <summary>Waits, with a bound, until the condition holds.</summary>
        public static void Until(Func<bool> condition, string what, int seconds = 30)
        {
            // Checks the condition first and returns at once if it already holds; otherwise it
            // fails the test through Assert.True once the bound passes, polling every 20 ms.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>How many times the device logged the line.</summary>
        public static int Count(string line)
        {
            // Locks on the log list itself, so the count is not taken while another holder of the
            // same lock changes it.
            lock (Device.Log)
            {
                return Device.Log.Count(l => l == line);
            }
        }
    }

    /// <summary>
    /// A CLinkSPlus as a SIMPL+ program holds it: every Update* output bound, its last value kept.
    /// </summary>
    internal sealed class Module : IDisposable
    {
        public readonly CLinkSPlus SPlus = new CLinkSPlus();
        public readonly ConcurrentDictionary<string, string> Outputs = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Reflection binds each property whose type is one of the two output delegate types. Each
        /// binding stores the raised value as text under the property's name. This happens before
        /// Initialise, so outputs raised while initialising are recorded too.
        /// </summary>
        public Module(string name)
        {
            foreach (var property in typeof(CLinkSPlus).GetProperties())
            {
                // A fresh local per iteration, so each lambda keeps its own output name.
                string output = property.Name;
                if (property.PropertyType == typeof(CLinkSPlus.SPlusUshortDelegate))
                {
                    property.SetValue(this.SPlus, new CLinkSPlus.SPlusUshortDelegate(value => this.Outputs[output] = value.ToString()));
                }
                else if (property.PropertyType == typeof(CLinkSPlus.SPlusStringDelegate))
                {
                    property.SetValue(this.SPlus, new CLinkSPlus.SPlusStringDelegate(value => this.Outputs[output] = value.ToString()));
                }
            }

            // Each Module picks its own free port for the image server before Initialise.
            this.SPlus.SetImageServerBasePort(Bench.FreePort());
            this.SPlus.Initialise(name);
        }

        /// <summary>
        /// Returns null for an output that has never been raised, or that a test removed.
        /// </summary>
        public string this[string output]
        {
            get
            {
                string value;
                return this.Outputs.TryGetValue(output, out value) ? value : null;
            }
        }

        /// <summary>
        /// Compares text, so numeric outputs are waited for as their ToString form, such as "1".
        /// </summary>
        public void WaitFor(string output, string value)
        {
            Bench.Until(() => this[output] == value, output + " = " + value);
        }

        public void Dispose()
        {
            this.SPlus.Dispose();
        }
    }
}
