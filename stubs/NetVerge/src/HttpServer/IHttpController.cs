// Replacement of NetVerge's controller contract: a controller answers under "/{HttpRequestHandlerId}".
using System;
using System.Threading.Tasks;

namespace NetVerge.HttpServer
{
    public interface IHttpController
    {
        string HttpRequestHandlerId { get; }

        /// <summary>Called with the exception a route method threw; the request is answered with 500.</summary>
        Task LogRequestError(Exception exception);
    }
}
