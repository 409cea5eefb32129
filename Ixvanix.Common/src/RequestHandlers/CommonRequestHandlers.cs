/*
 * Handles the common initialization request. It sets process-wide HTTP settings, starts
 * DateTimeEx.Init in the background and starts the scheduler. ModulesLifetimeService sends this
 * request at priority 40.
 */
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Models;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Common.RequestHandlers
{
    public class CommonRequestHandlers : BaseRequestHandler,
        IRequestHandler<InitializeCommonRequest>
    {
        private readonly ISchedulerService _schedulerService;

        public CommonRequestHandlers(ISchedulerService schedulerService, ILogger<CommonRequestHandlers> logger) : base(logger)
        {
            _schedulerService = schedulerService;
        }

        public async Task<Unit> Handle(InitializeCommonRequest request, CancellationToken cancellationToken)
        {
            // DateTimeEx.Init runs on the thread pool and is not awaited, so the handler does not
            // wait for it to finish.
            Task.Run(DateTimeEx.Init, cancellationToken);
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

            // SchedulerService.Start throws if the scheduler is already started, so a second send
            // of this request fails here.
            await _schedulerService.Start();

            return Unit.Value;
        }
    }
}
