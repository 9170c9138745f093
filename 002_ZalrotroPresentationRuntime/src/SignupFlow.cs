using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Terms -> age -> nickname signup state, engine-free and deterministic. The year is typed in
    /// Buddhist form and kept Gregorian on the wire; a 13-year-old must tick the 13+
    /// self-declaration and anyone up to 20 the guardian tick, and every required field must be
    /// complete before the nickname step or its submit is offered. The ticks are UI gates only.
    /// </summary>
    public sealed class SignupFlow
    {
        private readonly int _currentYear;

        public SignupFlow(int currentYear)
        {
            _currentYear = currentYear;
        }

        public SignupStep Step { get; private set; }
        public string BirthYearText { get; private set; } = "";
        public bool ThirteenTick { get; private set; }
        public bool GuardianTick { get; private set; }
        public bool Submitting { get; private set; }
        public AccountFailure Failure { get; private set; }
        /// <summary>
        /// Bumped on every change so a view can redraw only when it differs.
        /// </summary>
        public int Version { get; private set; }
        public NicknameCheck Nickname { get; } = new();

        /// <summary>Gregorian year taken from the field, 0 while empty or unparsable.</summary>
        public int BirthYear => AgeRule.TryParseBuddhist(BirthYearText, out int y) ? y : 0;

        public AgeCheck Age => AgeRule.Judge(BirthYear, _currentYear);

        /// <summary>The gates that must hold before the nickname step.</summary>
        public bool AgeComplete => Age.Status == AgeStatus.Ok
            && (!Age.NeedsThirteenTick || ThirteenTick)
            && (!Age.NeedsGuardian || GuardianTick);

        public bool CanSubmit => Step == SignupStep.Nickname && AgeComplete
            && Nickname.CanSubmit && !Submitting;

        /// <summary>Moves from the terms step to the age step.</summary>
        public void AcceptTerms()
        {
            if (Step == SignupStep.Terms)
                Go(SignupStep.Age);
        }

        public void Back()
        {
            if (Step == SignupStep.Age)
                Go(SignupStep.Terms);
            else if (Step == SignupStep.Nickname && !Submitting)
                Go(SignupStep.Age);
        }

        public void SetBirthYear(string text)
        {
            // Non-digits are stripped, so pasted text like "2,550" becomes "2550".
            var digits = new StringBuilder();
            foreach (char c in text ?? "")
                if (c is >= '0' and <= '9')
                    digits.Append(c);
            BirthYearText = digits.ToString();
            // Editing the year clears any earlier failure message.
            Failure = AccountFailure.None;
            Version++;
        }

        /// <summary>±1 year. From empty it starts at the current year.</summary>
        public void StepBirthYear(int delta)
        {
            // From an empty or unparsable field the delta is ignored and the field starts at the
            // current year.
            int year = BirthYear == 0 ? _currentYear : BirthYear + delta;
            // Clamped to 1900 to the current year, the same range Judge accepts.
            year = Math.Max(1900, Math.Min(_currentYear, year));
            SetBirthYear(AgeRule.ToBuddhist(year).ToString(CultureInfo.InvariantCulture));
        }

        public void SetThirteenTick(bool on) { ThirteenTick = on; Version++; }
        public void SetGuardianTick(bool on) { GuardianTick = on; Version++; }

        /// <summary>Moves on to the nickname step once the age gates hold.</summary>
        public void ContinueFromAge()
        {
            if (Step == SignupStep.Age && AgeComplete)
                Go(SignupStep.Nickname);
        }

        public void BeginSubmit()
        {
            Submitting = true;
            Failure = AccountFailure.None;
            Version++;
        }

        /// <summary>Mirrors a nickname-related refusal onto the client check.</summary>
        public void EndSubmit(AccountFailure failure)
        {
            Submitting = false;
            Failure = failure;
            // Only nickname failures reach the check; other failures leave its state so a retry
            // can resubmit.
            switch (failure)
            {
                case AccountFailure.NicknameTaken: Nickname.Refused(NicknameState.Taken); break;
                case AccountFailure.NicknameLocked: Nickname.Refused(NicknameState.Locked); break;
                case AccountFailure.NicknameBanned: Nickname.Refused(NicknameState.Banned); break;
                case AccountFailure.NicknameInvalid: Nickname.Refused(NicknameState.Invalid); break;
            }
            Version++;
        }

        /// <summary>
        /// Every step change clears the failure so an old message never shows on a new step.
        /// </summary>
        private void Go(SignupStep step)
        {
            Step = step;
            Failure = AccountFailure.None;
            Version++;
        }
    }
}
