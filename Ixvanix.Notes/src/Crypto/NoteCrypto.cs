/*
 * Derives two keys from a password and salt with Argon2id, then uses them to seal texts: Encrypt
 * draws a random nonce, encrypts with ChaCha20 under the first key, and appends an HMAC-SHA256 tag
 * made with the second. Decrypt checks that tag before decrypting anything. Encrypting the fixed
 * canary text and later passing it to VerifyDecryption tests whether a password re-derives the
 * same keys.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixvanix.Notes
{
    /// <summary>
    /// Argon2id key derivation and ChaCha20 encryption with an HMAC-SHA256 tag over nonce and
    /// ciphertext. Text is base64 of nonce (12) + ciphertext + tag (32). Returned keys are fresh
    /// 32-byte arrays owned (and cleared) by the caller.
    /// </summary>
    public static class NoteCrypto
    {
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 32;
        private const string VaultContext = "vault";
        /// <summary>
        /// Known plaintext sealed by the two-argument Encrypt; VerifyDecryption compares the
        /// decrypted text against it.
        /// </summary>
        private const string CanaryText = "canary";

        public static (byte[], byte[]) DeriveKeys(string password, byte[] salt)
        {
            // Default cost: 3 passes over 65536 KiB (64 MiB) with 2 lanes, and "vault" as Argon2
            // associated data; changing any value gives different keys for the same password and
            // salt, so stored data would no longer open.
            return DeriveKeys(VaultContext, password, salt, 3, 65536, 2);
        }

        public static (byte[], byte[]) DeriveKeys(string context, string password, byte[] salt, int iterations, int memoryKiB, int parallelism)
        {
            var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
                .WithVersion(Argon2Parameters.Version13)
                .WithIterations(iterations)
                .WithMemoryAsKB(memoryKiB)
                .WithParallelism(parallelism)
                .WithSalt(salt)
                .WithAdditional(Encoding.UTF8.GetBytes(context))
                .Build();
            var generator = new Argon2BytesGenerator();
            generator.Init(parameters);
            // One 64-byte output is split: bytes 0–31 become the encryption key and bytes 32–63
            // the MAC key.
            var output = new byte[KeySize * 2];
            // A null password is hashed as the empty string.
            var passwordBytes = Encoding.UTF8.GetBytes(password ?? string.Empty);
            try
            {
                generator.GenerateBytes(passwordBytes, output);
                var encKey = new byte[KeySize];
                var macKey = new byte[KeySize];
                Buffer.BlockCopy(output, 0, encKey, 0, KeySize);
                Buffer.BlockCopy(output, KeySize, macKey, 0, KeySize);
                return (encKey, macKey);
            }
            finally
            {
                // Runs whether derivation succeeds or throws; only the returned copies survive.
                Array.Clear(output, 0, output.Length);
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
            }
        }

        public static string Encrypt(byte[] encKey, byte[] macKey)
        {
            return Encrypt(encKey, macKey, CanaryText);
        }

        public static string Encrypt(byte[] encKey, byte[] macKey, string plaintext)
        {
            var plain = Encoding.UTF8.GetBytes(plaintext ?? string.Empty);
            // Layout is built in place, e.g. a 6-byte plaintext gives 12 + 6 + 32 = 50 bytes,
            // which is 68 base64 characters.
            var result = new byte[NonceSize + plain.Length + TagSize];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(result, 0, NonceSize);
            // The nonce is copied out because the cipher takes it as a separate array.
            var nonce = Arrays.CopyOfRange(result, 0, NonceSize);
            Cipher(encKey, nonce, plain, 0, plain.Length, result, NonceSize);
            Array.Clear(plain, 0, plain.Length);
            // Clearing zeroes plain but keeps its Length, so in the example the tag covers bytes
            // 0–17, the nonce and ciphertext, and fills bytes 18–49.
            Tag(macKey, result, NonceSize + plain.Length, result, NonceSize + plain.Length);
            return Convert.ToBase64String(result);
        }

        public static string Decrypt(byte[] encKey, byte[] macKey, string data)
        {
            var bytes = Convert.FromBase64String(data ?? string.Empty);
            // Null or empty input decodes to zero bytes and fails here; malformed base64 already
            // throws FormatException from the decode.
            if (bytes.Length < NonceSize + TagSize)
                throw new FormatException("Encrypted data is too short.");
            var length = bytes.Length - NonceSize - TagSize;
            var tag = new byte[TagSize];
            // The tag is recomputed over nonce and ciphertext and compared in constant time before
            // any decryption, so wrong keys or altered data never produce plaintext.
            Tag(macKey, bytes, NonceSize + length, tag, 0);
            if (!Arrays.FixedTimeEquals(TagSize, tag, 0, bytes, NonceSize + length))
                throw new CryptographicException("Authentication tag mismatch.");
            var plain = new byte[length];
            // ChaCha20 XORs a keystream, so the same Cipher call that encrypted also decrypts.
            Cipher(encKey, Arrays.CopyOfRange(bytes, 0, NonceSize), bytes, NonceSize, length, plain, 0);
            try
            {
                return Encoding.UTF8.GetString(plain);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        public static bool VerifyDecryption(byte[] encKey, byte[] macKey, string canary)
        {
            try
            {
                // A wrong password yields keys that fail the tag check and throw; that and
                // malformed input both come back as false.
                return Decrypt(encKey, macKey, canary) == CanaryText;
            }
            catch
            {
                return false;
            }
        }

        private static void Cipher(byte[] key, byte[] nonce, byte[] input, int inOff, int length, byte[] output, int outOff)
        {
            var engine = new ChaCha7539Engine();
            // The 12-byte nonce matches the IV size of the RFC 7539 ChaCha20 variant this engine
            // implements.
            engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
            engine.ProcessBytes(input, inOff, length, output, outOff);
        }

        private static void Tag(byte[] macKey, byte[] input, int length, byte[] output, int outOff)
        {
            var hmac = new HMac(new Sha256Digest());
            hmac.Init(new KeyParameter(macKey));
            // Hashes input bytes 0 up to length, i.e. nonce plus ciphertext, never the tag slot
            // after them.
            hmac.BlockUpdate(input, 0, length);
            hmac.DoFinal(output, outOff);
        }
    }
}
