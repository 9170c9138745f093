using System;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Client-side nickname availability with a 500 ms debounce. A changed name starts a new
    /// idempotency key; only an Available result for the still-current name permits submit.
    /// </summary>
    public sealed class NicknameCheck
    {
        public const double DebounceSeconds = 0.5;

        private double _editedAt;

        public string Text { get; private set; } = "";
        public string Name { get; private set; } = "";
        public NicknameState State { get; private set; }
        public bool CanSubmit => State == NicknameState.Available;
        public string IdempotencyKey { get; private set; } = Guid.NewGuid().ToString("N");

        public void Edit(string text, double now)
        {
            Text = text ?? "";
            _editedAt = now;
            if (Text.Trim().Length == 0)
            {
                Name = "";
                State = NicknameState.Empty;
                return;
            }
            // An unnormalisable name clears Name, so the next valid edit always gets a fresh key.
            if (!NicknameRules.TryNormalize(Text, out string normalized))
            {
                Name = "";
                State = NicknameState.Invalid;
                return;
            }
            // A new key only when the normalised name changes, so retyping the same name keeps the
            // key.
            if (normalized != Name)
                IdempotencyKey = Guid.NewGuid().ToString("N");
            Name = normalized;
            // Every valid edit restarts the debounce, even while a check for the same name is in
            // flight.
            State = NicknameState.Waiting;
        }

        /// <summary>Returns true exactly once, when the 500 ms quiet period has passed.</summary>
        public bool TryStartCheck(double now, out string name)
        {
            name = Name;
            // Measured from the last edit, so continuous typing keeps postponing the check.
            if (State != NicknameState.Waiting || now - _editedAt < DebounceSeconds)
                return false;
            // Moving to Checking is what makes this succeed only once per edit.
            State = NicknameState.Checking;
            return true;
        }

        /// <summary>Only the reply for the still-current name is applied; stale replies vanish.</summary>
        public void Result(string name, NicknameState state)
        {
            // A reply for an older name, or one arriving after a new edit, is dropped.
            if (State == NicknameState.Checking && name == Name)
                State = state;
        }

        /// <summary>The submit refused this name with a nickname failure; mirror it.</summary>
        public void Refused(NicknameState state) => State = state;

        /// <summary>
        /// Any failure that is not about the nickname maps to Unreachable, as if the check could
        /// not be made.
        /// </summary>
        public static NicknameState FromFailure(AccountFailure failure) => failure switch
        {
            AccountFailure.None => NicknameState.Available,
            AccountFailure.NicknameTaken => NicknameState.Taken,
            AccountFailure.NicknameLocked => NicknameState.Locked,
            AccountFailure.NicknameBanned => NicknameState.Banned,
            AccountFailure.NicknameInvalid => NicknameState.Invalid,
            _ => NicknameState.Unreachable,
        };
    }
}
