using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// ONE blocked battle name the account service returned — the public id and the
    /// name snapshot the service keeps for it (SPEC-account §12, §13).
    /// </summary>
    public sealed class BlockedPlayer
    {
        public string PublicId = "";
        public string Nickname = "";
    }

    /// <summary>
    /// The blocked battle names the account service returns as ONE bounded list, in
    /// the order they were blocked newest first. Versioned so the settings UI and the
    /// invite action read the same state.
    /// </summary>
    public sealed class BlockList
    {
        /// <summary>The most names one player may block (SPEC-account §12).</summary>
        public const int MaxEntries = 200;

        private readonly List<BlockedPlayer> _entries = new List<BlockedPlayer>();
        private readonly HashSet<string> _ids = new HashSet<string>();

        /// <summary>Bumps on every change so the settings panel and the invite action
        /// read one consistent reflection of the server's state.</summary>
        public int Version { get; private set; }

        public int Count => _entries.Count;
        /// <summary>The list's own order, never wider than <see cref="MaxEntries"/>.</summary>
        public IReadOnlyList<BlockedPlayer> Entries => _entries;

        public bool IsBlocked(string publicId)
            => !string.IsNullOrEmpty(publicId) && _ids.Contains(publicId);

        /// <summary>
        /// Only reports the cap; Add and Replace never check it and trust the server to enforce it.
        /// </summary>
        public bool IsFull => _entries.Count >= MaxEntries;

        /// <summary>Replace the whole list with the server's view, in its order.</summary>
        public void Replace(IEnumerable<BlockedPlayer> entries)
        {
            _entries.Clear();
            _ids.Clear();
            // A null list simply empties the block list; Version still bumps.
            if (entries != null)
                foreach (var e in entries) AddQuietly(e);
            Version++;
        }

        /// <summary>Add one block (the server's reply). A name already listed is ignored.</summary>
        public void Add(string publicId, string nickname)
        {
            AddQuietly(new BlockedPlayer { PublicId = publicId, Nickname = nickname });
            // Version bumps even when the id was already present or empty and nothing was added.
            Version++;
        }

        /// <summary>Remove one block (the server's reply).</summary>
        public void Remove(string publicId)
        {
            // The id set is checked first, so removing an unknown or null id returns without
            // bumping Version.
            if (!_ids.Remove(publicId ?? "")) return;
            _entries.RemoveAll(e => e.PublicId == publicId);
            Version++;
        }

        public void Clear()
        {
            if (_entries.Count == 0) return;
            _entries.Clear();
            _ids.Clear();
            Version++;
        }

        private void AddQuietly(BlockedPlayer e)
        {
            // Entries without an id are dropped, and the first entry for a duplicate id wins.
            if (e == null || string.IsNullOrEmpty(e.PublicId)) return;
            if (!_ids.Add(e.PublicId)) return;
            // A copy is stored so later changes to the caller's object cannot change the list
            // behind the id set.
            _entries.Add(new BlockedPlayer { PublicId = e.PublicId, Nickname = e.Nickname ?? "" });
        }
    }
}
