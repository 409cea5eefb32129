using Ixvanix.Common;

namespace Notes.Tests
{
    /// <summary>App info pointing the storage at the test's own data folder.</summary>
    internal sealed class TestAppInfo : IAppInfoService
    {
        public TestAppInfo(string dataDir) => DataDir = dataDir;

        public string Version => "1.0.0";

        public string DataDir { get; }
    }
}
