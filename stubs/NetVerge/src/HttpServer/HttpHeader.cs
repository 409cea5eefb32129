// Replacement of NetVerge's header pair.
namespace NetVerge.HttpServer
{
    public sealed class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
