/*
 * Static holder for the app info service, null until Set is called.
 */
namespace Ixvanix.Common.Implementation
{
    public static class AppInfoProvider
    {
        public static IAppInfoService Instance { get; private set; }

        public static void Set(IAppInfoService appInfoService)
        {
            Instance = appInfoService;
        }
    }
}
