/*
 * Round-trips values through CrestronGlobalStorageHelper. Set stores scalars, byte arrays and
 * AStorableObject instances, the last under their StoreKey. Get reads a key back as the requested
 * type, and Clear removes a key.
 */
using System;
using Xunit;
using Zenvatix.SimplSharp;

namespace Zenvatix.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Stored under its StoreKey, "preset", instead of a key passed in.
        /// </summary>
        private class Preset : AStorableObject
        {
            public string Channel { get; set; }

            public int Volume { get; set; }

            public override string StoreKey
            {
                get { return "preset"; }
            }
        }

        [Fact]
        public void GlobalStorageKeepsEveryTypeAndStoredObjects()
        {
            var storage = new CrestronGlobalStorageHelper();
            storage.Set("volume", 12);
            // An int and a string written under the same key are both kept; each Get type reads
            // its own value.
            storage.Set("volume", "loud");
            // Values beyond int's range check that unsigned and 64-bit values round-trip whole.
            storage.Set("serial", 4000000000u);
            storage.Set("ticks", 9000000000L);
            storage.Set("big", ulong.MaxValue);
            storage.Set("level", 0.75);
            storage.Set("muted", true);
            storage.Set("blob", new byte[] { 1, 2, 3 });
            storage.Set(new Preset { Channel = "News", Volume = 7 });

            Assert.Equal(12, storage.Get<int>("volume"));
            Assert.Equal("loud", storage.Get<string>("volume"));
            Assert.Equal(4000000000u, storage.Get<uint>("serial"));
            Assert.Equal(9000000000L, storage.Get<long>("ticks"));
            Assert.Equal(ulong.MaxValue, storage.Get<ulong>("big"));
            Assert.Equal(0.75, storage.Get<double>("level"));
            Assert.True(storage.Get<bool>("muted"));
            Assert.Equal(new byte[] { 1, 2, 3 }, storage.Get<byte[]>("blob"));
            var preset = storage.Get<Preset>("preset");
            Assert.Equal("News", preset.Channel);
            Assert.Equal(7, preset.Volume);

            // Clearing "volume" removes both the string and the int: the string reads null and the
            // int 0.
            storage.Clear("volume");
            Assert.Null(storage.Get<string>("volume"));
            Assert.Equal(0, storage.Get<int>("volume"));
            // A plain Set on a key held by a stored object throws, and clearing a key never
            // written throws exactly Exception.
            Assert.Throws<InvalidOperationException>(() => storage.Set("preset", new Preset()));
            Assert.Throws<Exception>(() => storage.Clear("never-written"));
        }
    }
}
