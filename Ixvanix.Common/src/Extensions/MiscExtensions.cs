/*
 * Per-key asynchronous locking over a dictionary of semaphores. Lock awaits the key's single-slot
 * semaphore and Unlock releases it, so callers must pair the two calls for the same key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Common.Extensions
{
	public static class MiscExtensions
	{
		public static Task Lock(this Dictionary<string, SemaphoreSlim> collection, string key)
		{
			return collection.GetSemaphore(key).WaitAsync();
		}

		public static void Unlock(this Dictionary<string, SemaphoreSlim> collection, string key)
		{
			collection.GetSemaphore(key).Release();
		}

		private static SemaphoreSlim GetSemaphore(this IDictionary<string, SemaphoreSlim> collection, string key)
		{
			// Locking the dictionary itself stops two first callers for one key from each creating
			// a separate semaphore.
			lock (collection)
			{
				if (!collection.ContainsKey(key))
				{
					collection[key] = new SemaphoreSlim(1);
				}

				return collection[key];
			}
		}
	}
}
