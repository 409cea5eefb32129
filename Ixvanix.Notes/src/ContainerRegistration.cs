/*
 * Registers the notes services with Autofac, mapping each concrete class to the interface that
 * callers resolve from the container.
 */
using Ixvanix.Common;
using Ixvanix.Notes.Services;
using Ixvanix.Notes.Services.Implementation;
using Autofac;

namespace Ixvanix.Notes
{
    public class ContainerRegistration : IServicesRegistration
    {
        public void Register(ContainerBuilder builder)
        {
            builder.RegisterType<NotesService>()
                .As<INotesService>();

            // SingleInstance makes the container share one encryption service, so locking it from
            // the AppLocked handler affects every consumer; the other two services get a new
            // instance per resolution.
            builder.RegisterType<NoteEncryptionService>()
                .As<INoteEncryptionService>()
                .SingleInstance();


            builder.RegisterType<NoteImportExportService>()
                .As<INoteImportExportService>();
        }
    }
}
