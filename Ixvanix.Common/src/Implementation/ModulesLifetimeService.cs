/*
 * Runs the collected initialization and finalization requests through MediatR in priority order.
 * Each request type is created with its parameterless constructor and sent on its own. A failure
 * is logged and does not stop the rest. Lower OrderPriority values run first, and types without
 * the attribute sort last at 1000.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Ixvanix.Models.Attributes;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Ixvanix.Common.Implementation
{
    public class ModulesLifetimeService : IModulesLifetimeService
    {
        private readonly IMediator _mediator;
        private readonly ILogger<ModulesLifetimeService> _logger;

        public ModulesLifetimeService(IMediator mediator, ILogger<ModulesLifetimeService> logger)
        {
            _mediator = mediator;
            _logger = logger;
        }

        public async Task InitializeServices()
        {
            var initializationTypes = ContainerService.GetInitializationTypes();
            await InitializeServices(initializationTypes.ToList());
        }

        public async Task InitializeServices(params Type[] types)
        {
            await InitializeServices(types.ToList());
        }

        public async Task FinalizeServices()
        {
            var finalizationTypes = ContainerService.GetFinalizationTypes();
            // OrderBy is stable, so types with equal priority keep the order in which
            // ContainerService collected them.
            foreach (var requestType in finalizationTypes.OrderBy(GetOrder).ToList())
            {
                try
                {
                    var request = Activator.CreateInstance(requestType);
                    await _mediator.Send(request);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "App finalization {0}", requestType.FullName);
                }
            }
        }

        private async Task InitializeServices(List<Type> types)
        {
            var timings = new List<(Type Type, TimeSpan Timing)>();
            // For example, InitializeCommonRequest with priority 40 is sent before any request
            // type that has no OrderPriority attribute.
            foreach (var requestType in types.OrderBy(GetOrder).ToList())
            {
                var sw = Stopwatch.StartNew();
                // A thrown exception is logged with the type name, and the loop moves on to the
                // next request.
                try
                {
                    var request = Activator.CreateInstance(requestType);
                    await _mediator.Send(request);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "App initialization {0}", requestType.FullName);
                }
                finally
                {
                    sw.Stop();
                    timings.Add(( requestType, sw.Elapsed));
                }
            }
        }

        /// <summary>
        /// The attribute is also looked up on base classes, because inherit is true.
        /// </summary>
        public int GetOrder(Type type)
        {
            var priorityAttr = type.GetCustomAttributes(typeof(OrderPriority), true).FirstOrDefault() as OrderPriority;
            if (priorityAttr != null)
            {
                return priorityAttr.Priority;
            }
            return 1000;

        }
    }
}
