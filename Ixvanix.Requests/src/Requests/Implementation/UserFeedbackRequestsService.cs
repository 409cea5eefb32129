/*
 * Sends user feedback by wrapping the message and three nullable ratings in a
 * SendUserFeedbackCommand and passing it to the mediator.
 */
using System.Threading.Tasks;
using Ixvanix.Requests.Models.UserFeedback;
using MediatR;

namespace Ixvanix.Requests.Requests.Implementation;

public class UserFeedbackRequestsService : RequestServiceBase, IUserFeedbackRequestsService
{
    public UserFeedbackRequestsService(IMediator mediator) : base(mediator)
    {
    }

    public Task SendFeedback(string message, int? ratingDesign, int? ratingPerformance, int? ratingFunctionality)
    {
        // The ratings stay nullable end to end, so a rating left out reaches the command as null
        // rather than as zero.
        return Mediator.Send(new SendUserFeedbackCommand
        {
            Message = message,
            RatingDesign = ratingDesign,
            RatingFunctionality = ratingFunctionality,
            RatingPerformance = ratingPerformance
        });
    }
}
