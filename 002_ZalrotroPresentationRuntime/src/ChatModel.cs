using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Which channel a displayed line came from, for colouring.</summary>
    public enum ChatLineKind : byte
    {
        Team = 0,
        All = 1,
        System = 2,
        Ping = 3,
    }

    /// <summary>One displayed line: its text, kind, and the prefix that is styled
    /// apart from a sender line's message. <see cref="SenderPublicId"/> is carried
    /// so that <see cref="ChatModel.Lines"/> can purge a sender whose public id
    /// later becomes blocked; a system line (empty id) always stays.</summary>
    public readonly struct ChatDisplayLine
    {
        public readonly ChatLineKind Kind;
        public readonly string Prefix;
        public readonly string Text;
        public readonly string SenderPublicId;

        public ChatDisplayLine(ChatLineKind kind, string prefix, string text, string senderPublicId = "")
        {
            Kind = kind;
            Prefix = prefix ?? "";
            Text = text ?? "";
            SenderPublicId = senderPublicId ?? "";
        }

        /// <summary>The prefix followed by the text.</summary>
        public string Full => Prefix + Text;
    }

    /// <summary>
    /// The chat box's pure state: a bounded line buffer, the two-channel toggle, and
    /// the idle fade. No UnityEngine, so EditMode tests drive it directly with an
    /// explicit clock. The controller does the rendering.
    /// </summary>
    public sealed class ChatModel
    {
        /// <summary>Lines kept in the buffer, old ones dropped from the front.</summary>
        public const int MaxLines = 60;

        /// <summary>Lines shown at once (the panel scrolls to the newest).</summary>
        public const int VisibleLines = 6;

        /// <summary>Seconds from the last activity to the start of the fade.</summary>
        public const double FadeDelaySeconds = 8.0;

        /// <summary>Seconds the fade itself takes.</summary>
        public const double FadeDurationSeconds = 0.6;

        readonly List<ChatDisplayLine> _lines = new List<ChatDisplayLine>();
        /// <summary>
        /// Negative infinity makes the box fully faded until the first activity.
        /// </summary>
        double _lastActivity = double.NegativeInfinity;

        public ChatChannel Channel { get; private set; } = ChatChannel.Team;
        /// <summary>
        /// Spectators see only ALL. Set per bind; while true the sender pins
        /// the channel to All and the Team tab is hidden.
        /// </summary>
        public bool IsSpectator { get; private set; }

        public void SetSpectator(bool spectator)
        {
            IsSpectator = spectator;
            if (spectator) Channel = ChatChannel.All;
        }
        public bool IsTyping { get; private set; }

        /// <summary>
        /// The LOCAL block list (null = none): buffered lines from a blocked sender are
        /// dropped the next time the lines are read. System lines carry no sender.
        /// </summary>
        public BlockList Blocks { get; set; }

        public IReadOnlyList<ChatDisplayLine> Lines { get { PurgeBlocked(); return _lines; } }

        void PurgeBlocked()
        {
            if (Blocks == null || Blocks.Count == 0) return;
            // Lines with an empty SenderPublicId survive if the block list treats "" as not
            // blocked.
            _lines.RemoveAll(l => Blocks.IsBlocked(l.SenderPublicId));
        }

        public void Open(double now) { IsTyping = true; _lastActivity = now; }

        public void ToggleChannel(double now)
        {
            if (!IsTyping || IsSpectator) return;
            Channel = Channel == ChatChannel.Team ? ChatChannel.All : ChatChannel.Team;
            _lastActivity = now;
        }

        public void Cancel(double now)
        {
            if (!IsTyping) return;
            IsTyping = false;
            _lastActivity = now;
        }

        /// <summary>Enter closes the field. True with the channel (All for a spectator) and the
        /// normalized text when the line may be sent (<see cref="ChatRules.TryNormalize"/>);
        /// false for an empty or invalid line, which is dropped.</summary>
        public bool TrySubmit(string raw, double now, out ChatChannel channel, out string text)
        {
            IsTyping = false;
            _lastActivity = now;
            channel = IsSpectator ? ChatChannel.All : Channel;
            return ChatRules.TryNormalize(raw, out text);
        }

        public void Add(ChatDisplayLine line, double now)
        {
            _lines.Add(line);
            // Trims from the front, so the newest 60 lines are kept.
            if (_lines.Count > MaxLines) _lines.RemoveRange(0, _lines.Count - MaxLines);
            _lastActivity = now;
        }

        /// <summary>Drops the buffer (back to the lobby).</summary>
        public void Clear() => _lines.Clear();

        /// <summary>Pinned ON while the log overlay is open, so no line fades behind it after the idle delay.</summary>
        public bool Pinned { get; set; }

        /// <summary>Opacity 1 while typing or active, fading linearly to 0 over
        /// <see cref="FadeDurationSeconds"/> after the idle delay.</summary>
        public float Opacity(double now)
        {
            if (IsTyping || Pinned) return 1f;
            double idle = now - _lastActivity;
            if (idle <= FadeDelaySeconds) return 1f;
            // Example: 8.3 s idle gives t = 0.5 and opacity 0.5; from 8.6 s on it is 0.
            double t = (idle - FadeDelaySeconds) / FadeDurationSeconds;
            if (t >= 1.0) return 0f;
            return (float)(1.0 - t);
        }

        /// <summary>The most recent lines, at most <see cref="VisibleLines"/>, oldest
        /// first. Fills the supplied list rather than allocating per frame.</summary>
        public void Visible(List<ChatDisplayLine> into)
        {
            into.Clear();
            PurgeBlocked();
            // With 4 lines start is 0; with 60 it is 54, showing the last six.
            int start = Math.Max(0, _lines.Count - VisibleLines);
            for (int i = start; i < _lines.Count; i++) into.Add(_lines[i]);
        }
    }
}
