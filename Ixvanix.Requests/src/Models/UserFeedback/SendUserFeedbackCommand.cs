/*
 * Response-less MediatR command with three optional int ratings, each null unless set, and a
 * message string.
 */
using MediatR;

namespace Ixvanix.Requests.Models.UserFeedback;

public class SendUserFeedbackCommand : IRequest
{
  public int? RatingDesign { get; set; }
  public int? RatingPerformance { get; set; }
  public int? RatingFunctionality { get; set; }
  public string Message { get; set; }
}
