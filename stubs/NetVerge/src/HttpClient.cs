// Replacement of NetVerge's small HTTP client: one request with an optional text body, and the
// response text.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace NetVerge
{
    public sealed class HttpClient : IDisposable
    {
        private readonly string _url;
        private readonly string _method;
        private readonly string _body;
        private readonly string _contentType;

        public HttpClient(string url, string method, string body = null, string contentType = null)
        {
            _url = url;
            _method = method;
            _body = body;
            _contentType = contentType;
        }

        public string ResponseText { get; private set; }

        /// <summary>Sends the request and reads the answer into ResponseText; with throwOnError an
        /// error status throws, otherwise its text is kept like any other answer.</summary>
        public async Task GetResponseAsync(bool throwOnError)
        {
            var request = (HttpWebRequest)WebRequest.Create(_url);
            request.Method = _method;
            if (_body != null)
            {
                request.ContentType = _contentType;
                var bytes = Encoding.UTF8.GetBytes(_body);
                request.ContentLength = bytes.Length;
                using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (WebException ex) when (!throwOnError && ex.Response is HttpWebResponse errorResponse)
            {
                response = errorResponse;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                ResponseText = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
        }
    }
}
