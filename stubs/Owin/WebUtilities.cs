// Stand-in for Microsoft.Owin.Infrastructure.WebUtilities (package Microsoft.Owin, not served): AddQueryString only.
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Owin.Infrastructure
{
    public static class WebUtilities
    {
        // Appends the escaped name=value pairs to the URL's query string (before any #fragment).
        public static string AddQueryString(string uri, IDictionary<string, string> queryString)
        {
            int anchor = uri.IndexOf('#');
            string fragment = anchor < 0 ? "" : uri.Substring(anchor);
            var sb = new StringBuilder(anchor < 0 ? uri : uri.Substring(0, anchor));
            bool hasQuery = sb.ToString().Contains("?");
            foreach (KeyValuePair<string, string> pair in queryString)
            {
                sb.Append(hasQuery ? '&' : '?');
                sb.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
                hasQuery = true;
            }
            return sb.Append(fragment).ToString();
        }
    }
}
