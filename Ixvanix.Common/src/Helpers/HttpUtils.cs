/*
 * Rebuilds a query string with its keys in ascending order, and appends a query to a URI using ?
 * or &, depending on whether the URI already has a ?.
 */
using System;
using System.Linq;
using System.Web;

namespace Ixvanix.Common.Helpers
{
    public static class HttpUtils
    {
        public static string SortQueryParamsAscending(string query)
        {
            var q = HttpUtility.ParseQueryString(query);
            return q.AllKeys.OrderBy(c => c).Aggregate("", (current, key) => (current + key + "=" + q[key] + "&")).TrimEnd('&');
        }

        public static string AddQuery(string uri, string query)
        {
            if (uri != null && query != null)
            {
                // "a/b?x=1" plus "y=2" gives "a/b?x=1&y=2"; a null URI or null query returns the
                // URI unchanged.
                uri = uri + (uri.Contains('?') ? "&" : "?") + query;
            }
            return uri;
        }
    }
}
