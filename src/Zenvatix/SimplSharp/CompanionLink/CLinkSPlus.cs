/*
 * Connects a SIMPL+ module to one CLinkClient. SIMPL+ calls the public methods with ushort and
 * SimplSharpString arguments, and those become client calls. Client events come back through
 * private handlers, which turn bools, ints and enums into 1/0 or string values and call whichever
 * Update* delegates SIMPL+ has assigned. Delegates are read when each event fires, so one assigned
 * after Initialise still gets later events. Initialise wires the handlers, picks a licence path
 * and calls Identify once; Dispose releases the client.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Zenvatix.Protocol.CompanionLink;

namespace Zenvatix.SimplSharp.CompanionLink
{
    public class CLinkSPlus : IDisposable
    {
        /// <summary>
        /// Callback shapes for SIMPL+: a ushort carries flags as 0 or 1 and counts, and a
        /// SimplSharpString carries text.
        /// </summary>
        public delegate void SPlusUshortDelegate(ushort value);
        public delegate void SPlusStringDelegate(SimplSharpString value);

        private CLinkClient _client = null;
        /// <summary>
        /// Guarded by _sharedLock; once it is true, Initialise only logs.
        /// </summary>
        private bool _initialised = false;
        /// <summary>
        /// Holds the value last pushed to the client, so the DebugIsOn getter can answer without
        /// asking the client.
        /// </summary>
        private bool _debugEnabled = false;
        /// <summary>
        /// Only Initialise takes this lock, so two concurrent calls cannot both pass the
        /// _initialised check and wire the client twice.
        /// </summary>
        private CCriticalSection _sharedLock = new CCriticalSection();

        public CLinkSPlus()
        {
            // The client exists from construction, so calls made before Initialise still go to
            // this same instance.
            this._client = new CLinkClient(ProcessorType.Custom);
        }

        public void Initialise(SimplSharpString name)
        {
            try
            {
                this._sharedLock.Enter();

                if (!this._initialised)
                {
                    // It is set before any wiring, so a repeat call takes the else branch even if
                    // a step below throws.
                    this._initialised = true;

                    // The path is chosen once, from the files present at this moment.
                    string defaultConfigPath = this.SelectConfigPath();

                    // Every handler below is attached before Identify, so events the client raises
                    // from then on are forwarded.
                    this._client.statusChanged = new Action<ClientStatus>(this.OnStatusChanged);
                    this._client.appCountChanged = new Action<int>(this.OnAppListUpdated);
                    this._client.textFocusCallback = new Action<string, bool>(this.OnCurrentTextChanged);
                    this._client.powerChanged = new Action<PowerStatus>(this.OnPowerUpdated);
                    this._client.isPlayingChanged = new Action<bool>(this.OnNowPlayingIsPlayingChanged);

                    this._client.isPausedChanged = new Action<bool>(this.OnNowPlayingIsPausedChanged);
                    this._client.notPlayingChanged = new Action<bool>(this.OnNowPlayingNotPlayingChanged);
                    this._client.durationChanged = new Action<string>(this.OnNowPlayingDurationChanged);
                    this._client.positionChanged = new Action<string>(this.OnNowPlayingPositionChanged);
                    this._client.titleChanged = new Action<string>(this.OnNowPlayingTitleChanged);
                    this._client.imageUrlChanged = new Action<string>(this.OnNowPlayingImageUrlChanged);

                    // Client log lines go out without the prefix that Log adds.
                    this._client.Logger = this.Logger;
                    this._client.Identify(name.ToString(), defaultConfigPath);
                }
                else
                {
                    this.Log("Apple TV '{0}' has ALREADY been initialised", name.ToString());
                }
            }
            finally
            {
                // Released in finally, so an exception from the wiring or from Identify does not
                // leave later calls blocked.
                this._sharedLock.Leave();
            }
        }

        /// <summary>
        /// Forwarded as is; nothing here checks the port or when it is set relative to Initialise.
        /// </summary>
        public void SetImageServerBasePort(ushort basePort)
        {
            this._client.ImageServerBasePort = basePort;
        }

        /// <summary>
        /// Only the client is reset; _initialised stays true, so Initialise still cannot run again.
        /// </summary>
        public void ResetConnection()
        {
            this._client.ConnectionReset();
        }

        /// <summary>
        /// Each button method passes its own HidCommand and the raw press value to PressButton.
        /// </summary>
        public void Up(ushort press)
        {
            this.PressButton(HidCommand.Up, press);
        }

        public void Down(ushort press)
        {
            this.PressButton(HidCommand.Down, press);
        }

        public void Left(ushort press)
        {
            this.PressButton(HidCommand.Left, press);
        }

        public void Right(ushort press)
        {
            this.PressButton(HidCommand.Right, press);
        }

        public void Select(ushort press)
        {
            this.PressButton(HidCommand.Select, press);
        }

        public void Menu(ushort press)
        {
            this.PressButton(HidCommand.Menu, press);
        }

        public void Tv(ushort press)
        {
            this.PressButton(HidCommand.TV, press);
        }

        public void VolumeUp(ushort press)
        {
            this.PressButton(HidCommand.VolumeUp, press);
        }

        public void VolumeDown(ushort press)
        {
            this.PressButton(HidCommand.VolumeDown, press);
        }

        public void Siri(ushort press)
        {
            this.PressButton(HidCommand.Siri, press);
        }

        public void Screensaver(ushort press)
        {
            this.PressButton(HidCommand.Screensaver, press);
        }

        public void Sleep(ushort press)
        {
            this.PressButton(HidCommand.Sleep, press);
        }

        public void Wake(ushort press)
        {
            this.PressButton(HidCommand.Wake, press);
        }

        public void PlayPause(ushort press)
        {
            this.PressButton(HidCommand.PlayPause, press);
        }

        public void ChannelUp(ushort press)
        {
            this.PressButton(HidCommand.ChannelUp, press);
        }

        public void ChannelDown(ushort press)
        {
            this.PressButton(HidCommand.ChannelDown, press);
        }

        public void Guide(ushort press)
        {
            this.PressButton(HidCommand.Guide, press);
        }

        public void PageUp(ushort press)
        {
            this.PressButton(HidCommand.PageUp, press);
        }

        public void PageDown(ushort press)
        {
            this.PressButton(HidCommand.PageDown, press);
        }

        /// <summary>
        /// Only press == 1 sends HidAction.Down; 0 and any other value, such as 2 or 65535, send
        /// HidAction.Up. A full press is therefore two calls, first 1 and then 0.
        /// </summary>
        private void PressButton(HidCommand command, ushort press)  
        {
            this._client.Navigate(command, press == 1 ? HidAction.Down : HidAction.Up);
        }


        public void RefreshAppList()
        {
            this._client.RefreshAppList();
        }

        /// <summary>
        /// zbIdx goes to the client unchanged, with no range check here.
        /// </summary>
        public SimplSharpString GetAppName(ushort zbIdx)
        {
            return new SimplSharpString(_client.GetAppNameByIndex(zbIdx));
        }

        public void LaunchAppByName(SimplSharpString appName)
        {
            this._client.LaunchAppByName(appName.ToString());
        }

        /// <summary>
        /// Calls the same client method as TextEntry, but with null in place of text.
        /// </summary>
        public void GetInputText()
        {
            this._client.TextEntry(null);
        }

        public void TextEntry(SimplSharpString InputText)
        {
            this._client.TextEntry(InputText.ToString());
        }

        #region Helpers
        /// <summary>
        /// Maps true to 1 and false to 0, the form every flag output takes here.
        /// </summary>
        private void UpdateUshort(SPlusUshortDelegate callback, bool value)
        {
            this.UpdateUshort(callback, (ushort)(value ? 1 : 0));
        }

        /// <summary>
        /// A null delegate means SIMPL+ has not assigned that output, so the update is dropped.
        /// </summary>
        private void UpdateUshort(SPlusUshortDelegate callback, ushort value)
        {
            if (callback != null)
            {
                callback(value);
            }
        }

        /// <summary>
        /// The string becomes a SimplSharpString through that type's implicit conversion when the
        /// delegate is called.
        /// </summary>
        private void UpdateString(SPlusStringDelegate callback, string value)
        {
            if (callback != null)
            {
                callback(value);
            }
        }
        #endregion

        #region Status

        public SPlusUshortDelegate UpdateConfigLoaded { get; set; }

        public SPlusUshortDelegate UpdateTrialModeActive { get; set; }

        public SPlusUshortDelegate UpdateLicenceKeyOk { get; set; }

        public SPlusUshortDelegate UpdateAppleTvFound { get; set; }

        public SPlusUshortDelegate UpdateAppleTvConnected { get; set; }

        public SPlusUshortDelegate UpdateAppleTvVerified { get; set; }

        public SPlusUshortDelegate UpdateAppleTvSessionActive { get; set; }

        /// <summary>
        /// All seven outputs are sent on every status event, changed or not: config, trial and
        /// licence first, then found, connected, verified and active.
        /// </summary>
        private void OnStatusChanged(ClientStatus status)
        {
            this.UpdateUshort(this.UpdateConfigLoaded, status.ConfigIsOk);
            this.UpdateUshort(this.UpdateTrialModeActive, status.InTrialMode);
            this.UpdateUshort(this.UpdateLicenceKeyOk, status.LicenceIsOk);

            this.UpdateUshort(this.UpdateAppleTvFound, status.AppleTvFound);
            this.UpdateUshort(this.UpdateAppleTvConnected, status.AppleTvConnected);
            this.UpdateUshort(this.UpdateAppleTvVerified, status.AppleTvVerified);
            this.UpdateUshort(this.UpdateAppleTvSessionActive, status.AppleTvActive);
        }
        #endregion

        #region Media - Edit Box

        public SPlusStringDelegate UpdateCurrentText { get; set; }

        public SPlusUshortDelegate UpdateTextFocus { get; set; }

        /// <summary>
        /// Text is sent first, then focus as 1 or 0.
        /// </summary>
        private void OnCurrentTextChanged(string value, bool hasFocus)
        {
            this.UpdateString(this.UpdateCurrentText, value);
            this.UpdateUshort(this.UpdateTextFocus, hasFocus);
        }
        #endregion

        #region Power Status
        public SPlusUshortDelegate UpdatePowerAwake { get; set; }

        public SPlusUshortDelegate UpdatePowerAsleep { get; set; }

        public SPlusUshortDelegate UpdatePowerScreensaver { get; set; }

        /// <summary>
        /// Exactly one output is 1 for Awake, Asleep or Screensaver, and any other PowerStatus sets
        /// all three to 0. All three are sent each time, so the previous state is cleared.
        /// </summary>
        private void OnPowerUpdated(PowerStatus value)
        {
            this.UpdateUshort(this.UpdatePowerAwake, value == PowerStatus.Awake);
            this.UpdateUshort(this.UpdatePowerAsleep, value == PowerStatus.Asleep);
            this.UpdateUshort(this.UpdatePowerScreensaver, value == PowerStatus.Screensaver);
        }
        #endregion

        #region Now Playing

        /// <summary>
        /// Each now-playing handler forwards a single value: flags as 1 or 0, strings unchanged.
        /// </summary>
        public SPlusUshortDelegate UpdateNowPlayingIsPlaying { get; set; }

        private void OnNowPlayingIsPlayingChanged(bool value)
        {
            this.UpdateUshort(this.UpdateNowPlayingIsPlaying, value);
        }

        public SPlusUshortDelegate UpdateNowPlayingIsPaused { get; set; }

        private void OnNowPlayingIsPausedChanged(bool value)
        {
            this.UpdateUshort(this.UpdateNowPlayingIsPaused, value);
        }

        public SPlusUshortDelegate UpdateNowPlayingNotPlaying { get; set; }

        private void OnNowPlayingNotPlayingChanged(bool value)
        {
            this.UpdateUshort(this.UpdateNowPlayingNotPlaying, value);
        }

        public SPlusStringDelegate UpdateNowPlayingTitle { get; set; }

        private void OnNowPlayingTitleChanged(string value)
        {
            this.UpdateString(this.UpdateNowPlayingTitle, value);
        }

        public SPlusStringDelegate UpdateNowPlayingDuration { get; set; }

        private void OnNowPlayingDurationChanged(string value)
        {
            this.UpdateString(this.UpdateNowPlayingDuration, value);
        }

        public SPlusStringDelegate UpdateNowPlayingPosition { get; set; }

        private void OnNowPlayingPositionChanged(string value)
        {
            this.UpdateString(this.UpdateNowPlayingPosition, value);
        }

        public SPlusStringDelegate UpdateNowPlayingImageUrl { get; set; }

        private void OnNowPlayingImageUrlChanged(string value)
        {
            this.UpdateString(this.UpdateNowPlayingImageUrl, value);
        }
        #endregion

        #region App Launcher
        public SPlusUshortDelegate UpdateAppList { get; set; }

        /// <summary>
        /// The (ushort) cast keeps the low 16 bits unless the build checks overflow, so 70000 would
        /// arrive as 4464 and -1 as 65535.
        /// </summary>
        private void OnAppListUpdated(int value)
        {
            this.UpdateUshort(this.UpdateAppList, (ushort)value);
        }
        #endregion

        #region Logging
        /// <summary>
        /// Any nonzero value turns debug on and reads back as 1, so setting 5 reads 1; the flag
        /// goes to the client at once.
        /// </summary>
        public ushort DebugIsOn
        {
            get
            {
                return (ushort)(this._debugEnabled ? 1 : 0);
            }
            set
            {
                this._debugEnabled = value > 0;
                this._client.DebugIsOn = this._debugEnabled;
            }
        }

        /// <summary>
        /// Given to the client as its logger; each message goes unchanged to both the error log and
        /// the console.
        /// </summary>
        private void Logger(string message)
        {
            ErrorLog.Notice(message);
            CrestronConsole.PrintLine(message);

        }

        /// <summary>
        /// The text goes through string.Format even when no args are given, so any literal brace in
        /// it must be doubled.
        /// </summary>
        private void Log(string message, params object[] args)
        {
            string messageToLog = "CompProtSplus: " + string.Format(message, args);
            ErrorLog.Notice(messageToLog);
            CrestronConsole.PrintLine(messageToLog);
        }
        #endregion

        #region Configuration Management

        private string SelectConfigPath()
        {
            if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
            {
                return "\\opt\\crestron\\virtualcontrol\\RunningPrograms\\Zenvatix\\licence.json";
            }
            else if (File.Exists(@"\user\Zenvatix\licence.json"))
            {
                return @"\user\Zenvatix\licence.json";
            }
            else if (File.Exists(@"\nvram\Zenvatix\licence.json"))
            {
                return @"\nvram\Zenvatix\licence.json";
            }
            else
            {
                return @"\user\Zenvatix\licence.json";
            }
        }

        #endregion

        #region Dispose
        /// <summary>
        /// The field is nulled after disposing, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this._client != null)
            {
                this._client.Dispose();
                this._client = null;
            }
        }

        
        #endregion
    }
}
