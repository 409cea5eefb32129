/*
 * Tests how the vault stores note content: plain saves, encryption once a password is set,
 * locking, unlocking, password change, removal of encryption, and search. Content is read back in
 * two ways. Vault.GetContent gives the readable text, while Notes.GetAll exposes the stored form,
 * so the tests can check whether plain words appear in it. Each test saves content before or after
 * SetEncryptionPassword to cover both existing notes and new saves.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Notes.Tests
{
    public sealed class VaultTests : IDisposable
    {
        /// <summary>
        /// A JSON document of insert operations; the word "Secret" lets tests assert that stored
        /// ciphertext no longer contains the plain text.
        /// </summary>
        private const string Text = "{\"ops\":[{\"insert\":\"Secret plan\\n\"}]}";
        private readonly NotesHost _host = new NotesHost();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Two GUIDs give 32 bytes, which Base64 turns into a 44-character salt that is fresh on
        /// every call.
        /// </summary>
        private static string NewSalt() => Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());

        /// <summary>
        /// Creates a note and saves Text while no password exists, so the content starts out stored
        /// plain.
        /// </summary>
        private async Task<string> NoteWithText()
        {
            var note = await _host.Notes.Create("Plan");
            await _host.Vault.SetContent(note.Id, Text);
            return note.Id;
        }

        [Fact]
        public async Task Content_SavedAndReadPlain()
        {
            var id = await NoteWithText();

            Assert.Equal(Text, await _host.Vault.GetContent(id));
            var stored = Assert.Single(await _host.Notes.GetAll());
            Assert.False(stored.IsEncrypted);
            Assert.Equal(Text, stored.Content);
        }

        [Fact]
        public async Task SetPassword_EncryptsExistingNotesAndNewSaves()
        {
            var id = await NoteWithText();

            // The arguments are password, salt and verifier. Setting them encrypts the note saved
            // earlier and leaves the vault unlocked.
            await _host.Vault.SetEncryptionPassword("pw", NewSalt(), "verifier");

            Assert.True(await _host.Vault.IsVaultUnlocked());
            var stored = Assert.Single(await _host.Notes.GetAll());
            Assert.True(stored.IsEncrypted);
            Assert.DoesNotContain("Secret", stored.Content);
            Assert.Equal(Text, await _host.Vault.GetContent(id));

            // A save made after the password was set is also stored encrypted, yet still reads
            // back as plain text.
            await _host.Vault.SetContent(id, "{\"ops\":[{\"insert\":\"New\\n\"}]}");
            Assert.DoesNotContain("New", Assert.Single(await _host.Notes.GetAll()).Content);
            Assert.Equal("{\"ops\":[{\"insert\":\"New\\n\"}]}", await _host.Vault.GetContent(id));
        }

        [Fact]
        public async Task Lock_HidesContentAndRefusesSaves_UntilRightPassword()
        {
            var id = await NoteWithText();
            await _host.Vault.SetEncryptionPassword("pw", NewSalt(), "verifier");

            await _host.Vault.Lock();

            Assert.False(await _host.Vault.IsVaultUnlocked());
            // While locked, reading content returns an empty string rather than throwing, whereas
            // saving throws.
            Assert.Equal(string.Empty, await _host.Vault.GetContent(id));
            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => _host.Vault.SetContent(id, "{}"));

            // A wrong password returns false and leaves the vault locked.
            Assert.False(await _host.Vault.Unlock("wrong"));
            Assert.False(await _host.Vault.IsVaultUnlocked());

            Assert.True(await _host.Vault.Unlock("pw"));
            Assert.Equal(Text, await _host.Vault.GetContent(id));
        }

        [Fact]
        public async Task ChangePassword_ReencryptsUnderTheNewPassword()
        {
            await _host.Vault.SetEncryptionPassword("pw", NewSalt(), "verifier");
            // A wrong current password is refused even while no note is encrypted yet.
            await Assert.ThrowsAnyAsync<Exception>(() => _host.Vault.ChangeEncryptionPassword("wrong", "pw2", NewSalt(), "verifier2"));
            var id = await NoteWithText();
            // The stored ciphertext from before the change, used to show that re-encryption
            // altered it.
            var before = Assert.Single(await _host.Notes.GetAll()).Content;

            await _host.Vault.ChangeEncryptionPassword("pw", "pw2", NewSalt(), "verifier2");
            // Locking first makes the Unlock calls below actually test which password is now
            // accepted.
            await _host.Vault.Lock();

            Assert.NotEqual(before, Assert.Single(await _host.Notes.GetAll()).Content);
            Assert.False(await _host.Vault.Unlock("pw"));
            Assert.True(await _host.Vault.Unlock("pw2"));
            Assert.Equal(Text, await _host.Vault.GetContent(id));
        }

        [Fact]
        public async Task RemoveEncryption_NeedsTheRightPasswordAndStoresNotesPlain()
        {
            await _host.Vault.SetEncryptionPassword("pw", NewSalt(), "verifier");
            // A wrong password is refused even while no note is encrypted yet.
            await Assert.ThrowsAnyAsync<CryptographicException>(() => _host.Vault.RemoveEncryption("wrong"));
            var id = await NoteWithText();

            // With a note now encrypted, a wrong password still throws and the note stays
            // encrypted.
            await Assert.ThrowsAnyAsync<CryptographicException>(() => _host.Vault.RemoveEncryption("wrong"));
            Assert.True(Assert.Single(await _host.Notes.GetAll()).IsEncrypted);

            await _host.Vault.RemoveEncryption("pw");

            var stored = Assert.Single(await _host.Notes.GetAll());
            Assert.False(stored.IsEncrypted);
            Assert.Equal(Text, stored.Content);
            // After removal the vault reports locked and the old password no longer unlocks it,
            // yet saves succeed and are stored plain.
            Assert.False(await _host.Vault.IsVaultUnlocked());
            Assert.False(await _host.Vault.Unlock("pw"));
            await _host.Vault.SetContent(id, "{}");
            Assert.Equal("{}", Assert.Single(await _host.Notes.GetAll()).Content);
        }

        [Fact]
        public async Task Search_CountsMatchesInReadableNotes()
        {
            var apples = await _host.Notes.Create("Apples");
            // The second "APPLE" sits in a separate bold insert. Matching ignores case and spans
            // inserts, so this note counts 2 and "pear and apple" counts 1. The empty note has no
            // match and is absent.
            await _host.Vault.SetContent(apples.Id, "{\"ops\":[{\"insert\":\"Apple pie, \"},{\"insert\":\"APPLE\",\"attributes\":{\"bold\":true}},{\"insert\":\"\\n\"}]}");
            var pears = await _host.Notes.Create("Pears");
            await _host.Vault.SetContent(pears.Id, "{\"ops\":[{\"insert\":\"pear and apple\\n\"}]}");
            await _host.Notes.Create("Empty");

            var results = await _host.Vault.SearchNotes("aPPle");

            // Results are sorted by name because the test does not rely on their order.
            Assert.Equal(new[] { ("Apples", 2), ("Pears", 1) }, results.Select(r => (r.Note.Name, r.MatchCount)).OrderBy(r => r.Name));
            // Search results carry note metadata only, with Content left null.
            Assert.All(results, r => Assert.Null(r.Note.Content));
            // A whitespace-only query returns no results.
            Assert.Empty(await _host.Vault.SearchNotes("  "));

            await _host.Vault.SetEncryptionPassword("pw", NewSalt(), "verifier");
            // While unlocked, encrypted notes remain searchable; once locked, nothing matches.
            Assert.Equal(2, (await _host.Vault.SearchNotes("apple")).Count);
            await _host.Vault.Lock();
            Assert.Empty(await _host.Vault.SearchNotes("apple"));
        }
    }
}
