/*
 * Serializes exported notes to a JSON document and reads them back, optionally sealing the note
 * list with a password. Without a password the notes array sits in the root object; with one,
 * Write wraps the array with format and version, encrypts it through NoteCrypto under keys derived
 * from the password and a fresh salt, and stores the Argon2id parameters beside the ciphertext.
 * Read and IsEncrypted both go through ReadRoot, which checks size, encoding, format and version
 * first. Rejections surface as BelratorFileException with a BelratorFileError, so callers can tell
 * unknown, damaged, too large, newer, password-missing and wrong-password files apart.
 */
using Ixvanix.Common;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixvanix.Notes.ImportExport
{
    public static class BelratorFile
    {
        /// <summary>
        /// Written into every file; ReadRoot accepts versions 2 through this value and reports
        /// higher ones as NewerVersion.
        /// </summary>
        public const int CurrentVersion = 2;
        /// <summary>
        /// Checked in ReadRoot before any decoding, and reported as TooLarge.
        /// </summary>
        public const long MaxFileBytes = 268435456L;

        private const string CipherName = "CIPHER_NAME";
        private const string KeyContext = "KEY_CONTEXT";

        public const string JsonEntryName = "notes.json";

        /// <summary>
        /// A path without an extension gets ".belrator"; any other path is kept as given.
        /// </summary>
        public static string ToZipPath(string path)
        {
            return string.IsNullOrEmpty(Path.GetExtension(path)) ? path + ".belrator" : path;
        }

        /// <summary>
        /// True when the first four bytes are the ZIP local file signature; null or shorter arrays
        /// return false without indexing.
        /// </summary>
        public static bool IsLegacyArchive(byte[] bytes)
        {
            return bytes != null && bytes.Length >= 4
                && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4;
        }

        public static bool IsEncrypted(byte[] bytes)
        {
            // Throws BelratorFileException for anything ReadRoot rejects; a missing or non-true flag
            // counts as not encrypted.
            return ReadRoot(bytes).Value<bool?>("encrypted") == true;
        }

        /// <summary>
        /// Returns UTF-8 bytes without a byte order mark; exportedUtc goes through ToUniversalTime,
        /// so a value of Unspecified kind is treated as local time.
        /// </summary>
        public static byte[] Write(IList<NoteExportItem> notes, string password, DateTime exportedUtc)
        {
            if (notes == null) throw new ArgumentNullException(nameof(notes));

            var root = new JObject
            {
                ["format"] = "belrator",
                ["version"] = CurrentVersion,
                ["app"] = "APP_NAME",
                ["exported"] = exportedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
            };

            var payload = new JArray();
            foreach (var n in notes) payload.Add(NoteToToken(n));

            if (string.IsNullOrEmpty(password))
            {
                root["encrypted"] = false;
                root["notes"] = payload;
                return new UTF8Encoding(false).GetBytes(root.ToString(Formatting.Indented));
            }

            // A new 32-byte salt per encrypted export gives different keys for the same password
            // each time; the salt is stored as base64 in the kdf block so Read can derive the same
            // keys again.
            var salt = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);

            // The inner wrapper repeats format and version so that, after decryption, Read can
            // confirm the plaintext belongs to this format and matches the outer version field.
            var wrapper = new JObject
            {
                ["format"] = "belrator",
                ["version"] = CurrentVersion,
                ["notes"] = payload
            };
            // Arguments are time cost 3, memory 65536 KiB and parallelism 2, the same values
            // recorded in the kdf block below; Read derives keys from what the file records, so
            // these two places must stay in step.
            var keys = NoteCrypto.DeriveKeys(KeyContext, password, salt, 3, 65536, 2);
            var encKey = keys.Item1;
            var macKey = keys.Item2;
            try
            {
                root["encrypted"] = true;
                root["kdf"] = new JObject
                {
                    ["name"] = "Argon2id",
                    ["m"] = 65536,
                    ["t"] = 3,
                    ["p"] = 2,
                    ["salt"] = Convert.ToBase64String(salt)
                };
                root["cipher"] = CipherName;
                root["data"] = NoteCrypto.Encrypt(encKey, macKey, wrapper.ToString(Formatting.None));
            }
            finally
            {
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
            return new UTF8Encoding(false).GetBytes(root.ToString(Formatting.Indented));
        }

        public static List<NoteExportItem> Read(byte[] bytes, string password)
        {
            var root = ReadRoot(bytes);
            // Any value other than a literal true, including a missing flag, is read as a plain
            // file with its notes in the root, and the password is then ignored.
            if (root.Value<bool?>("encrypted") != true)
                return ReadNoteArray(root["notes"]);

            if (string.IsNullOrEmpty(password))
                throw new BelratorFileException(BelratorFileError.PasswordRequired);

            // An encrypted root missing kdf or data, or naming another KDF or cipher, is treated
            // as Damaged rather than as a password problem.
            var kdf = root["kdf"] as JObject;
            var dataStr = root.Value<string>("data");
            if (kdf == null || dataStr == null
                || !string.Equals(kdf.Value<string>("name"), "Argon2id", StringComparison.Ordinal)
                || !string.Equals(root.Value<string>("cipher"), CipherName, StringComparison.Ordinal))
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }

            // KDF parameters come from the file, so each is bounded before use; for example, an m
            // of 4096 throws Damaged because it is below 8192, while the 65536 that Write stores
            // passes.
            var memoryKiB = InRange(kdf, "m", 8192, 1048576);
            var iterations = InRange(kdf, "t", 1, 10);
            var parallelism = InRange(kdf, "p", 1, 16);
            var salt = DecodeBase64(kdf.Value<string>("salt"));
            // The 32-byte salt from Write falls inside 16..64; a missing salt decodes to zero
            // bytes and is rejected here.
            if (salt.Length < 16 || salt.Length > 64)
                throw new BelratorFileException(BelratorFileError.Damaged);

            var keys = NoteCrypto.DeriveKeys(KeyContext, password, salt, iterations, memoryKiB, parallelism);
            var encKey = keys.Item1;
            var macKey = keys.Item2;
            string json;
            try
            {
                json = NoteCrypto.Decrypt(encKey, macKey, dataStr);
            }
            catch (FormatException)
            {
                // A FormatException means the data string itself is malformed, so the file counts
                // as Damaged.
                throw new BelratorFileException(BelratorFileError.Damaged);
            }
            catch (CryptographicException)
            {
                // This is the only path in the class that yields WrongPassword.
                throw new BelratorFileException(BelratorFileError.WrongPassword);
            }
            finally
            {
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }

            JObject wrapper;
            try
            {
                wrapper = JObject.Parse(json);
            }
            catch (JsonException)
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }
            // The decrypted wrapper must name the format and carry the same version as the outer
            // root, otherwise the file is Damaged.
            if (!string.Equals(wrapper.Value<string>("format"), "belrator", StringComparison.Ordinal)
                || wrapper.Value<int?>("version") != root.Value<int?>("version"))
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }
            return ReadNoteArray(wrapper["notes"]);
        }

        private static JObject ReadRoot(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                throw new BelratorFileException(BelratorFileError.NotABelratorFile);
            if (bytes.Length > MaxFileBytes)
                throw new BelratorFileException(BelratorFileError.TooLarge);

            JObject root;
            try
            {
                // The decoder throws on invalid UTF-8, and that is mapped to NotABelratorFile
                // below; GetString keeps a leading BOM as U+FEFF, which is why it is trimmed.
                var text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                // Anything not starting with an object brace after trimming a BOM and whitespace
                // is reported as NotABelratorFile, not Damaged.
                if (!text.StartsWith("{", StringComparison.Ordinal))
                    throw new BelratorFileException(BelratorFileError.NotABelratorFile);
                root = JObject.Parse(text);
            }
            catch (BelratorFileException)
            {
                // Rethrown unchanged so the NotABelratorFile raised above keeps its error.
                throw;
            }
            catch (Exception ex) when (ex is JsonException || ex is DecoderFallbackException)
            {
                throw new BelratorFileException(BelratorFileError.NotABelratorFile);
            }

            if (!string.Equals(root.Value<string>("format"), "belrator", StringComparison.Ordinal))
                throw new BelratorFileException(BelratorFileError.NotABelratorFile);

            int? version;
            // A version value that cannot convert to int is Damaged, not NotABelratorFile.
            try { version = root.Value<int?>("version"); }
            catch (Exception) { throw new BelratorFileException(BelratorFileError.Damaged); }
            // Files without a version or below version 2 are rejected as Damaged, so only
            // version 2 up to CurrentVersion is accepted.
            if (version is null || version < 2)
                throw new BelratorFileException(BelratorFileError.Damaged);
            // For example, version 3 under a CurrentVersion of 2 gets NewerVersion, while version
            // 1 was already rejected as Damaged.
            if (version > CurrentVersion)
                throw new BelratorFileException(BelratorFileError.NewerVersion);
            return root;
        }

        /// <summary>
        /// Null name and content are written as empty strings; Category is written as is, and dates
        /// pass through DateToString.
        /// </summary>
        private static JObject NoteToToken(NoteExportItem n)
        {
            return new JObject
            {
                ["name"] = n.Name ?? string.Empty,
                ["category"] = n.Category,
                ["created"] = DateToString(n.Created),
                ["updated"] = DateToString(n.Updated),
                ["starred"] = n.Starred,
                ["content"] = n.Content ?? string.Empty
            };
        }

        private static List<NoteExportItem> ReadNoteArray(JToken token)
        {
            // A missing or non-array notes value makes the whole file Damaged, and one bad entry
            // rejects the entire list rather than being skipped.
            var arr = token as JArray;
            if (arr == null)
                throw new BelratorFileException(BelratorFileError.Damaged);

            var list = new List<NoteExportItem>(arr.Count);
            try
            {
                foreach (var item in arr)
                {
                    var note = item as JObject;
                    if (note == null)
                        throw new BelratorFileException(BelratorFileError.Damaged);
                    var content = note.Value<string>("content") ?? string.Empty;
                    // Non-empty content must itself parse as JSON; a parse failure makes the whole
                    // file Damaged.
                    if (content.Length > 0) JToken.Parse(content);
                    list.Add(new NoteExportItem
                    {
                        Name = note.Value<string>("name") ?? string.Empty,
                        Category = note.Value<string>("category"),
                        Created = StringToDate(note.Value<string>("created")),
                        Updated = StringToDate(note.Value<string>("updated")),
                        Starred = note.Value<bool?>("starred") == true,
                        Content = content
                    });
                }
            }
            catch (BelratorFileException)
            {
                // The Damaged error for a non-object entry passes through unchanged; any other
                // exception, such as a field value that cannot convert or content that is not
                // JSON, becomes Damaged.
                throw;
            }
            catch (Exception)
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }
            return list;
        }

        private static string DateToString(DateTime value)
        {
            // The default DateTime is written as null, which StringToDate turns back into the
            // current time on import.
            return value == default(DateTime)
                ? null
                : value.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// RoundtripKind keeps the kind of values written in round-trip format; UTC results are
        /// converted to local time. Null or unparseable input yields DateTime.Now, so a note
        /// exported without dates is stamped with the import time.
        /// </summary>
        private static DateTime StringToDate(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out parsed))
            {
                return DateTime.Now;
            }
            return parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
        }

        /// <summary>
        /// Returns the integer at key only if it lies in min..max inclusive; missing, non-integer
        /// or out-of-range values throw Damaged.
        /// </summary>
        private static int InRange(JObject kdf, string key, int min, int max)
        {
            int? v;
            try { v = kdf.Value<int?>(key); }
            catch (Exception) { throw new BelratorFileException(BelratorFileError.Damaged); }
            if (v == null || v < min || v > max)
                throw new BelratorFileException(BelratorFileError.Damaged);
            return v.Value;
        }

        private static byte[] DecodeBase64(string value)
        {
            try
            {
                // A null value decodes as an empty string and gives an empty array, which callers
                // reject by its length; malformed base64 becomes Damaged.
                return Convert.FromBase64String(value ?? string.Empty);
            }
            catch (FormatException)
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }
        }
    }
}
