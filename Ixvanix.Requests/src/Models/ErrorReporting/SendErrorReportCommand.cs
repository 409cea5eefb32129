/*
 * Response-less MediatR request pairing a description text with an in-memory log stream.
 */
using MediatR;
using System.IO;

namespace Ixvanix.Requests.Models.ErrorReporting;

public class SendErrorReportCommand : IRequest
{
  public string Description { get; set; }
  public MemoryStream LogStream { get; set; }
}
