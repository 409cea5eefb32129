// Replacement of NetVerge's base controller: each instance registers itself under its own id
// and Dispose takes it off the server again.
using System;
using System.Threading.Tasks;

namespace NetVerge.HttpServer
{
    public abstract class BaseHttpController : IHttpController, IDisposable
    {
        protected BaseHttpController()
        {
            HttpRequestHandlerId = Guid.NewGuid().ToString("N");
            HttpServer.AddHandler(this);
        }

        public string HttpRequestHandlerId { get; }

        public abstract Task LogRequestError(Exception exception);

        public virtual void Dispose() => HttpServer.RemoveHandler(this);
    }
}
