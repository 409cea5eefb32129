// Replacement of NetVerge's response: the body and headers are collected and sent when the
// route method returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace NetVerge.HttpServer
{
    public sealed class HttpResponse
    {
        private readonly MemoryStream _body = new MemoryStream();

        public List<HttpHeader> Headers { get; } = new List<HttpHeader>();

        internal int StatusCode { get; set; } = 200;

        public void WriteString(string text, string contentType)
        {
            Headers.Add(new HttpHeader("Content-Type", contentType));
            var bytes = Encoding.UTF8.GetBytes(text);
            _body.Write(bytes, 0, bytes.Length);
        }

        public void Write(Stream stream) => stream.CopyTo(_body);

        internal void Send(HttpListenerResponse response)
        {
            response.StatusCode = StatusCode;
            foreach (var header in Headers)
            {
                if (string.Equals(header.Name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    response.ContentType = header.Value;
                else if (!string.Equals(header.Name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    response.Headers[header.Name] = header.Value;
            }
            response.ContentLength64 = _body.Length;
            _body.Position = 0;
            _body.CopyTo(response.OutputStream);
            response.OutputStream.Close();
        }
    }
}
