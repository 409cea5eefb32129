using System;
using System.IO;

/// <summary>
///     Builds configuration.
/// </summary>
internal sealed class DirectoryConfigurationProvider : Microsoft.Extensions.Configuration.ConfigurationProvider {
    #region Fields

    /// <summary>
    ///     The directory where data is saved. By default, data is saved in application data folder.
    /// </summary>
    static string sDataDir;

    /// <summary>
    ///     The directory where temporary data such as images is saved.
    /// </summary>
    static string sTempDir;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="DirectoryConfigurationProvider" /> class.
    /// </summary>
    public DirectoryConfigurationProvider() { }

    #endregion Constructors

    #region Methods

    /// <summary>
    ///     Loads the (key, value) pairs.
    /// </summary>
    /// <remarks>
    ///     This method will be called anytime the data is reloaded.
    /// </remarks>
    public override void Load() {
        // Order matters: GetDataDir must run before GetTempDir and GetImageTempDir, so that under
        // unit tests the temp path is the per-run data folder rather than the system temp folder.
        Data["DataDir"]           = GetDataDir();
        Data["LogsDir"]           = GetLogsDir();
        Data["ImageTempDir"]      = GetImageTempDir();
        Data["TempDir"]           = GetTempDir();
        Data["InstallationDir"]   = AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    ///     Gets the temporary directory where images are temporarily saved in. Will create it if missing.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetImageTempDir() {
        string lDir = Path.Combine(GetTempDir(), "images");

        // CreateDirectory would succeed even if the folder already exists. The Exists check just
        // avoids the extra call.
        if (!Directory.Exists(lDir)) Directory.CreateDirectory(lDir);

        return lDir;
    }

    /// <summary>
    ///     Gets the default DataDir.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetDataDir() {
        // The path is cached once it has been resolved. Later calls never create the directory
        // again, even if it has been deleted meanwhile.
        if (!string.IsNullOrEmpty(sDataDir)) return sDataDir;

        // Each test run gets its own randomly named folder under the working directory, so runs do
        // not share data.
        if (Ixvanix.Common.Helpers.Utils.IsUnitTest()) {
            var lDir = Directory.CreateDirectory(Directory.GetCurrentDirectory() + "\\LaunchesData\\" +
                                                 Ixvanix.Common.Helpers.Utils.RandomString(10)).FullName;

            // The temp dir is pointed at the same per-run folder before GetTempDir caches a path.
            // This only takes effect when GetDataDir runs before GetTempDir, which Load does for
            // the first call.
            sTempDir = lDir;
            return sDataDir = lDir;
        }

        var lPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelratorData");
        if (!Directory.Exists(lPath)) Directory.CreateDirectory(lPath);

        return sDataDir = lPath;
    }

    /// <summary>
    ///     Default temporary directory.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetTempDir() {
        if (!string.IsNullOrEmpty(sTempDir)) return sTempDir;

        // This directory is not removed here, so its content persists between runs.
        var lPath = Path.Combine(Path.GetTempPath(), "Belrator");
        if (!Directory.Exists(lPath)) Directory.CreateDirectory(lPath);

        return sTempDir = lPath;
    }

    /// <summary>
    ///     Gets the default LogsDir.
    /// </summary>
    /// <returns>System.String.</returns>
    public static string GetLogsDir() {
        // The logs folder sits inside the data folder, so it follows the per-run folder during
        // unit tests.
        var lPath = Path.Combine(GetDataDir(), "Logs");

        if (!Directory.Exists(lPath)) Directory.CreateDirectory(lPath);

        return lPath;
    }

    #endregion Methods
}
