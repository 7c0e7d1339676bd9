using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.SimplSharp.CompanionLink;

namespace Zenvatix.Tests
{
    /// <summary>A CLinkClient identified by name, its session active, as a SIMPL# Pro program holds it.</summary>
    public sealed class ConnectedClient : IDisposable
    {
        public readonly CLinkClient Client = new CLinkClient(ProcessorType.Native);

        public ConnectedClient()
        {
            this.Client.Identify(Bench.Name, Bench.LicencePath);
            // Text focus is part of the wait because the text test asserts focus is still true.
            Bench.Until(() => this.Client.AppleTvActive && this.Client.AppListCount == 3 && this.Client.TextFocus, "an active session");
        }

        public void Dispose()
        {
            this.Client.Dispose();
        }
    }

    /// <summary>
    /// The jobs a SIMPL# Pro program does through CLinkClient that CLinkSPlus does not offer.
    /// </summary>
    public class ClientJobTests : IClassFixture<ConnectedClient>
    {
        private readonly CLinkClient client;

        public ClientJobTests(ConnectedClient connected)
        {
            this.client = connected.Client;
        }

        [Fact]
        public void LaunchByBundleIdAndReadWhatPlays()
        {
            this.client.LaunchAppByBundleId("com.apple.TVMovies");
            // Launch is asynchronous, so the test polls the bundle id before checking the title
            // and play state.
            Bench.Until(() => this.client.NowPlayingBundleId == "com.apple.TVMovies", "the bundle id");
            Assert.Equal("Movies", this.client.NowPlayingTitle);
            Assert.True(this.client.NowPlayingIsPlaying);
            // The Movies case is expected to report no artwork URL, unlike the Music case in
            // JobTests, which waits for one.
            Assert.Equal(string.Empty, this.client.NowPlayingImageUrl);
        }

        [Fact]
        public void TapPressesAndReleases()
        {
            // Counts are taken first because other tests may already have pressed Select on the
            // shared device.
            int presses = Bench.Count("HID Select pressed");
            int releases = Bench.Count("HID Select released");
            this.client.Tap(HidCommand.Select);
            // A single Tap must yield exactly one press and one release; waiting on the release
            // means the press has already been logged.
            Bench.Until(() => Bench.Count("HID Select released") == releases + 1, "the release");
            Assert.Equal(presses + 1, Bench.Count("HID Select pressed"));
        }

        [Fact]
        public void TheAppListIsCopiedAndRequested()
        {
            // Both sides are sorted, so the order of the app list does not matter.
            Assert.Equal(Bench.Apps.Values.OrderBy(n => n), this.client.AppListCopy.OrderBy(n => n));

            int requests = Bench.Count("Request: FetchLaunchableApplicationsEvent");
            this.client.RequestAppList();
            Bench.Until(() => Bench.Count("Request: FetchLaunchableApplicationsEvent") == requests + 1, "the request");
        }

        [Fact]
        public void TextFocusChangedCarriesTheTextAndTheCurrentTextKeepsIt()
        {
            var changes = new List<Tuple<string, bool>>();
            // Records every (text, focus) pair raised; the handler is removed in finally so the
            // shared client does not keep it for later tests.
            Action<string, bool> handler = (text, focus) => changes.Add(Tuple.Create(text, focus));
            this.client.TextFocusChanged += handler;
            try
            {
                this.client.TextEntry("abc");
                Bench.Until(() => Bench.Device.FieldText == "abc", "the field's text");
                Assert.Contains(Tuple.Create("abc", true), changes);
                Assert.Equal("abc", this.client.AppleTvCurrentText);
                Assert.Equal("abc", this.client.TextContent);
                Assert.True(this.client.TextFocus);
            }
            finally
            {
                this.client.TextFocusChanged -= handler;
            }
        }
    }
}
