using System.Collections.Generic;
using System.Net.Sockets;
using Newtonsoft.Json;
using Xunit;
using Zenvatix.Licensing;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.SimplSharp.CompanionLink;

namespace Zenvatix.Tests
{
    public class LicensingTests
    {
        private static CLinkClient Identify(string name, List<string> log)
        {
            var client = new CLinkClient(ProcessorType.Native);
            // The logger is set before Identify, so lines written while identifying are captured
            // too.
            client.Logger = log.Add;
            client.Identify(name, Bench.LicencePath);
            return client;
        }

        [Fact]
        public void AnEntryWithoutAKeyRunsNeitherTrialNorLicence()
        {
            var log = new List<string>();
            using (var client = Identify(Bench.UnkeyedName, log))
            {
                // The entry without a key is found in the file, but runs neither trial nor
                // licence, so ConnectionReset is refused with a logged line.
                Assert.True(client.ConfigIsOk);
                Assert.False(client.InTrialMode);
                Assert.False(client.LicenceIsOk);

                client.ConnectionReset();
                Assert.Contains("CompProt 'Bedroom': Cannot reset connection - The module is not licenced or trial mode has expired.", log);
            }
        }

        [Fact]
        public void ANameMissingFromTheFileIsNotConfiguredAndCommandsAreRefused()
        {
            var log = new List<string>();
            using (var client = Identify("Kitchen", log))
            {
                // A name absent from the file is not configured; a navigate command is refused
                // because no session exists.
                Assert.False(client.ConfigIsOk);
                Assert.False(client.InTrialMode);

                client.Navigate(HidCommand.Select, HidAction.Press);
                Assert.Contains("CompProt 'Kitchen': Cannot process command: 'Select' - No active session", log);
            }
        }

        /// <summary>Runs pair-verify against the stand-in with the credentials given.</summary>
        private static PairingState Verify(RemoteCredentials credentials)
        {
            // A manifest holding only the given credentials, so the state uses exactly the swapped
            // fields.
            var state = new PairingState(credentials.Name, new LicenceManifest { CompanionServices = new List<RemoteCredentials> { credentials } });
            using (var tcp = new TcpClient("127.0.0.1", Bench.Device.CompanionPort))
            {
                var frames = new CompClient();
                var received = new List<byte[]>();
                frames.NewCompProtocolMessage += received.Add;
                byte[] buffer = new byte[4096];
                do
                {
                    byte[] message = state.NextVerificationFrame();
                    tcp.GetStream().Write(message, 0, message.Length);
                    // One read may hold only part of a frame, so reading continues until the
                    // framer raises a message.
                    while (received.Count == 0)
                    {
                        frames.AddIncomingData(buffer, tcp.GetStream().Read(buffer, 0, buffer.Length));
                    }

                    // Only the first message is used; its prefix is stripped before the state sees
                    // it, and the list is cleared for the next round.
                    state.ReceiveMessage(CompClient.StripCompPrefix(received[0]));
                    received.Clear();
                }
                while (state.State == PairingState.VerifyState.M3);
            }

            return state;
        }

        private static RemoteCredentials Copy()
        {
            return JsonConvert.DeserializeObject<RemoteCredentials>(JsonConvert.SerializeObject(Bench.Credentials));
        }

        [Fact]
        public void PairVerifyChecksTheDevicesIdentifierAndKey()
        {
            int sessions = Bench.Device.Sessions;
            var verified = Verify(Bench.Credentials);
            Assert.Equal(PairingState.VerifyState.Success, verified.State);
            // A successful verify yields a 32-byte shared secret, and the device side opens a
            // session.
            Assert.Equal(32, verified.SharedSecret.Length);
            Bench.Until(() => Bench.Device.Sessions > sessions, "the device's side of the session");

            var otherDevice = Copy();
            otherDevice.DeviceIdentifier = "another-device";
            // A mismatched device identifier is told apart from a key failure as BadIdentifier.
            Assert.Equal(PairingState.VerifyState.BadIdentifier, Verify(otherDevice).State);

            var otherKey = Copy();
            otherKey.DeviceLtpk = otherKey.ClientSeed;
            // The client seed used as the device's long-term key does not match the device's real
            // key, so verification fails.
            Assert.Equal(PairingState.VerifyState.Failed, Verify(otherKey).State);

            var otherClient = Copy();
            otherClient.ClientSeed = Bench.Credentials.DeviceLtpk;
            // The device holds the public key of the real client seed, so a different client seed
            // also fails.
            Assert.Equal(PairingState.VerifyState.Failed, Verify(otherClient).State);
        }
    }
}
