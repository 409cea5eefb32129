/*
 * A call's description and log stream are wrapped in a SendErrorReportCommand and sent through the
 * inherited Mediator.
 */
using Ixvanix.Requests.Models.ErrorReporting;
using MediatR;
using System.IO;
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests.Implementation;

public class ErrorReportingRequestsService(IMediator mediator)
  : RequestServiceBase(mediator), IErrorReportingRequestsService
{
  public Task ReportError(string description, MemoryStream logStream)
  {
    // The same MemoryStream instance is handed on, not copied, so the caller should not dispose it
    // before the returned task completes.
    return Mediator.Send(
      new SendErrorReportCommand
      {
        Description = description,
        LogStream = logStream,
      });
  }
}
