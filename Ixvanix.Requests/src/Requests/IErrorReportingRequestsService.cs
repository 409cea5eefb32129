/*
 * Contract for reporting an error as a description plus an in-memory log stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests;

public interface IErrorReportingRequestsService
{
    Task ReportError(string description, MemoryStream logStream);
}
