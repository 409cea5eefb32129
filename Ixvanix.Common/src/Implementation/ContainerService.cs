/*
 * Builds the process-wide Autofac container once and keeps it in static state. Initialize
 * registers services from the already loaded core assemblies and then from each submodule folder.
 * It then adds the Quartz scheduler and the MediatR pipeline and builds the container. For each
 * registered assembly it wires job and mediator handlers, runs the assembly's own
 * IServicesRegistration, and collects the initialization and finalization request types.
 * ModulesLifetimeService later reads those types from GetInitializationTypes and
 * GetFinalizationTypes.
 */
using Ixvanix.Common.Helpers;
using Ixvanix.Common.Misc;
using Autofac;
using Autofac.Extras.Quartz;
using MediatR;
using MediatR.Pipeline;
using Quartz;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using Ixvanix.Requests.Models;
using NeatView.Misc;
using System.Diagnostics;

namespace Ixvanix.Common.Implementation
{
    public static class ContainerService
    {
        private static IContainer _container;
        /// <summary>
        /// These lists are filled while assemblies are registered and are only ever appended to.
        /// Callers see them through the getters below.
        /// </summary>
        private static readonly List<Type> InitializationRequestTypes = new();
        private static readonly List<Type> FinalizationRequestTypes = new();

        /// <summary>
        /// Initializes container with services
        /// </summary>
        /// <param name="submodulesPath">Path to submodules folder</param>
        public static void Initialize(params string[] submodulesPath)
        {
            // Core assemblies are registered before submodules, so for the same service a
            // submodule registration comes later and Autofac's last-registration-wins rule favours
            // it.
            var containerBuilder = new ContainerBuilder();
            
            RegisterCoreAssemblies(containerBuilder);

            foreach (var path in submodulesPath)
            {
                RegisterSubmoduleServices(containerBuilder, path);
            }

            RegisterScheduler(containerBuilder);
            RegisterMediator(containerBuilder);

            // GetContainer returns null until this line has run.
            _container = containerBuilder.Build();
        }

        public static IContainer GetContainer()
        {
            return _container;
        }

        /// <summary>
        /// The list is filled only during Initialize, so it is empty if read before.
        /// </summary>
        public static IEnumerable<Type> GetInitializationTypes()
        {
            return InitializationRequestTypes;
        }
        
        public static IEnumerable<Type> GetFinalizationTypes()
        {
            return FinalizationRequestTypes;
        }

        private static void RegisterSubmoduleServices(ContainerBuilder builder, string? submodulesDirPath = null)
        {
            var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            
            // An empty or null path throws before any file is read, which aborts the whole
            // Initialize call.
            if (string.IsNullOrEmpty(submodulesDirPath))
                throw new Exception("Submodule dir path cannot be null");
           
            var assemblies = new List<Assembly>();

            var files = Directory.EnumerateFiles(submodulesDirPath, "*", SearchOption.AllDirectories)
                .Where(c => c.EndsWith(".exe") || c.EndsWith(".dll"));

            foreach (var e in files)
            {
                var fi = new FileInfo(e);
                // Only a file named after its own folder plus ".dll" is kept. For example,
                // Foo/Foo.dll loads, while Foo/Bar.dll and Foo/Foo.exe are skipped, so .exe files
                // never pass this check.
                if (fi.Directory != null && $"{fi.Directory.Name}.dll" != fi.Name)
                {
                    continue;
                }
                // The assembly is loaded before the duplicate check. A second file with the same
                // full name is still loaded but is not registered again.
                var assembly = Assembly.LoadFrom(e.ToString());
                // if assembly already registered
                if (assemblies.Any(c => c.FullName == assembly.FullName))
                    continue;

                try
                {
                    var version = FileVersionInfo.GetVersionInfo(assembly.Location);
                    // Embedded resources are loaded only for assemblies whose file version names a
                    // particular company prefix. Any error while reading version info or loading
                    // resources is swallowed, and the assembly is still registered.
                    if (version.CompanyName?.StartsWith("ZalroLin") == true)
                    {
                        ResourceLoader.LoadAssemblyResources(assembly);
                    }
                }
                catch (Exception exception)
                {
                }

                assemblies.Add(assembly);
                AppDomain.CurrentDomain.Load(assembly.GetName());
            }
            RegisterAssembliesServices(builder, assemblies);
        }

        private static void RegisterCoreAssemblies(ContainerBuilder containerBuilder)
        {
            // Core assemblies are picked from those already loaded, by two name prefixes.
            // Assemblies not yet loaded at this point are not included.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(c => c.FullName!.StartsWith("Ixvanix")).ToList();
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies().Where(c => c.FullName!.StartsWith("Belrator")).ToList());
            RegisterAssembliesServices(containerBuilder, assemblies);
        }

        private static void RegisterAssembliesServices(ContainerBuilder builder, List<Assembly> assemblies)
        {
            foreach (var assembly in assemblies)
            {
                var exportedTypes = assembly.GetExportedTypes();

                builder.RegisterJobHandlers(assembly);
                builder.RegisterMediatorHandlers(assembly);
                
                // Any non-interface type implementing the marker interface is collected, and
                // ModulesLifetimeService later creates it with Activator, so these types need a
                // public parameterless constructor.
                InitializationRequestTypes.AddRange(exportedTypes.Where(c => !c.IsInterface && typeof(IInitializeServiceRequest).IsAssignableFrom(c)).ToList());
                FinalizationRequestTypes.AddRange(exportedTypes.Where(c => !c.IsInterface && typeof(IFinalizeServiceRequest).IsAssignableFrom(c)).ToList());

                // Only the first matching registration type in each assembly is used. It is
                // created through its parameterless constructor, and its Register adds services to
                // the same builder.
                var registrationServiceType = exportedTypes.FirstOrDefault(c => !c.IsInterface && typeof(IServicesRegistration).IsAssignableFrom(c));
                if (registrationServiceType != null)
                {
                    var registrationService = Activator.CreateInstance(registrationServiceType) as IServicesRegistration;
                    registrationService?.Register(builder);
                }
            }
        }

        private static void RegisterScheduler(ContainerBuilder builder)
        {
            // Quartz gets a 20-thread pool and a named scheduler thread, supplied through the
            // Autofac Quartz module's configuration provider.
            var schedulerConfig = new NameValueCollection
            {
                { "quartz.threadPool.threadCount", "20" },
                { "quartz.scheduler.threadName", "BQScheduler" }
            };
            builder.RegisterModule(new QuartzAutofacFactoryModule { ConfigurationProvider = c => schedulerConfig });
            builder.RegisterType<SchedulerService>().As<ISchedulerService>();
        }

        private static void RegisterMediator(ContainerBuilder containerBuilder)
        {
            // Every MediatR type is registered under its implemented interfaces, which is how
            // IMediator itself becomes resolvable.
            containerBuilder.RegisterAssemblyTypes(typeof(IMediator).GetTypeInfo().Assembly)
                .AsImplementedInterfaces();

            // Both generic behaviours wrap every request sent through the mediator, one for
            // logging and one for exception processing.
            containerBuilder.RegisterGeneric(typeof(LoggingBehavior<,>))
                .As(typeof(IPipelineBehavior<,>));
            
            containerBuilder.RegisterGeneric(typeof(RequestExceptionProcessorBehavior<,>))
                .As(typeof(IPipelineBehavior<,>));

            // MediatR resolves handlers and behaviours through this factory, which delegates each
            // type lookup to the Autofac component context.
            containerBuilder.Register<ServiceFactory>(ctx =>
            {
                try
                {
                    var c = ctx.Resolve<IComponentContext>();
                    return t => c.Resolve(t);
                }
                catch (Exception e)
                {
                    return null;
                }
            });
        }
    }
}
