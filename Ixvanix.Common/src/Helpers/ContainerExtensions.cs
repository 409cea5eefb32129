using Autofac;
using Ixvanix.Common.Implementation;
using MediatR;
using Quartz;
using System.Linq;
using System.Reflection;

namespace Ixvanix.Common.Helpers
{
    public static class ContainerExtensions
    {
        /// <summary>
        /// Fills the object's settable properties whose types the container knows, by the object's
        /// runtime type; with preserveSetValues, properties that already hold a value are kept.
        /// Then an IBuildUpInitialize gets OnBuiltUp.
        /// </summary>
        public static T BuildUp<T>(this T obj, bool preserveSetValues = true)
        {
            var container = ContainerService.GetContainer();
            if (preserveSetValues)
                container.InjectUnsetProperties((object)obj!);
            else
                container.InjectProperties((object)obj!);

            (obj as IBuildUpInitialize)?.OnBuiltUp();
            return obj;
        }

        /// <summary>
        /// Registers the assembly's jobs, internal ones included, so the job factory can resolve them.
        /// </summary>
        public static void RegisterJobHandlers(this ContainerBuilder builder, Assembly assembly)
        {
            builder.RegisterTypes(assembly.GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(IJob).IsAssignableFrom(t))
                    .ToArray())
                .AsSelf();
        }

        /// <summary>
        /// Registers the assembly's request and notification handlers, internal ones included.
        /// </summary>
        public static void RegisterMediatorHandlers(this ContainerBuilder builder, Assembly assembly)
        {
            builder.RegisterAssemblyTypes(assembly)
                .Where(t => !t.IsAbstract && t.GetInterfaces().Any(i => i.IsGenericType
                    && (i.GetGenericTypeDefinition() == typeof(IRequestHandler<,>) || i.GetGenericTypeDefinition() == typeof(INotificationHandler<>))))
                .AsImplementedInterfaces();
        }
    }
}
