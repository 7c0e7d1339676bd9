/*
 * Tests the companion wire layer without sockets. Sink is an IFrameConnection that records sent
 * frames and always reports connected. Two CompanionSession objects share one secret, one with
 * SwapKeys, and pass OPACK messages through Encrypt, the CompClient framer and Decrypt. Other
 * tests split a frame across reads, join two frames in one read, change an encrypted byte, and
 * check OPACK encodings against fixed bytes.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using telbetia;
using Xunit;
using Zenvatix.Protocol.CompanionLink;

namespace Zenvatix.Tests
{
    /// <summary>A connection that keeps what is sent through it.</summary>
    internal sealed class Sink : IFrameConnection
    {
        public readonly List<byte[]> Sent = new List<byte[]>();

        public void Send(byte[] data)
        {
            this.Sent.Add(data);
        }

        public bool IsConnected()
        {
            return true;
        }
    }

    public class WireTests
    {
        /// <summary>
        /// One random secret for every test in the class; the two sides match because one session
        /// calls SwapKeys.
        /// </summary>
        private static readonly byte[] Secret = Guid.NewGuid().ToByteArray();

        [Fact]
        public void SessionsCarryRequestsEachWayThroughFramesInPieces()
        {
            var client = new CompanionSession(new Sink(), Secret);
            var device = new CompanionSession(new Sink(), Secret);
            device.SwapKeys();
            var request = new Dictionary<string, object> { { "_i", "_hidC" }, { "_x", 7 }, { "_t", 2 }, { "_c", new Dictionary<string, object> { { "_hBtS", 1 }, { "_hidC", 6 } } } };
            var reply = new Dictionary<string, object> { { "_c", new Dictionary<string, object>() }, { "_t", 3 }, { "_x", 7 } };

            // Two rounds, so each session's second encrypt and decrypt must also stay in step with
            // the other side.
            for (int round = 0; round < 2; round++)
            {
                Assert.Equal(request, Carry(client, device, request));
                Assert.Equal(reply, Carry(device, client, reply));
            }
        }

        private static Dictionary<string, object> Carry(CompanionSession from, CompanionSession to, Dictionary<string, object> message)
        {
            byte[] frame = from.Encrypt(CompanionFrame.FrameType.E_OPACK, Opack.Encode(message));
            var frames = new CompClient();
            var received = new List<byte[]>();
            frames.NewCompProtocolMessage += received.Add;
            // The first 3 bytes alone give no message, so the framer must hold a partial frame
            // until the rest arrives.
            frames.AddIncomingData(frame, 3);
            Assert.Empty(received);
            byte[] rest = new byte[frame.Length - 3];
            Buffer.BlockCopy(frame, 3, rest, 0, rest.Length);
            frames.AddIncomingData(rest, rest.Length);

            // The framer yields the whole frame unchanged, prefix included; only then is it
            // decrypted.
            Assert.Equal(frame, Assert.Single(received));
            Assert.Equal(CompClient.CompanionFrameType.E_OPACK, CompClient.GetCompanionFrameType(received[0]));
            return (Dictionary<string, object>)Opack.Decode(to.Decrypt(received[0]));
        }

        [Fact]
        public void SeveralFramesInOneReadComeOutOneByOne()
        {
            byte[] first = CompanionFrame.Build(CompanionFrame.FrameType.NoOp, new byte[0]);
            byte[] second = CompanionFrame.Build(CompanionFrame.FrameType.PV_Next, new byte[] { 9, 8, 7 });
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            var frames = new CompClient();
            var received = new List<byte[]>();
            frames.NewCompProtocolMessage += received.Add;

            // Both frames in one read come out as two callbacks, in order, each the exact frame
            // bytes.
            frames.AddIncomingData(both, both.Length);

            Assert.Equal(new[] { first, second }, received);
            Assert.Equal(new byte[] { 9, 8, 7 }, CompClient.StripCompPrefix(received[1]));
        }

        [Fact]
        public void AFrameChangedInOneByteFailsToOpen()
        {
            var client = new CompanionSession(new Sink(), Secret);
            var device = new CompanionSession(new Sink(), Secret);
            device.SwapKeys();
            byte[] frame = client.Encrypt(CompanionFrame.FrameType.E_OPACK, Opack.Encode(new Dictionary<string, object> { { "_i", "_launchApp" } }));
            // Flips the lowest bit of one encrypted byte; the device's decrypt must throw
            // InvalidCipherTextException.
            frame[6] ^= 0x01;

            Assert.Throws<InvalidCipherTextException>(() => device.Decrypt(frame));
        }

        [Theory]
        [InlineData("01", true)]
        [InlineData("02", false)]
        [InlineData("08", 0)]
        [InlineData("2F", 39)]
        [InlineData("3028", 40)]
        [InlineData("313412", 0x1234)]
        [InlineData("3278563412", 0x12345678)]
        [InlineData("4161", "a")]
        public void OpackScalarsHaveTheirDocumentedBytes(string hex, object value)
        {
            // A one-entry dictionary whose expected bytes are the fixed prefix plus the case's
            // hex. Decoding must give back a value equal to the original under object equality, so
            // a number returns as the same type.
            byte[] encoded = Opack.Encode(new Dictionary<string, object> { { "v", value } });

            Assert.Equal("e14176" + hex.ToLowerInvariant(), Hex.Encode(encoded));
            Assert.Equal(value, ((Dictionary<string, object>)Opack.Decode(encoded))["v"]);
        }

        [Fact]
        public void OpackContainersAndBackReferencesDecodeAsDocumented()
        {
            // {"a": "xy", "b": <back-reference 0: "a">} and a list of data, an empty dictionary and
            // an 8-byte number.
            var decoded = (Dictionary<string, object>)Opack.Decode(new byte[] { 0xE3, 0x41, 0x61, 0x42, 0x78, 0x79, 0x41, 0x62, 0xA0, 0x41, 0x6C, 0xD3, 0x72, 0x01, 0x02, 0xE0, 0x33, 0, 0, 0, 0, 1, 0, 0, 0 });
            Assert.Equal("xy", decoded["a"]);
            Assert.Equal("a", decoded["b"]);
            var list = (List<object>)decoded["l"];
            Assert.Equal(new byte[] { 1, 2 }, list[0]);
            Assert.Empty((Dictionary<string, object>)list[1]);
            Assert.Equal(0x100000000L, list[2]);

            // Fifteen pairs or more make an open-ended dictionary, ended by 0x03.
            var many = new Dictionary<string, object>();
            for (int i = 0; i < 15; i++)
            {
                many.Add("k" + i, new[] { "SystemStatus", "_iMC" });
            }

            // The 15 string arrays go in and come back as List<object>, and the key k14 must
            // survive the open-ended form.
            byte[] encoded = Opack.Encode(many);
            Assert.Equal(0xEF, encoded[0]);
            Assert.Equal(0x03, encoded[encoded.Length - 1]);
            Assert.Equal(new List<object> { "SystemStatus", "_iMC" }, ((Dictionary<string, object>)Opack.Decode(encoded))["k14"]);
        }
    }
}
