using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests;

public interface IUserFeedbackRequestsService
{
    /// <summary>
    /// Each rating is nullable, so any of them may be left out.
    /// </summary>
    Task SendFeedback(string message, int? ratingDesign, int? ratingPerformance, int? ratingFunctionality);
}
