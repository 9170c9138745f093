using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Incremental art prewarm: <see cref="ClassVfxPrewarm"/> enqueues effect files and warm-up
    /// actions at battle entry, and <see cref="Pump"/> (called once per frame) decodes them a few
    /// milliseconds at a time so no single frame pays a whole class's art. A key already queued or
    /// already done is not queued again; <see cref="Clear"/> forgets both.
    /// </summary>
    public static class VfxPrewarmQueue
    {
        /// <summary>Time one <see cref="Pump"/> may spend before leaving the rest for the next frame.</summary>
        public const double FrameBudgetMs = 4d;

        private sealed class Item
        {
            public string Key;
            public Action Run;
        }

        private static readonly Queue<Item> Pending = new Queue<Item>();
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Queued items not yet pumped.</summary>
        public static int PendingCount => Pending.Count;

        /// <summary>Queues one file of the redrawn art set.</summary>
        public static void Enqueue(string extractionFolder, string relativeFilePath)
        {
            Add("redrawn|" + extractionFolder + "|" + relativeFilePath,
                () => VfxStatusArt.PrewarmFile(extractionFolder, relativeFilePath, VfxArtSet.Redrawn));
        }

        /// <summary>Queues a warm-up action under its own key (procedural sprites, shader variants).</summary>
        public static void Enqueue(string key, Action warm)
        {
            Add("action|" + key, warm);
        }

        /// <summary>Queues one file of the player's selected art set, resolved when it is pumped.</summary>
        public static void EnqueueSelected(string extractionFolder, string relativeFilePath)
        {
            Add("selected|" + extractionFolder + "|" + relativeFilePath,
                () => VfxStatusArt.PrewarmFile(extractionFolder, relativeFilePath, VfxArtSetService.SelectedArtSet));
        }

        /// <summary>Runs queued items until the frame budget is spent; at least one per call.</summary>
        public static void Pump()
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (Pending.Count > 0)
            {
                Item item = Pending.Dequeue();
                try
                {
                    item.Run();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("VfxPrewarmQueue: prewarm of '" + item.Key + "' failed. " + e.Message);
                }

                if (clock.Elapsed.TotalMilliseconds >= FrameBudgetMs)
                {
                    break;
                }
            }
        }

        /// <summary>Drops everything queued and forgets what was done (the caches it filled were cleared).</summary>
        public static void Clear()
        {
            Pending.Clear();
            Seen.Clear();
        }

        private static void Add(string key, Action run)
        {
            if (!Seen.Add(key))
            {
                return;
            }

            Pending.Enqueue(new Item { Key = key, Run = run });
        }
    }
}
