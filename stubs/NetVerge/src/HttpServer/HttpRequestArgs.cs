// Replacement of NetVerge's per-request arguments: the request and the response being built.
namespace NetVerge.HttpServer
{
    public sealed class HttpRequestArgs
    {
        public HttpRequestArgs(HttpRequest request, HttpResponse response)
        {
            Request = request;
            Response = response;
        }

        public HttpRequest Request { get; }

        public HttpResponse Response { get; }
    }
}
