// Starts the Apple TV stand-in from a settings file (appletv.json beside this file by default):
// its name, Companion port, DNS-SD port, apps, identifier, Ed25519 seed and the paired client's
// public key. It runs until it is stopped (Ctrl+C).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace AppleTv
{
    public static class Program
    {
        private class Settings
        {
            public string Name { get; set; }

            public int CompanionPort { get; set; }

            public int DnsPort { get; set; }

            public Dictionary<string, string> Apps { get; set; }

            public string Identifier { get; set; }

            public byte[] Seed { get; set; }

            public byte[] ClientLtpk { get; set; }
        }

        public static void Main(string[] args)
        {
            var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(args.Length > 0 ? args[0] : "appletv.json"));
            using (var device = new AppleTvStandIn(settings.Name, settings.CompanionPort, settings.DnsPort, settings.Apps, settings.Identifier, settings.Seed, settings.ClientLtpk))
            {
                device.Logged += Console.WriteLine;
                Console.WriteLine("Apple TV '{0}': Companion on 127.0.0.1:{1}, DNS-SD on 127.0.0.1:{2}.", device.Name, device.CompanionPort, device.DnsPort);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
