/*
 * Contract for adding a notification of a given type with a title and content.
 */
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests;

public interface IChromeNotificationRequestsService
{
    Task Add(Ixvanix.Models.Enums.ChromeNotificationType type, string title, string content);
}
