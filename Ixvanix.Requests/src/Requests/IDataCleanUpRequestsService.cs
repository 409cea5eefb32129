/*
 * Contract with two asynchronous calls: one resets cached data, the other resets settings.
 */
using System.Threading.Tasks;

namespace Ixvanix.Requests.Requests;

public interface IDataCleanUpRequestsService
{
    Task ResetCache();

    Task ResetSettings();
}
