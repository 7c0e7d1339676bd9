using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using AppleTv;
using Xunit;

namespace Zenvatix.Tests
{
    /// <summary>A CLinkSPlus initialised by name, its session active.</summary>
    public sealed class ConnectedModule : IDisposable
    {
        internal readonly Module Module = new Module(Bench.Name);

        public ConnectedModule()
        {
            // Waited in order; each step is checked only after the previous one has been reported.
            this.Module.WaitFor("UpdateAppleTvSessionActive", "1");
            this.Module.WaitFor("UpdateAppList", "3");
            this.Module.WaitFor("UpdateTextFocus", "1");
        }

        public void Dispose()
        {
            this.Module.Dispose();
        }
    }

    /// <summary>
    /// The jobs a SIMPL+ program does through CLinkSPlus, its outputs read as SIMPL+ reads them.
    /// </summary>
    public class JobTests : IClassFixture<ConnectedModule>
    {
        private readonly Module module;

        public JobTests(ConnectedModule connected)
        {
            this.module = connected.Module;
        }

        [Fact]
        public void InitialiseByNameRaisesEveryStatusUpToSessionActive()
        {
            // Bench credentials carry a key that the module reports as not OK, yet trial mode is
            // active and the session still comes up.
            Assert.Equal("1", this.module["UpdateConfigLoaded"]);
            Assert.Equal("1", this.module["UpdateTrialModeActive"]);
            Assert.Equal("0", this.module["UpdateLicenceKeyOk"]);
            Assert.Equal("1", this.module["UpdateAppleTvFound"]);
            Assert.Equal("1", this.module["UpdateAppleTvConnected"]);
            Assert.Equal("1", this.module["UpdateAppleTvVerified"]);
            Assert.Equal("1", this.module["UpdateAppleTvSessionActive"]);
            // The keep-alive answer can come after the session is active, so the log is polled
            // rather than read once.
            Bench.Until(() => Bench.Count("NoOp received") > 0, "the answer to the device's keep-alive");
        }

        [Fact]
        public void AButtonPressAndReleaseReachTheDevice()
        {
            int presses = Bench.Count("HID Menu pressed");
            int releases = Bench.Count("HID Menu released");
            // Menu(1) only presses; the release count must not move until Menu(0).
            this.module.SPlus.Menu(1);
            Bench.Until(() => Bench.Count("HID Menu pressed") == presses + 1, "the press");
            Assert.Equal(releases, Bench.Count("HID Menu released"));
            this.module.SPlus.Menu(0);
            Bench.Until(() => Bench.Count("HID Menu released") == releases + 1, "the release");
        }

        [Fact]
        public void TheAppListGivesItsCountNamesAndRefreshes()
        {
            // Indexes 0 to 2 give the three names; index 3, one past the count, throws
            // IndexOutOfRangeException.
            Assert.Equal(Bench.Apps.Values.OrderBy(n => n), Enumerable.Range(0, 3).Select(i => this.module.SPlus.GetAppName((ushort)i).ToString()).OrderBy(n => n));
            Assert.Throws<IndexOutOfRangeException>(() => this.module.SPlus.GetAppName(3));

            string count;
            // The old "3" is removed so the wait can only pass on the value raised after
            // RefreshAppList.
            this.module.Outputs.TryRemove("UpdateAppList", out count);
            this.module.SPlus.RefreshAppList();
            this.module.WaitFor("UpdateAppList", "3");
        }

        [Fact]
        public void LaunchByNameMatchesExactlyThenByPrefixInAnyCase()
        {
            // Five launches are made: "Netflix" matches exactly, "mov" by prefix to Movies and
            // "MUSIC" regardless of case. "Weather" matches no app and sends no request. So the
            // log grows by 4, and the last Netflix proves a launch still works after a miss.
            int launches = Bench.Count("Request: _launchApp");
            this.module.SPlus.LaunchAppByName("Netflix");
            Bench.Until(() => Bench.Device.Playing == "com.netflix.Netflix", "Netflix");
            this.module.SPlus.LaunchAppByName("mov");
            Bench.Until(() => Bench.Device.Playing == "com.apple.TVMovies", "Movies");
            this.module.SPlus.LaunchAppByName("MUSIC");
            Bench.Until(() => Bench.Device.Playing == "com.apple.TVMusic", "Music");

            this.module.SPlus.LaunchAppByName("Weather");
            this.module.SPlus.LaunchAppByName("Netflix");
            Bench.Until(() => Bench.Device.Playing == "com.netflix.Netflix", "Netflix again");
            Assert.Equal(launches + 4, Bench.Count("Request: _launchApp"));
        }

        [Fact]
        public void TextEntryReachesTheFieldAndTheFieldReadsBack()
        {
            this.module.SPlus.TextEntry("hello world");
            Bench.Until(() => Bench.Device.FieldText == "hello world", "the field's text");

            string text;
            // Removed so the wait must see the text produced by GetInputText, not one left from
            // earlier.
            this.module.Outputs.TryRemove("UpdateCurrentText", out text);
            this.module.SPlus.GetInputText();
            this.module.WaitFor("UpdateCurrentText", "hello world");
            Assert.Equal("1", this.module["UpdateTextFocus"]);
        }

        [Fact]
        public void PowerOutputsFollowSleepScreensaverAndWake()
        {
            // Each state is sent as a 1 then 0 pulse. Entering one state clears the previous one:
            // asleep clears awake, screensaver clears asleep, and wake clears screensaver.
            this.module.SPlus.Sleep(1);
            this.module.SPlus.Sleep(0);
            this.module.WaitFor("UpdatePowerAsleep", "1");
            this.module.WaitFor("UpdatePowerAwake", "0");
            this.module.SPlus.Screensaver(1);
            this.module.SPlus.Screensaver(0);
            this.module.WaitFor("UpdatePowerScreensaver", "1");
            this.module.WaitFor("UpdatePowerAsleep", "0");
            this.module.SPlus.Wake(1);
            this.module.SPlus.Wake(0);
            this.module.WaitFor("UpdatePowerAwake", "1");
            this.module.WaitFor("UpdatePowerScreensaver", "0");
        }

        [Fact]
        public void NowPlayingOutputsFollowALaunchAndPlayPause()
        {
            this.module.SPlus.LaunchAppByName("Movies");
            this.module.WaitFor("UpdateNowPlayingTitle", "Movies");
            this.module.WaitFor("UpdateNowPlayingIsPlaying", "1");
            this.module.WaitFor("UpdateNowPlayingIsPaused", "0");
            this.module.WaitFor("UpdateNowPlayingNotPlaying", "0");
            // Duration and position arrive as hours, two-digit minutes and two-digit seconds, e.g.
            // 12 seconds reads "0:00:12".
            this.module.WaitFor("UpdateNowPlayingDuration", "1:00:00");
            this.module.WaitFor("UpdateNowPlayingPosition", "0:00:12");

            this.module.SPlus.PlayPause(1);
            this.module.SPlus.PlayPause(0);
            // A PlayPause pulse flips the state to paused and clears IsPlaying while the title
            // stays.
            this.module.WaitFor("UpdateNowPlayingIsPaused", "1");
            Assert.Equal("0", this.module["UpdateNowPlayingIsPlaying"]);
            Assert.Equal("Movies", this.module["UpdateNowPlayingTitle"]);
        }

        [Fact]
        public void TheArtworkUrlServesTheArtworkBytes()
        {
            this.module.SPlus.LaunchAppByName("Music");
            // Launching Music is what gives artwork here; the URL output is polled until it is
            // non-empty and then fetched.
            Bench.Until(() => !string.IsNullOrEmpty(this.module["UpdateNowPlayingImageUrl"]), "the artwork URL");

            using (var http = new HttpClient())
            {
                Assert.Equal(AppleTvStandIn.PlaceholderArtwork, http.GetByteArrayAsync(this.module["UpdateNowPlayingImageUrl"]).Result);
            }
        }

        [Fact]
        public void DebugLinesComeOnlyWhileDebugIsOn()
        {
            var console = Console.Out;
            var captured = new StringWriter();
            // The synchronized wrapper puts the module's writes and the test's reads through one
            // lock.
            Console.SetOut(TextWriter.Synchronized(captured));
            try
            {
                // Setting 5 reads back as 1, so any nonzero value is stored as 1.
                this.module.SPlus.DebugIsOn = 5;
                Assert.Equal(1, this.module.SPlus.DebugIsOn);
                this.module.SPlus.LaunchAppByName("Netflix");
                Bench.Until(() => captured.ToString().Contains("[DEBUG] Session: Now Playing Info Received"), "a debug line");

                this.module.SPlus.DebugIsOn = 0;
                // Only text written after debug is switched off is checked; waiting for the Movies
                // title gives the update time to be handled.
                int length = captured.ToString().Length;
                this.module.SPlus.LaunchAppByName("Movies");
                this.module.WaitFor("UpdateNowPlayingTitle", "Movies");
                Assert.DoesNotContain("[DEBUG]", captured.ToString().Substring(length));
            }
            finally
            {
                // Console and debug state are restored even on failure, so later tests on the
                // shared module are unaffected.
                Console.SetOut(console);
                this.module.SPlus.DebugIsOn = 0;
            }
        }

        [Fact]
        public void ResetConnectionOpensANewSession()
        {
            // A reset must open a new device session, seen as the session count rising, and then
            // report active again.
            int sessions = Bench.Device.Sessions;
            this.module.SPlus.ResetConnection();
            Bench.Until(() => Bench.Device.Sessions > sessions, "a new session");
            this.module.WaitFor("UpdateAppleTvSessionActive", "1");
        }
    }

    public class DisposeTests
    {
        [Fact]
        public void DisposeEndsTheSessionAndTheConnection()
        {
            // Its own Module, so disposing does not break the ConnectedModule fixture.
            var module = new Module(Bench.Name);
            module.WaitFor("UpdateAppleTvSessionActive", "1");
            module.WaitFor("UpdateTextFocus", "1");
            int stops = Bench.Count("Request: _sessionStop");
            int closed = Bench.Count("Connection closed");

            module.Dispose();

            Bench.Until(() => Bench.Count("Request: _sessionStop") > stops, "the session to stop");
            Bench.Until(() => Bench.Count("Connection closed") > closed, "the connection to close");
            // After Dispose, Connected reads 0, and a later command throws NullReferenceException
            // instead of reaching the device.
            Assert.Equal("0", module["UpdateAppleTvConnected"]);
            Assert.Throws<NullReferenceException>(() => module.SPlus.Up(1));
        }
    }
}
