/*
 * Feeds event payloads straight into a CompanionSession with no network. Two sessions are built
 * from one random secret, the device one with SwapKeys, so frames the device session encrypts the
 * client session can decrypt. Event wraps a name and content as an OPACK message, encrypts it on
 * the device side and passes the frame to the client's ProcessFrame. Frames the client sends land
 * in the Sink, where the device session decrypts them for checking; changes counts each
 * now-playing callback.
 */
using System;
using System.Collections.Generic;
using telbetia;
using Xunit;
using Zenvatix.Protocol.CompanionLink;

namespace Zenvatix.Tests
{
    /// <summary>
    /// The text-input and now-playing payloads, fed to a session as a device sends them.
    /// </summary>
    public class PayloadTests
    {
        private readonly Sink sink = new Sink();
        private readonly CompanionSession client;
        private readonly CompanionSession device;
        private int changes;

        public PayloadTests()
        {
            // A fresh 16-byte secret per test; xUnit builds a new instance for each test, so
            // sessions and counters never carry over.
            byte[] secret = Guid.NewGuid().ToByteArray();
            this.client = new CompanionSession(this.sink, secret);
            this.device = new CompanionSession(new Sink(), secret);
            this.device.SwapKeys();
            this.client.SetNowPlayingChanged(() => this.changes++);
        }

        private void Event(string name, Dictionary<string, object> content)
        {
            // The _t and _x values are fixed; only the name and content vary between events.
            var message = new Dictionary<string, object> { { "_i", name }, { "_c", content }, { "_t", 1 }, { "_x", 1000001 } };
            this.client.ProcessFrame(this.device.Encrypt(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message)));
        }

        [Fact]
        public void TextInputGivesTheFieldAndTheNewTextGoesToThatField()
        {
            byte[] field = Guid.NewGuid().ToByteArray();
            this.Event("_tiStarted", new Dictionary<string, object> { { "_tiD", BinaryPlist.Write(TextInputField.Create(field, "abc")) } });

            // After _tiStarted, hasTextInput is set and textInputId holds the text the field was
            // created with.
            Assert.True(this.client.hasTextInput);
            Assert.Equal("abc", this.client.textInputId);

            this.client.StartTextInput("xyz");

            // StartTextInput sends exactly one frame; it carries the same field session bytes that
            // came in, with the new text.
            var sent = (Dictionary<string, object>)Opack.Decode(this.device.Decrypt(Assert.Single(this.sink.Sent)));
            Assert.Equal("_tiC", sent["_i"]);
            PlistDictionary payload = BinaryPlist.Parse((byte[])((Dictionary<string, object>)sent["_c"])["_tiD"]);
            Assert.Equal(field, TextInputField.GetSession(payload));
            Assert.Equal("xyz", TextInputField.GetText(payload));
        }

        [Fact]
        public void NowPlayingUpdatesKeepWhatALaterUpdateLacks()
        {
            // The first update is full. The second sets only TimeOffset 65, and the rest is kept
            // from the first, so the result has Playing, Episode 1, 1800, offset 65 and the image
            // bytes, with two change callbacks.
            var info = new NowPlayingInfo { Status = PlaybackStatus.Playing, ImageData = new byte[] { 1, 2 } };
            info.Metadata.Title = "Episode 1";
            info.Metadata.BundleId = "com.example.tv";
            info.Metadata.Duration = 1800;
            info.Metadata.TimeOffset = 5;
            this.Event("NowPlayingInfo", new Dictionary<string, object> { { "NowPlayingInfoKey", BinaryPlist.Write(NowPlayingUpdate.Create(info)) } });
            var elapsed = new NowPlayingInfo();
            elapsed.Metadata.TimeOffset = 65;
            this.Event("NowPlayingInfo", new Dictionary<string, object> { { "NowPlayingInfoKey", BinaryPlist.Write(NowPlayingUpdate.Create(elapsed)) } });

            var now = this.client.nowPlaying;
            Assert.Equal(PlaybackStatus.Playing, now.Status);
            Assert.Equal("Episode 1", now.Metadata.Title);
            Assert.Equal("com.example.tv", now.Metadata.BundleId);
            Assert.Equal(1800, now.Metadata.Duration);
            Assert.Equal(65, now.Metadata.TimeOffset);
            Assert.Equal(new byte[] { 1, 2 }, now.ImageData);
            Assert.Equal(2, this.changes);
        }

        [Fact]
        public void APayloadThatIsNotAPropertyListChangesNothing()
        {
            // Four bytes that are not a property list change nothing: no callback, no title,
            // status None and textInputId left empty.
            this.Event("NowPlayingInfo", new Dictionary<string, object> { { "NowPlayingInfoKey", new byte[] { 1, 2, 3, 4 } } });
            this.Event("_tiStarted", new Dictionary<string, object> { { "_tiD", new byte[] { 1, 2, 3, 4 } } });

            Assert.Equal(0, this.changes);
            Assert.Null(this.client.nowPlaying.Metadata.Title);
            Assert.Equal(PlaybackStatus.None, this.client.nowPlaying.Status);
            Assert.Equal(string.Empty, this.client.textInputId);
        }
    }
}
