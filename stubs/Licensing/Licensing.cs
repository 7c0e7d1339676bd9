// Stand-in for the maker's licensing library (not to be had): it reads the licence file for real,
// and both the licence service and the licence server always refuse. No key is made here.
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Zenvatix.Licensing
{
    /// <summary>One Apple TV's entry in licence.json: its licence key and its pairing credentials.</summary>
    public class RemoteCredentials
    {
        public string Name { get; set; }

        public string LicenceKey { get; set; }

        /// <summary>The identifier this processor paired under.</summary>
        public string ClientIdentifier { get; set; }

        /// <summary>The 32-byte Ed25519 seed of this processor's long-term key.</summary>
        public byte[] ClientSeed { get; set; }

        /// <summary>The identifier the Apple TV paired under.</summary>
        public string DeviceIdentifier { get; set; }

        /// <summary>The Apple TV's 32-byte Ed25519 long-term public key.</summary>
        public byte[] DeviceLtpk { get; set; }
    }

    public class LicenceManifest
    {
        public List<RemoteCredentials> CompanionServices { get; set; }

        /// <summary>The entry whose name matches, ignoring case, or null.</summary>
        public RemoteCredentials FindCompanionService(string name)
        {
            return this.CompanionServices == null ? null : this.CompanionServices.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class LicenceLoadedEventArgs : EventArgs
    {
        public LicenceManifest Licence { get; set; }
    }

    public static class LicenseChecker
    {
        public static event EventHandler<LicenceLoadedEventArgs> LicenseLoaded;

        public static LicenceManifest CurrentLicence { get; private set; }

        /// <summary>
        /// Reads the licence file; a missing or unreadable file is logged and leaves no manifest.
        /// </summary>
        public static void LoadLicense(string path)
        {
            try
            {
                CurrentLicence = JsonConvert.DeserializeObject<LicenceManifest>(Crestron.SimplSharp.CrestronIO.File.ReadToEnd(path, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                ErrorLog.Error("Licence file '{0}' could not be read: {1}", path, ex.Message);
                CurrentLicence = null;
                return;
            }

            var handler = LicenseLoaded;
            if (handler != null)
            {
                handler(null, new LicenceLoadedEventArgs { Licence = CurrentLicence });
            }
        }
    }

    public static class SimpleHttpLicenseProvider
    {
        /// <summary>The key text without surrounding blanks; empty when there is none.</summary>
        public static string ReadLicenceKey(string licenceKey)
        {
            return licenceKey == null ? string.Empty : licenceKey.Trim();
        }

        /// <summary>The licence service's verdict on a key. The stand-in always refuses.</summary>
        public static bool ReadIAmData(string name, string licenceKey)
        {
            return false;
        }
    }

    public class DeviceLicenceData
    {
        public string DeviceId { get; set; }

        public string Namespace { get; set; }

        public string ProductCode { get; set; }

        public bool AllowUpdates { get; set; }

        public bool RequiresIdentifier { get; set; }
    }

    public class LicenceChangedEventArgs : EventArgs
    {
        public bool IsAuthorised { get; set; }
    }

    /// <summary>The licence server's provider. The stand-in always refuses and offers no trial.</summary>
    public class SimpleDeviceLicenceManifestProvider : IDisposable
    {
        public SimpleDeviceLicenceManifestProvider(DeviceLicenceData data)
        {
        }

        public event EventHandler<LicenceChangedEventArgs> LicenceManifestChanged;

        public bool InTrialMode
        {
            get { return false; }
        }

        public bool IsAuthorised()
        {
            return false;
        }

        public void Dispose()
        {
            this.LicenceManifestChanged = null;
        }
    }
}
