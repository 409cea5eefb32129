/*
 * Drives note creation, renaming, starring and deletion through a NotesHost. Each test checks two
 * things after every change: the notes returned by GetAll, and the notification pushed for it,
 * which WaitFor picks out by note id. xUnit builds a new class instance per test, so each test has
 * its own host, and Dispose releases it afterwards.
 */
using Ixvanix.Requests.Notifications.Notes;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Notes.Tests
{
    public sealed class NotesTests : IDisposable
    {
        /// <summary>
        /// A fresh host for each test, so the Assert.Single checks below see only the notes this
        /// test created.
        /// </summary>
        private readonly NotesHost _host = new NotesHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public async Task Create_Rename_Star_AreStoredAndPushed()
        {
            var dialog = Guid.NewGuid();
            // The dialog id is passed at creation and must come back unchanged as SourceDialogId
            // in the pushed notification.
            var note = await _host.Notes.Create("Groceries", "Home", dialog);

            var created = _host.WaitFor<NoteCreated>(n => n.Id == note.Id);
            // The tuple comparison checks name, category and dialog id in one assertion.
            Assert.Equal(("Groceries", "Home", dialog), (created.Name, created.Category, created.SourceDialogId));
            Assert.Equal(note.Id, Assert.Single(await _host.Notes.GetAll()).Id);

            await _host.Notes.Rename(note.Id, "Shopping", "Errands");
            var renamed = _host.WaitFor<NoteRenamed>(n => n.Id == note.Id);
            Assert.Equal(("Shopping", "Errands"), (renamed.Name, renamed.Category));

            // The first toggle sets IsStarred to true, and the second toggle at the end of the
            // test clears it again.
            await _host.Notes.ToggleStar(note.Id);
            Assert.True(_host.WaitFor<NoteStarToggled>(n => n.Id == note.Id).IsStarred);

            // Reading back after the pushes shows that rename and star were also persisted, not
            // only announced.
            var stored = Assert.Single(await _host.Notes.GetAll());
            Assert.Equal(("Shopping", "Errands", true), (stored.Name, stored.Category, stored.IsStarred));

            await _host.Notes.ToggleStar(note.Id);
            Assert.False(Assert.Single(await _host.Notes.GetAll()).IsStarred);
        }

        [Fact]
        public async Task Delete_RemovesNoteAndPushesItsName()
        {
            // A second note lets the test show that Delete removes only the targeted note.
            var keep = await _host.Notes.Create("Keep");
            var note = await _host.Notes.Create("Old plan");

            await _host.Notes.Delete(note.Id);

            var deleted = _host.WaitFor<NoteDeleted>(n => n.Id == note.Id);
            // The deletion notification still carries the name, even though the note is no longer
            // stored.
            Assert.Equal("Old plan", deleted.Name);
            Assert.Equal(keep.Id, Assert.Single(await _host.Notes.GetAll()).Id);
        }
    }
}
