/*
 * Round-trips notes through export files, with a NotesHost per test so each test has its own
 * container and data folder. ExportTwoNotes creates a starred note with content and a category
 * plus a blank note, then exports both, optionally with a password. The tests preview and import
 * such files and check which BelratorFileError each kind of bad file raises: a missing or wrong
 * password, a truncated file, unrelated text, a newer version or note content that is not JSON.
 * One test turns the note vault on before importing to show the imported notes are stored
 * encrypted.
 */
using Ixvanix.Models.Models;
using Ixvanix.Requests.Notifications.Notes;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Notes.Tests
{
    public sealed class ExportImportTests : IDisposable
    {
        /// <summary>
        /// Note content is a JSON document, here holding a single insert op.
        /// </summary>
        private const string Text = "{\"ops\":[{\"insert\":\"Call Bob\\n\"}]}";
        /// <summary>
        /// Each test instance owns a host and disposes it afterwards, so notes never carry over
        /// between tests.
        /// </summary>
        private readonly NotesHost _host = new NotesHost();

        public void Dispose() => _host.Dispose();

        private async Task<string> ExportTwoNotes(string password)
        {
            // Created with a name and a category; the blank note below is given a name only.
            var todo = await _host.Notes.Create("Todo", "Work");
            await _host.Vault.SetContent(todo.Id, Text);
            await _host.Notes.ToggleStar(todo.Id);
            await _host.Notes.Create("Blank");
            var path = _host.PathOf("notes.belrator");
            // A null password writes an unencrypted export.
            await _host.Notes.Export(path, password);
            return path;
        }

        private static async Task<BelratorFileError> ErrorOf(Func<Task> action)
        {
            // Only BelratorFileException is accepted; its Error value tells the failure kinds
            // apart.
            return (await Assert.ThrowsAsync<BelratorFileException>(action)).Error;
        }

        [Fact]
        public async Task Export_Preview_Import_WithoutPassword()
        {
            var path = await ExportTwoNotes(null);

            Assert.False(await _host.Notes.IsExportEncrypted(path));
            var preview = await _host.Notes.GetExportPreview(path, null);
            var todo = preview.Single(n => n.Name == "Todo");
            Assert.Equal(("Work", true, Text), (todo.Category, todo.Starred, todo.Content));
            // The preview reads both notes without importing either of them.
            Assert.Equal(2, preview.Count);

            // Only the listed names are imported, into the given category, so the count is 1.
            var count = await _host.Notes.Import(path, null, new[] { "Todo" }, "Imported");

            Assert.Equal(1, count);
            var imported = (await _host.Notes.GetAll()).Single(n => n.Category == "Imported");
            Assert.Equal(("Todo", true), (imported.Name, imported.IsStarred));
            Assert.Equal(Text, await _host.Vault.GetContent(imported.Id));
            // Import pushes the same triggers that creating and starring a note do; WaitFor gives
            // each up to five seconds.
            _host.WaitFor<NoteCreated>(n => n.Id == imported.Id);
            Assert.True(_host.WaitFor<NoteStarToggled>(n => n.Id == imported.Id).IsStarred);
        }

        [Fact]
        public async Task Export_WithPassword_NeedsTheRightPassword()
        {
            var path = await ExportTwoNotes("secret");

            Assert.True(await _host.Notes.IsExportEncrypted(path));
            // Giving no password and giving the wrong one are reported as different errors.
            Assert.Equal(BelratorFileError.PasswordRequired, await ErrorOf(() => _host.Notes.GetExportPreview(path, null)));
            Assert.Equal(BelratorFileError.WrongPassword, await ErrorOf(() => _host.Notes.GetExportPreview(path, "guess")));
            Assert.Equal(Text, (await _host.Notes.GetExportPreview(path, "secret")).Single(n => n.Name == "Todo").Content);

            // With no name filter both notes are imported, which together with the two originals
            // makes four.
            Assert.Equal(2, await _host.Notes.Import(path, "secret"));
            Assert.Equal(4, (await _host.Notes.GetAll()).Count);
        }

        [Fact]
        public async Task Import_WhileVaultIsOn_StoresNotesEncrypted()
        {
            var path = await ExportTwoNotes(null);
            // Turns the vault on before the import, so the notes pass through it.
            await _host.Vault.SetEncryptionPassword("pw", Convert.ToBase64String(new byte[32]), "verifier");

            Assert.Equal(2, await _host.Notes.Import(path, null, null, "Imported"));

            var imported = (await _host.Notes.GetAll()).Where(n => n.Category == "Imported").ToList();
            Assert.All(imported, n => Assert.True(n.IsEncrypted));
            // GetContent returns the plain text, so it matches the original content.
            Assert.Equal(Text, await _host.Vault.GetContent(imported.Single(n => n.Name == "Todo").Id));
        }

        [Fact]
        public async Task DamagedExport_IsReportedDamaged()
        {
            var path = await ExportTwoNotes(null);
            var bytes = File.ReadAllBytes(path);
            // Keeps only the first half of the bytes, so the file starts out like an export but
            // cannot be read in full.
            File.WriteAllBytes(path, bytes.Take(bytes.Length / 2).ToArray());

            Assert.Equal(BelratorFileError.Damaged, await ErrorOf(() => _host.Notes.GetExportPreview(path, null)));
        }

        [Fact]
        public async Task NonExportFile_IsReportedNotABelratorFile()
        {
            var path = _host.PathOf("readme.txt");
            File.WriteAllText(path, "just some text");

            Assert.Equal(BelratorFileError.NotABelratorFile, await ErrorOf(() => _host.Notes.GetExportPreview(path, null)));
            Assert.Equal(BelratorFileError.NotABelratorFile, await ErrorOf(() => _host.Notes.IsExportEncrypted(path)));
        }

        [Fact]
        public async Task JsonExport_IsReadAndItsVersionChecked()
        {
            var path = _host.PathOf("notes.belrator");
            // A hand-written version 2 JSON export saved with a UTF-8 byte-order mark, which the
            // reader must accept.
            File.WriteAllText(path, "{\"format\":\"belrator\",\"version\":2,\"encrypted\":false,\"notes\":[{\"name\":\"Json note\",\"starred\":true,\"content\":\"{\\\"ops\\\":[]}\"}]}", new UTF8Encoding(true));

            Assert.False(await _host.Notes.IsExportEncrypted(path));
            var note = Assert.Single(await _host.Notes.GetExportPreview(path, null));
            Assert.Equal(("Json note", true, "{\"ops\":[]}"), (note.Name, note.Starred, note.Content));

            // Version 3 is rejected as newer than the reader supports.
            File.WriteAllText(path, "{\"format\":\"belrator\",\"version\":3,\"notes\":[]}");
            Assert.Equal(BelratorFileError.NewerVersion, await ErrorOf(() => _host.Notes.GetExportPreview(path, null)));
            // Content that is not JSON marks the file damaged even though its outer structure
            // parses.
            File.WriteAllText(path, "{\"format\":\"belrator\",\"version\":2,\"notes\":[{\"content\":\"not json\"}]}");
            Assert.Equal(BelratorFileError.Damaged, await ErrorOf(() => _host.Notes.GetExportPreview(path, null)));
        }
    }
}
