using System;
using System.Globalization;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>What the signup may do with a birth year.</summary>
    public readonly struct AgeCheck
    {
        public readonly AgeStatus Status;
        public readonly bool NeedsThirteenTick;
        public readonly bool NeedsGuardian;

        public AgeCheck(AgeStatus status, bool thirteen, bool guardian)
        {
            Status = status;
            NeedsThirteenTick = thirteen;
            NeedsGuardian = guardian;
        }
    }

    /// <summary>
    /// Pure birth-year policy: Buddhist years for input, Gregorian for the wire, and the
    /// 13-20 band that needs extra ticks. No clock — the caller says what year it is.
    /// </summary>
    public static class AgeRule
    {
        public const int BuddhistOffset = 543;
        public const int OldestYear = 1900;

        public static int ToBuddhist(int gregorian) => gregorian + BuddhistOffset;
        public static int ToGregorian(int buddhist) => buddhist - BuddhistOffset;

        /// <summary>The current year in Thailand (UTC+7).</summary>
        public static int CurrentYear(DateTimeOffset now)
            => now.ToOffset(TimeSpan.FromHours(7)).Year;

        public static AgeCheck Judge(int birthYear, int currentYear)
        {
            // Years outside 1900 to the current year, including the 0 a blank field gives, are
            // Invalid.
            if (birthYear < OldestYear || birthYear > currentYear)
                return new AgeCheck(AgeStatus.Invalid, false, false);

            // Age by year alone, without month or day, so someone born late in the year counts a
            // year older.
            int age = currentYear - birthYear;
            if (age < 13)
                return new AgeCheck(AgeStatus.TooYoung, false, false);
            // 13 needs both ticks; 14 to 20 need only the guardian tick; 21 and over need neither.
            return new AgeCheck(AgeStatus.Ok, age == 13, age <= 20);
        }

        /// <summary>Parses the year field as typed in Buddhist form and returns Gregorian.</summary>
        public static bool TryParseBuddhist(string? text, out int gregorian)
        {
            gregorian = 0;
            // NumberStyles.None rejects signs, spaces inside and separators; only plain digits
            // parse.
            if (string.IsNullOrWhiteSpace(text) || !int.TryParse(text.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int buddhist))
                return false;
            // Typed 2550 becomes 2007; the range check is left to Judge.
            gregorian = ToGregorian(buddhist);
            return true;
        }
    }
}
