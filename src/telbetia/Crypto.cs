/*
 * The cryptography under pair-verify and the session, handed on to BouncyCastle.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace telbetia
{
    /// <summary>
    /// HKDF-SHA512, 32 bytes of output.
    /// </summary>
    internal static class Hkdf
    {
        public static byte[] DeriveKey(byte[] salt, byte[] info, byte[] secret)
        {
            var hkdf = new HkdfBytesGenerator(new Sha512Digest());
            hkdf.Init(new HkdfParameters(secret, salt, info));
            byte[] key = new byte[32];
            hkdf.GenerateBytes(key, 0, key.Length);
            return key;
        }
    }

    /// <summary>
    /// ChaCha20-Poly1305 with a 12-byte nonce and a 16-byte tag after the sealed text.
    /// </summary>
    internal static class ChaChaPoly
    {
        public static byte[] Seal(byte[] key, byte[] aad, byte[] plain, byte[] nonce)
        {
            return Run(true, key, aad, plain, nonce);
        }

        /// <summary>
        /// Opens sealed text; a tag that does not match throws InvalidCipherTextException.
        /// </summary>
        public static byte[] Open(byte[] key, byte[] aad, byte[] sealedText, byte[] nonce)
        {
            return Run(false, key, aad, sealedText, nonce);
        }

        private static byte[] Run(bool encrypt, byte[] key, byte[] aad, byte[] input, byte[] nonce)
        {
            var cipher = new ChaCha20Poly1305();
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, aad));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, length);
            return output;
        }
    }

    /// <summary>
    /// Ed25519. A private key is 64 bytes: the 32-byte seed, then the public key.
    /// </summary>
    internal static class Ed25519Operations
    {
        public static void Sign(byte[] signature, int signatureOffset, byte[] message, int messageOffset, int messageLength, byte[] privateKey, int privateKeyOffset)
        {
            Ed25519.Sign(privateKey, privateKeyOffset, privateKey, privateKeyOffset + KeyHelper.SeedSize, message, messageOffset, messageLength, signature, signatureOffset);
        }

        public static void CreateKeyPair(byte[] publicKey, int publicKeyOffset, byte[] privateKey, int privateKeyOffset, byte[] seed, int seedOffset)
        {
            Ed25519.GeneratePublicKey(seed, seedOffset, publicKey, publicKeyOffset);
            Buffer.BlockCopy(seed, seedOffset, privateKey, privateKeyOffset, KeyHelper.SeedSize);
            Buffer.BlockCopy(publicKey, publicKeyOffset, privateKey, privateKeyOffset + KeyHelper.SeedSize, KeyHelper.PublicKeySize);
        }

        /// <summary>
        /// Whether the signature over the whole message is the public key's.
        /// </summary>
        public static bool Verify(byte[] signature, byte[] message, byte[] publicKey)
        {
            return signature.Length == KeyHelper.SignatureSize && publicKey.Length == KeyHelper.PublicKeySize && Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }

    internal static class Hex
    {
        /// <summary>
        /// The bytes as lower-case hex, two characters each.
        /// </summary>
        public static string Encode(byte[] data)
        {
            var text = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                text.Append(b.ToString("x2"));
            }

            return text.ToString();
        }
    }
}
