using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>One top-level name the hand-off journal records, and where it
    /// currently lives.</summary>
    [Serializable]
    public sealed class JournalEntry
    {
        /// <summary>
        /// Whether the name exists in the outgoing build.
        /// </summary>
        public bool   inOld;
        /// <summary>
        /// Whether the name exists in the incoming build.
        /// </summary>
        public bool   inNew;
        /// <summary>
        /// Starts at "stage".
        /// </summary>
        public string at = "stage";
        public string name = "";
    }

    /// <summary>The contents of .update/journal.json.</summary>
    [Serializable]
    public sealed class JournalState
    {
        public long           handoffAt;
        public int            helperPid;
        /// <summary>
        /// Journal format number, defaulting to 1.
        /// </summary>
        public int            journal = 1;
        public string         nonce = "";
        public string         buildFrom = "";
        public string         buildTo = "";
        /// <summary>
        /// Defaults to an empty array so serialisation never meets a null list.
        /// </summary>
        public JournalEntry[] entries = new JournalEntry[0];
        public string         step = "";
    }
}
