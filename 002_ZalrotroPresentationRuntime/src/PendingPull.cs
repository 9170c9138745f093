using System;

namespace Zalrotro.Presentation.Runtime
{
    // A summon whose request dropped mid-flight: the same id is replayed on
    // the next attempt so the server returns the first recorded result
    // instead of sampling a second one.
    [Serializable]
    internal sealed class PendingPullFile
    {
        public int version = 1;
        public string publicId = "";
        public string pullId = "";
        public string bannerId = "";
        /// <summary>
        /// The banner version is saved with the pull, so a replay is tied to the terms that were
        /// shown.
        /// </summary>
        public int bannerVersion;
        public int count;
        public int cost;
    }

    /// <summary>
    /// In-memory form of PendingPullFile without the account id.
    /// </summary>
    public sealed class PendingPull
    {
        public string PullId = "";
        public string BannerId = "";
        public int BannerVersion;
        public int Count;
        public int Cost;
    }
}
