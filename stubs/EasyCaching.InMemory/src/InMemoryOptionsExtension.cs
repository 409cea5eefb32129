// Replacement of EasyCaching.InMemory's registration: UseInMemory(name) adds a named in-memory
// provider and the provider factory that hands it out by name.
using EasyCaching.Core;
using EasyCaching.Core.Configurations;
using EasyCaching.InMemory;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class EasyCachingOptionsExtensions
    {
        /// <summary>
        /// Here the name is required, unlike EasyCaching, whose UseInMemory makes it optional and
        /// falls back to a default name.
        /// </summary>
        public static EasyCachingOptions UseInMemory(this EasyCachingOptions options, string name)
        {
            options.RegisterExtension(new InMemoryOptionsExtension(name));
            return options;
        }

        private sealed class InMemoryOptionsExtension : IEasyCachingOptionsExtension
        {
            private readonly string _name;

            public InMemoryOptionsExtension(string name)
            {
                _name = name;
            }

            public void AddServices(IServiceCollection services)
            {
                services.TryAddSingleton<IEasyCachingProviderFactory, DefaultEasyCachingProviderFactory>();
                services.AddSingleton<IEasyCachingProvider>(new DefaultInMemoryCachingProvider(_name));
            }
        }
    }
}
