namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// What the device reports as playing. A new one has no status, empty metadata and no artwork.
    /// </summary>
    internal class NowPlayingInfo
    {
        public NowPlayingInfo()
        {
            this.Metadata = new NowPlayingMetadata();
        }

        public PlaybackStatus Status { get; set; }

        public NowPlayingMetadata Metadata { get; set; }

        public byte[] ImageData { get; set; }

        /// <summary>
        /// The update laid over the previous info: each field the update lacks keeps its earlier
        /// value.
        /// </summary>
        public static NowPlayingInfo Apply(NowPlayingInfo previous, NowPlayingInfo update)
        {
            var merged = new NowPlayingInfo();
            merged.Status = update.Status != PlaybackStatus.None ? update.Status : previous.Status;
            merged.Metadata.Title = update.Metadata.Title ?? previous.Metadata.Title;
            merged.Metadata.BundleId = update.Metadata.BundleId ?? previous.Metadata.BundleId;
            merged.Metadata.Duration = update.Metadata.Duration ?? previous.Metadata.Duration;
            merged.Metadata.TimeOffset = update.Metadata.TimeOffset ?? previous.Metadata.TimeOffset;
            merged.ImageData = update.ImageData ?? previous.ImageData;
            return merged;
        }
    }

    internal class NowPlayingMetadata
    {
        public string Title { get; set; }

        public string BundleId { get; set; }

        /// <summary>Seconds.</summary>
        public double? Duration { get; set; }

        /// <summary>Seconds played.</summary>
        public double? TimeOffset { get; set; }
    }
}
