using System.IO;
using Autofac;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

public sealed partial class ServiceRegistrar {
    /// <summary>
    /// Serilog to a file a day in the logs folder, with the exception data of each logged error.
    /// </summary>
    private static ILoggerFactory CreateLoggerFactory(IComponentContext context) {
        var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.With(new ExceptionDataEnricher())
            .WriteTo.File(Path.Combine(DirectoryConfigurationProvider.GetLogsDir(), "log-.txt"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 10, shared: true)
            .CreateLogger();
        return new SerilogLoggerFactory(logger, true);
    }

    /// <summary>
    /// The folders of the app (DataDir, LogsDir, ImageTempDir, TempDir, InstallationDir).
    /// </summary>
    private static IConfigurationBuilder CreateConfigurationBuilder() {
        return new ConfigurationBuilder().Add(new DirectoryConfigurationSource());
    }

    private sealed class DirectoryConfigurationSource : IConfigurationSource {
        public IConfigurationProvider Build(IConfigurationBuilder builder) => new DirectoryConfigurationProvider();
    }
}
