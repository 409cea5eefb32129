// Plain stand-in for Squirrel's update check result: the newest full release and the releases
// newer than the running one.
using System.Collections.Generic;

namespace Squirrel
{
    public sealed class UpdateInfo
    {
        internal UpdateInfo(ReleaseEntry futureReleaseEntry, List<ReleaseEntry> releasesToApply)
        {
            FutureReleaseEntry = futureReleaseEntry;
            ReleasesToApply = releasesToApply;
        }

        public ReleaseEntry FutureReleaseEntry { get; }

        public List<ReleaseEntry> ReleasesToApply { get; }
    }
}
