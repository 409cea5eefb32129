// Replacement of NetVerge's request: headers, query and route variables, the path under the
// controller's id, and the body.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace NetVerge.HttpServer
{
    public sealed class HttpRequest
    {
        private readonly HttpListenerRequest _request;
        private string _body;

        internal HttpRequest(HttpListenerRequest request, string path, Dictionary<string, string> boundVariables)
        {
            _request = request;
            Path = path;
            BoundVariables = boundVariables;
            Headers = request.Headers.AllKeys.Select(name => new HttpHeader(name, request.Headers[name])).ToList();
            // Null when the URL has no query string.
            QueryVariables = string.IsNullOrEmpty(request.Url.Query) ? null : request.QueryString;
        }

        public List<HttpHeader> Headers { get; }

        public NameValueCollection QueryVariables { get; }

        public Dictionary<string, string> BoundVariables { get; }

        /// <summary>The path below "/{HttpRequestHandlerId}", e.g. "/file/index.html".</summary>
        public string Path { get; }

        /// <summary>The request body as text (UTF-8 unless the request names a charset); read once and kept.</summary>
        public string GetContentBody()
        {
            if (_body == null)
            {
                var encoding = _request.ContentType?.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0 ? _request.ContentEncoding : Encoding.UTF8;
                using var reader = new StreamReader(_request.InputStream, encoding);
                _body = reader.ReadToEnd();
            }
            return _body;
        }
    }
}
