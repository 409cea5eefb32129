/*
 * Reacts to the AppLocked notification, which MediatR routes to this handler, by locking note
 * encryption.
 */
using Ixvanix.Notes.Services;
using Ixvanix.Requests.Notifications.Encryption;
using MediatR;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Handlers
{
    public class NoteEncryptionNotificationHandlers : INotificationHandler<AppLocked>
    {
        private readonly INoteEncryptionService _noteEncryptionService;

        public NoteEncryptionNotificationHandlers(
            INoteEncryptionService noteEncryptionService
        )
        {
            _noteEncryptionService = noteEncryptionService;
        }

        /// <summary>
        /// Returns the Lock task directly instead of awaiting it, so the publisher waits on the
        /// lock itself; the cancellation token is not passed on.
        /// </summary>
        public Task Handle(AppLocked notification, CancellationToken cancellationToken)
        {
            return _noteEncryptionService.Lock();
        }
    }
}
