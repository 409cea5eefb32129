/*
 * Autofac module that maps each request-service interface to its implementation. Every
 * registration is single-instance, so each resolve of an interface returns the same object for the
 * container's lifetime. The using aliases bind three implementation names to the Implementation
 * namespace.
 */
using Ixvanix.Requests.Requests;
using Ixvanix.Requests.Requests.Implementation;
using Autofac;
using ChromeNotificationRequestsService = Ixvanix.Requests.Requests.Implementation.ChromeNotificationRequestsService;
using DataCleanUpRequestsService = Ixvanix.Requests.Requests.Implementation.DataCleanUpRequestsService;
using ErrorReportingRequestsService = Ixvanix.Requests.Requests.Implementation.ErrorReportingRequestsService;

namespace Ixvanix.Requests;

public class RequestsServiceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // NotesRequestsService and UserFeedbackRequestsService take an IMediator in their
        // constructors, so the container must also provide one. Otherwise resolving them fails.
        builder.RegisterType<NotesRequestsService>().As<INotesRequestsService>().SingleInstance();
        builder.RegisterType<NoteEncryptionRequestsService>().As<INoteEncryptionRequestsService>().SingleInstance();
        builder.RegisterType<UserFeedbackRequestsService>().As<IUserFeedbackRequestsService>().SingleInstance();
        builder.RegisterType<ErrorReportingRequestsService>().As<IErrorReportingRequestsService>().SingleInstance();
        builder.RegisterType<DataCleanUpRequestsService>().As<IDataCleanUpRequestsService>().SingleInstance();
        builder.RegisterType<ChromeNotificationRequestsService>().As<IChromeNotificationRequestsService>().SingleInstance();
    }
}
