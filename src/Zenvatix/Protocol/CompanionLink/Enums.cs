namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// The library a CLinkClient works for: Native for SIMPL# Pro programs, Custom for the SIMPL+
    /// module, which also serves now-playing artwork over HTTP.
    /// </summary>
    public enum ProcessorType
    {
        Native,
        Custom,
    }

    /// <summary>
    /// The Companion protocol's HID button codes, sent as _hidC.
    /// </summary>
    public enum HidCommand
    {
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
        Menu = 5,
        Select = 6,
        TV = 7,
        Home = TV,
        VolumeUp = 8,
        VolumeDown = 9,
        Siri = 10,
        Screensaver = 11,
        Sleep = 12,
        Wake = 13,
        PlayPause = 14,
        ChannelUp = 15,
        ChannelDown = 16,
        Guide = 17,
        PageUp = 18,
        PageDown = 19,
    }

    /// <summary>
    /// A button going down (Press, also called Down) or coming up.
    /// </summary>
    public enum HidAction
    {
        Press = 1,
        Down = Press,
        Up = 2,
    }

    /// <summary>
    /// The device's attention state, as its "state" value reports it.
    /// </summary>
    public enum PowerStatus
    {
        Off = 0,
        Asleep = 1,
        Screensaver = 2,
        Awake = 3,
    }

    public enum PlaybackStatus
    {
        None = 0,
        Playing = 1,
        Paused = 2,
    }
}
