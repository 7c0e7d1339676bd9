using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;
using telbetia;
using Zenvatix.Licensing;

namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// Pair-verify of a device paired before, with the credentials of its licence entry. Each message
    /// is OPACK {"_pd": TLV8} ("_auTy": 4 in the first). The client sends M1 (its ephemeral X25519
    /// key), the device answers M2 (its ephemeral key and, sealed, its identifier and signature), the
    /// client checks both and sends M3 (its own, sealed), and the device ends with M4.
    /// </summary>
    internal class PairingState
    {
        public enum VerifyState
        {
            M1,
            M2,
            M3,
            M4,
            Success,
            BadIdentifier,
            Failed,
        }

        private readonly RemoteCredentials credentials;
        private readonly byte[] ephemeralPrivate;
        private readonly byte[] ephemeralPublic;
        private byte[] devicePublic;
        private byte[] sessionKey;

        public PairingState(string name, LicenceManifest manifest)
        {
            this.credentials = manifest.FindCompanionService(name);
            this.ephemeralPrivate = NewKeyPair(out this.ephemeralPublic);
            this.State = VerifyState.M1;
        }

        public VerifyState State { get; private set; }

        /// <summary>
        /// The X25519 secret shared with the device, which the session derives its keys from.
        /// </summary>
        public byte[] SharedSecret { get; private set; }

        /// <summary>
        /// The next whole frame to send: M1 first, M3 once a good M2 has arrived.
        /// </summary>
        public byte[] NextVerificationFrame()
        {
            if (this.State != VerifyState.M3)
            {
                this.State = VerifyState.M2;
                return Wrap(CompanionFrame.FrameType.PV_Start, Tlv8.Encode(Tlv8.State, new byte[] { 1 }, Tlv8.PublicKey, this.ephemeralPublic));
            }

            byte[] identifier = Encoding.UTF8.GetBytes(this.credentials.ClientIdentifier);
            byte[] privateKey = new byte[KeyHelper.PrivateKeySize];
            Ed25519Operations.CreateKeyPair(new byte[KeyHelper.PublicKeySize], 0, privateKey, 0, this.credentials.ClientSeed, 0);
            byte[] signature = KeyHelper.Sign(Concat(this.ephemeralPublic, identifier, this.devicePublic), privateKey);
            byte[] sealedText = ChaChaPoly.Seal(this.sessionKey, new byte[0], Tlv8.Encode(Tlv8.Identifier, identifier, Tlv8.Signature, signature), Nonce("PV-Msg03"));

            this.State = VerifyState.M4;
            return Wrap(CompanionFrame.FrameType.PV_Next, Tlv8.Encode(Tlv8.State, new byte[] { 3 }, Tlv8.EncryptedData, sealedText));
        }

        /// <summary>
        /// Takes the payload of M2 or M4. A device that sends an error, a seal or signature that does
        /// not check, or a message out of turn fails the verification.
        /// </summary>
        public void ReceiveMessage(byte[] payload)
        {
            try
            {
                var message = Tlv8.Decode(Unwrap(payload));
                if (message.ContainsKey(Tlv8.Error))
                {
                    this.State = VerifyState.Failed;
                }
                else if (this.State == VerifyState.M2)
                {
                    this.devicePublic = message[Tlv8.PublicKey];
                    this.SharedSecret = CalculateSharedSecret(this.ephemeralPrivate, this.devicePublic);
                    this.sessionKey = SessionKey(this.SharedSecret);
                    var sealedPart = Tlv8.Decode(ChaChaPoly.Open(this.sessionKey, new byte[0], message[Tlv8.EncryptedData], Nonce("PV-Msg02")));
                    byte[] identifier = sealedPart[Tlv8.Identifier];
                    if (Encoding.UTF8.GetString(identifier) != this.credentials.DeviceIdentifier)
                    {
                        this.State = VerifyState.BadIdentifier;
                    }
                    else
                    {
                        bool signed = Ed25519Operations.Verify(sealedPart[Tlv8.Signature], Concat(this.devicePublic, identifier, this.ephemeralPublic), this.credentials.DeviceLtpk);
                        this.State = signed ? VerifyState.M3 : VerifyState.Failed;
                    }
                }
                else
                {
                    this.State = this.State == VerifyState.M4 && message[Tlv8.State][0] == 4 ? VerifyState.Success : VerifyState.Failed;
                }
            }
            catch (Exception)
            {
                this.State = VerifyState.Failed;
            }
        }

        /// <summary>
        /// A new X25519 private key, and its public key.
        /// </summary>
        internal static byte[] NewKeyPair(out byte[] publicKey)
        {
            byte[] privateKey = new byte[X25519.ScalarSize];
            X25519.GeneratePrivateKey(new SecureRandom(), privateKey);
            publicKey = new byte[X25519.PointSize];
            X25519.GeneratePublicKey(privateKey, 0, publicKey, 0);
            return privateKey;
        }

        internal static byte[] CalculateSharedSecret(byte[] privateKey, byte[] peerPublicKey)
        {
            byte[] secret = new byte[X25519.PointSize];
            X25519.CalculateAgreement(privateKey, 0, peerPublicKey, 0, secret, 0);
            return secret;
        }

        /// <summary>
        /// The key that seals the identifier and signature of M2 and M3.
        /// </summary>
        internal static byte[] SessionKey(byte[] sharedSecret)
        {
            return Hkdf.DeriveKey(Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Salt"), Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Info"), sharedSecret);
        }

        /// <summary>
        /// Four zero bytes, then the 8-byte message label.
        /// </summary>
        internal static byte[] Nonce(string label)
        {
            byte[] nonce = new byte[12];
            Encoding.UTF8.GetBytes(label, 0, 8, nonce, 4);
            return nonce;
        }

        internal static byte[] Concat(params byte[][] parts)
        {
            var joined = new List<byte>();
            foreach (byte[] part in parts)
            {
                joined.AddRange(part);
            }

            return joined.ToArray();
        }

        internal static byte[] Wrap(CompanionFrame.FrameType frameType, byte[] tlv)
        {
            var message = new Dictionary<string, object> { { "_pd", tlv } };
            if (frameType == CompanionFrame.FrameType.PV_Start)
            {
                message.Add("_auTy", 4);
            }

            return CompanionFrame.Build(frameType, Opack.Encode(message));
        }

        internal static byte[] Unwrap(byte[] payload)
        {
            return (byte[])((Dictionary<string, object>)Opack.Decode(payload))["_pd"];
        }
    }
}
