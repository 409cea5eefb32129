/*
 * Guards per-note encryption with a key pair held in memory: a password plus the stored salt
 * derives a cipher key and an HMAC key, which are kept only after they open the stored key canary.
 * Every public method other than the constructor and IsUnlocked first takes the single-slot
 * semaphore, so unlocking, locking, reading, writing, searching and password changes run one at a
 * time over the shared key fields. Reads and searches decrypt notes marked encrypted when keys are
 * held, and otherwise fall back to empty text or skip the note; writes encrypt when encryption is
 * enabled. Password operations rewrite every affected note, first computing all new contents in
 * memory and only then writing them through the storage service and updating the encryption
 * settings object.
 */
using Ixvanix.Common;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Models.Settings;
using Ixvanix.Notes.Extensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Services.Implementation
{
    public class NoteEncryptionService : INoteEncryptionService
    {
        private readonly IStorageService _storageService;

        private readonly ISettingService _settingService;

        /// <summary>
        /// Cipher key for note content; null whenever the service is locked and set only together
        /// with _hmacKey, so its null state alone decides IsUnlocked.
        /// </summary>
        private byte[] _encryptionKey;

        /// <summary>
        /// Authentication key paired with _encryptionKey; both come from one DeriveKeys call and
        /// are zeroed together by ClearKey.
        /// </summary>
        private byte[] _hmacKey;

        /// <summary>
        /// Single-slot semaphore serializing every public operation. It is not reentrant, so a
        /// method holding it must not call another public method of this class, or it would wait on
        /// itself forever; private helpers such as ClearKey rely on the caller already holding it.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public NoteEncryptionService(
            IStorageService storageService,
            ISettingService settingService
        )
        {
            _storageService = storageService;
            _settingService = settingService;
        }

        /// <summary>
        /// Read without the semaphore, so it reports the state at that moment, which may change
        /// right after it returns.
        /// </summary>
        public bool IsUnlocked => _encryptionKey != null;

        /// <summary>
        /// Returns false, leaving the current keys untouched, when encryption is disabled, the salt
        /// or canary is missing, or the password's keys fail to open the canary. On success the new
        /// pair replaces any previously held pair.
        /// </summary>
        public async Task<bool> Unlock(string password)
        {
            await _lock.WaitAsync();

            try
            {
                var settings = _settingService.GetSettings<SettingsEncryption>();

                if (
                    !settings.IsEnabled
                    || string.IsNullOrEmpty(settings.Salt)
                    || string.IsNullOrEmpty(settings.KeyCanary)
                )
                {
                    return false;
                }

                // An invalid Base64 salt throws FormatException here; the finally block still
                // releases the semaphore.
                var salt = Convert.FromBase64String(settings.Salt);

                var (chachaKey, hmacKey) = NoteCrypto.DeriveKeys(
                    password,
                    salt
                );

                // The canary opens only with keys from the correct password, so this check proves
                // the password without decrypting any note.
                if (
                    !NoteCrypto.VerifyDecryption(
                        chachaKey,
                        hmacKey,
                        settings.KeyCanary
                    )
                )
                {
                    // Rejected keys are zeroed before returning so the derived bytes do not remain
                    // in memory.
                    Array.Clear(chachaKey, 0, chachaKey.Length);
                    Array.Clear(hmacKey, 0, hmacKey.Length);

                    return false;
                }

                // Zeroes the old pair first, so unlocking twice leaves no stale key arrays behind.
                ClearKey();

                _encryptionKey = chachaKey;
                _hmacKey = hmacKey;

                return true;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Zeroes and drops the held keys; afterwards encrypted notes read as empty, and SetContent
        /// refuses to save while encryption is enabled.
        /// </summary>
        public async Task Lock()
        {
            await _lock.WaitAsync();

            try
            {
                ClearKey();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Returns the note text, or an empty string when the note does not exist, is encrypted
        /// while the service is locked, or fails to decrypt, so callers cannot tell these cases
        /// from a genuinely empty note.
        /// </summary>
        public async Task<string> GetContent(string noteId)
        {
            await _lock.WaitAsync();

            try
            {
                // Storage and crypto calls run on the thread pool while the semaphore is still
                // held, so the key fields cannot change during the read.
                return await Task.Run(() =>
                {
                    var note = _storageService.GetNote(noteId);

                    if (note == null)
                    {
                        return string.Empty;
                    }

                    // Plain notes are returned whether or not the service is unlocked.
                    if (!note.IsEncrypted)
                    {
                        return note.Content ?? string.Empty;
                    }

                    if (!IsUnlocked)
                    {
                        return string.Empty;
                    }

                    try
                    {
                        return NoteCrypto.Decrypt(
                            _encryptionKey,
                            _hmacKey,
                            note.Content
                        );
                    }
                    catch
                    {
                        // Any exception from Decrypt becomes empty text instead of reaching the
                        // caller.
                        return string.Empty;
                    }
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// The stored form follows the current settings, not the note's previous flag: enabled and
        /// unlocked encrypts, enabled and locked throws, disabled stores plain text. A missing note
        /// is ignored and null content is saved as an empty string.
        /// </summary>
        public async Task SetContent(string noteId, string content)
        {
            await _lock.WaitAsync();

            try
            {
                await Task.Run(() =>
                {
                    var note = _storageService.GetNote(noteId);

                    if (note == null)
                    {
                        return;
                    }

                    var settings = _settingService.GetSettings<SettingsEncryption>();

                    if (settings.IsEnabled && IsUnlocked)
                    {
                        note.Content = NoteCrypto.Encrypt(
                            _encryptionKey,
                            _hmacKey,
                            content ?? string.Empty
                        );

                        note.IsEncrypted = true;
                    }
                    else
                    {
                        // Example: IsEnabled true with no keys held reaches this throw before any
                        // field of the note is changed, so nothing is written.
                        if (settings.IsEnabled)
                        {
                            throw new InvalidOperationException(
                                "Cannot save encrypted note: encryption is locked."
                            );
                        }

                        note.Content = content ?? string.Empty;
                        note.IsEncrypted = false;
                    }

                    // Local time, the same clock the password operations use for their timestamps.
                    note.Updated = DateTime.Now;

                    _storageService.UpdateNote(note);
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Returns one result per note with a nonzero match count; blank or whitespace queries
        /// return an empty list without reading storage.
        /// </summary>
        public async Task<List<NoteSearchResult>> SearchNotes(string query)
        {
            await _lock.WaitAsync();

            try
            {
                return await Task.Run(() =>
                {
                    if (string.IsNullOrWhiteSpace(query))
                    {
                        return new List<NoteSearchResult>();
                    }

                    var allNotes = _storageService.GetNotes();

                    var results = new List<NoteSearchResult>();

                    foreach (var note in allNotes)
                    {
                        string searchableContent;

                        // Encrypted notes are skipped rather than failing the search when the
                        // service is locked or the content does not decrypt, so a locked search
                        // covers only plain notes.
                        if (note.IsEncrypted)
                        {
                            if (!IsUnlocked)
                            {
                                continue;
                            }

                            try
                            {
                                searchableContent = NoteCrypto.Decrypt(
                                    _encryptionKey,
                                    _hmacKey,
                                    note.Content
                                );
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        else
                        {
                            searchableContent = note.Content ?? string.Empty;
                        }

                        // The decrypted text stays local to this loop; the count is the only value
                        // derived from it.
                        var matchCount = TextSearch.CountOccurrences(
                            TextSearch.Normalize(searchableContent),
                            query
                        );

                        if (matchCount != 0)
                        {
                            // The result carries a copy of the note metadata without Content, so
                            // decrypted text never leaves the method.
                            results.Add(
                                new NoteSearchResult
                                {
                                    Note = new NoteItem
                                    {
                                        Id = note.Id,
                                        Name = note.Name,
                                        Category = note.Category,
                                        Created = note.Created,
                                        Updated = note.Updated,
                                        IsEncrypted = note.IsEncrypted,
                                    },

                                    MatchCount = matchCount,
                                }
                            );
                        }
                    }

                    return results;
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Turns encryption on: encrypts every note not yet marked encrypted with keys from the new
        /// password and salt, stores the salt, verifier and a fresh canary, and keeps the new keys
        /// so the service ends up unlocked. Notes already marked encrypted are left untouched.
        /// </summary>
        public async Task SetPassword(
            string newPassword,
            string newSalt,
            string newPasswordVerifier
        )
        {
            await _lock.WaitAsync();

            try
            {
                await Task.Run(() =>
                {
                    if (
                        string.IsNullOrEmpty(newSalt)
                        || string.IsNullOrEmpty(newPasswordVerifier)
                    )
                    {
                        throw new Exception("Salt and verifier are required");
                    }

                    // newSalt must be Base64; a FormatException here occurs before any note is
                    // read.
                    var newSaltBytes = Convert.FromBase64String(newSalt);

                    var (newChachaKey, newHmacKey) = NoteCrypto.DeriveKeys(
                        newPassword,
                        newSaltBytes
                    );

                    var allNotes = _storageService.GetNotes();

                    var updatedNotes =
                        new List<(
                            NoteItem note,
                            string encryptedContent
                        )>();

                    // One timestamp shared by every note changed in this call.
                    var timestamp = DateTime.Now;

                    // The first pass only computes ciphertexts, so if Encrypt throws for any note,
                    // no note has been written yet.
                    foreach (var note in allNotes)
                    {
                        if (!note.IsEncrypted)
                        {
                            var encryptedContent = NoteCrypto.Encrypt(
                                newChachaKey,
                                newHmacKey,
                                note.Content ?? string.Empty
                            );

                            updatedNotes.Add((note, encryptedContent));
                        }
                    }

                    // The second pass writes the prepared contents one note at a time.
                    foreach (var (note, encryptedContent) in updatedNotes)
                    {
                        note.Content = encryptedContent;
                        note.IsEncrypted = true;
                        note.Updated = timestamp;

                        _storageService.UpdateNote(note);
                    }

                    var settings = _settingService.GetSettings<SettingsEncryption>();

                    settings.Salt = newSalt;
                    settings.PasswordVerifier = newPasswordVerifier;
                    // The canary comes from the keys alone and is what Unlock, ChangePassword and
                    // RemoveEncryption later check a password against.
                    settings.KeyCanary = NoteCrypto.Encrypt(
                        newChachaKey,
                        newHmacKey
                    );
                    settings.IsEnabled = true;

                    // Any previously held pair is zeroed before the new keys take over.
                    ClearKey();

                    _encryptionKey = newChachaKey;
                    _hmacKey = newHmacKey;
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Re-encrypts every encrypted note from keys of the current password to keys of the new
        /// password and salt; plain notes stay as they are. Example: with three notes of which two
        /// are encrypted, the list gets two entries and only those two are written.
        /// </summary>
        public async Task ChangePassword(
            string currentPassword,
            string newPassword,
            string newSalt,
            string newPasswordVerifier
        )
        {
            await _lock.WaitAsync();

            try
            {
                await Task.Run(() =>
                {
                    if (
                        string.IsNullOrEmpty(newSalt)
                        || string.IsNullOrEmpty(newPasswordVerifier)
                    )
                    {
                        throw new Exception("New salt and verifier are required");
                    }

                    var settings = _settingService.GetSettings<SettingsEncryption>();

                    if (!settings.IsEnabled || string.IsNullOrEmpty(settings.Salt))
                    {
                        throw new Exception("Encryption must be enabled to change password");
                    }

                    // Both key pairs are derived before the try block, so the finally below can
                    // zero the current pair; the new pair becomes the session keys on success.
                    var currentSaltBytes = Convert.FromBase64String(settings.Salt);

                    var (currentChachaKey, currentHmacKey) = NoteCrypto.DeriveKeys(
                        currentPassword,
                        currentSaltBytes
                    );

                    var newSaltBytes = Convert.FromBase64String(newSalt);

                    var (newChachaKey, newHmacKey) = NoteCrypto.DeriveKeys(
                        newPassword,
                        newSaltBytes
                    );

                    try
                    {
                        // The current password is checked against the canary before any note is
                        // read, so a wrong password is rejected even when no note is encrypted.
                        EnsureKeysOpenCanary(currentChachaKey, currentHmacKey, settings);

                        var allNotes = _storageService.GetNotes();

                        // This list holds the contents already re-encrypted under the new keys,
                        // not plaintext.
                        var decryptedNotes =
                            new List<(
                                NoteItem note,
                                string encryptedContent
                            )>();

                        var timestamp = DateTime.Now;

                        foreach (var note in allNotes)
                        {
                            if (note.IsEncrypted)
                            {
                                // If any note fails to decrypt, the exception leaves the loop
                                // before any write, so storage and settings stay as they were.
                                var decryptedContent = NoteCrypto.Decrypt(
                                    currentChachaKey,
                                    currentHmacKey,
                                    note.Content
                                );

                                var newEncryptedContent = NoteCrypto.Encrypt(
                                    newChachaKey,
                                    newHmacKey,
                                    decryptedContent
                                );

                                decryptedNotes.Add(
                                    (note, newEncryptedContent)
                                );
                            }
                        }

                        var newKeyCanary = NoteCrypto.Encrypt(
                            newChachaKey,
                            newHmacKey
                        );

                        // The pending salt and canary are recorded before the note writes, so if
                        // the writes stop partway the settings still name the new salt and canary
                        // alongside the old ones.
                        settings.PendingSalt = newSalt;
                        settings.PendingKeyCanary = newKeyCanary;

                        foreach (var (note, encryptedContent) in decryptedNotes)
                        {
                            note.Content = encryptedContent;
                            note.Updated = timestamp;
                            _storageService.UpdateNote(note);
                        }

                        // Once every note is written, the new values become current and the
                        // pending fields are cleared.
                        settings.Salt = newSalt;
                        settings.PasswordVerifier = newPasswordVerifier;
                        settings.KeyCanary = newKeyCanary;
                        settings.PendingSalt = null;
                        settings.PendingKeyCanary = null;

                        ClearKey();

                        _encryptionKey = newChachaKey;
                        _hmacKey = newHmacKey;
                    }
                    finally
                    {
                        // Zeroing runs whether the change succeeded or threw, including for a
                        // wrong current password.
                        Array.Clear(currentChachaKey, 0, currentChachaKey.Length);
                        Array.Clear(currentHmacKey, 0, currentHmacKey.Length);
                    }
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Decrypts every encrypted note back to plain text with keys from the current password,
        /// then clears the salt, verifier and canary and disables encryption. Throws if encryption
        /// is not enabled or the password fails the canary check.
        /// </summary>
        public async Task RemoveEncryption(string currentPassword)
        {
            await _lock.WaitAsync();

            try
            {
                await Task.Run(() =>
                {
                    var settings = _settingService.GetSettings<SettingsEncryption>();

                    if (!settings.IsEnabled || string.IsNullOrEmpty(settings.Salt))
                    {
                        throw new Exception("Encryption is not enabled");
                    }

                    var saltBytes = Convert.FromBase64String(settings.Salt);

                    var (chachaKey, hmacKey) = NoteCrypto.DeriveKeys(
                        currentPassword,
                        saltBytes
                    );

                    try
                    {
                        // The canary refuses a wrong password even when no note is encrypted.
                        EnsureKeysOpenCanary(chachaKey, hmacKey, settings);

                        var allNotes = _storageService.GetNotes();

                        // As in ChangePassword, all plaintexts are prepared before any write, so
                        // one failing note stops the whole removal.
                        var decryptedNotes = new List<(NoteItem note, string content)>();

                        var timestamp = DateTime.Now;

                        foreach (var note in allNotes)
                        {
                            if (note.IsEncrypted)
                            {
                                var decryptedContent = NoteCrypto.Decrypt(
                                    chachaKey,
                                    hmacKey,
                                    note.Content
                                );

                                decryptedNotes.Add((note, decryptedContent));
                            }
                        }

                        // Marks the removal as in progress for the span of the note writes; it is
                        // reset only after every note is written.
                        settings.PendingRemoval = true;

                        foreach (var (note, decryptedContent) in decryptedNotes)
                        {
                            note.Content = decryptedContent;
                            note.IsEncrypted = false;
                            note.Updated = timestamp;
                            _storageService.UpdateNote(note);
                        }

                        settings.Salt = null;
                        settings.PasswordVerifier = null;
                        settings.KeyCanary = null;
                        settings.IsEnabled = false;
                        settings.PendingRemoval = false;
                    }
                    finally
                    {
                        // The keys derived here are zeroed on success and on failure alike.
                        Array.Clear(chachaKey, 0, chachaKey.Length);
                        Array.Clear(hmacKey, 0, hmacKey.Length);
                    }

                    // Reached only when removal completed; the session keys are dropped too, so
                    // IsUnlocked becomes false.
                    ClearKey();
                });
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Throws when the keys derived from the current password do not open the stored canary,
        /// so a wrong password is refused before any note is read. A missing canary never opens.
        /// </summary>
        private static void EnsureKeysOpenCanary(byte[] chachaKey, byte[] hmacKey, SettingsEncryption settings)
        {
            if (!NoteCrypto.VerifyDecryption(chachaKey, hmacKey, settings.KeyCanary))
            {
                // CryptographicException separates a wrong password from the plain Exception
                // thrown for missing inputs or settings.
                throw new System.Security.Cryptography.CryptographicException("Current password is incorrect");
            }
        }

        /// <summary>
        /// Zeroes each held key array before dropping the reference, so IsUnlocked turns false and
        /// no key bytes stay in the discarded arrays. It takes no lock itself and is called only
        /// from methods that hold the semaphore.
        /// </summary>
        private void ClearKey()
        {
            if (_encryptionKey != null)
            {
                Array.Clear(_encryptionKey, 0, _encryptionKey.Length);
                _encryptionKey = null;
            }

            if (_hmacKey != null)
            {
                Array.Clear(_hmacKey, 0, _hmacKey.Length);
                _hmacKey = null;
            }
        }
    }
}
