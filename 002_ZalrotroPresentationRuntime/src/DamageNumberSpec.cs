using System;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// What a damage number SAYS and how large it is, pure so the gate can
    /// verify it offline. The text is the hit's own amount, so no summed or
    /// cached value can ever stand in for the hit that happened.
    /// </summary>
    public readonly struct DamageNumberSpec
    {
        /// <summary>
        /// The outline colour is fixed for every spec; only the fill colour changes with the kind
        /// of number.
        /// </summary>
        public static readonly Color Outline = new Color(26f / 255f, 16f / 255f, 32f / 255f, 1f);

        /// <summary>Incoming damage on your own unit: red, legible at a glance.</summary>
        public static readonly Color TakenColor = new Color(1.0f, 0.32f, 0.3f, 1f);

        /// <summary>Healing: green, legible on anyone's bar.</summary>
        public static readonly Color HealColor = new Color(0.45f, 1.0f, 0.5f, 1f);

        /// <summary>Shield soak: pale blue, the aegis read.</summary>
        public static readonly Color AbsorbColor = new Color(0.62f, 0.85f, 1.0f, 1f);

        /// <summary>Shield reflect kickback: amber.</summary>
        public static readonly Color ReflectColor = new Color(1.0f, 0.55f, 0.2f, 1f);

        /// <summary>Perfect-block parry read: gold.</summary>
        public static readonly Color ParryColor = new Color(1.0f, 0.82f, 0.35f, 1f);

        /// <summary>Plain block read: pale icy blue.</summary>
        public static readonly Color BlockColor = new Color(0.75f, 0.93f, 1.0f, 1f);

        public readonly string Text;
        public readonly int Size;
        public readonly Color Color;
        public readonly bool IsMiss;
        public const int FontSize = 44;

        /// <summary>
        /// Everyone's damage reads in one color: the number must not become the thing
        /// that tells you WHOSE hit it is, next to a bar that already owns that identity.
        /// </summary>
        public static readonly Color Fill = Color.white;

        /// <summary>
        /// Miss and plain landed hits use the white Fill, so the colour never tells whose hit it
        /// was.
        /// </summary>
        private DamageNumberSpec(string text, bool isMiss) : this(text, isMiss, Fill) { }

        private DamageNumberSpec(string text, bool isMiss, Color color)
        {
            Text = text;
            Size = FontSize;
            Color = color;
            IsMiss = isMiss;
        }

        /// <summary>A landed hit: the number and nothing else.</summary>
        public static DamageNumberSpec ForAmount(int amount)
        {
            // "N0" with the invariant culture adds thousands separators that do not depend on the
            // player's locale: 12345 becomes "12,345".
            return new DamageNumberSpec(
                amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                isMiss: false);
        }

        /// <summary>The hit did nothing. No number is fabricated.</summary>
        public static DamageNumberSpec Miss()
        {
            return new DamageNumberSpec(
                Loc.Contains("damage.miss") ? Loc.T("damage.miss") : "Miss",
                isMiss: true);
        }

        /// <summary>
        /// The number the simulation reports for THIS damage event. Reflect reports
        /// ITS OWN amount — a dead shield knight's reflect, or a reflect over ripped
        /// armor, must never borrow the number of the attack that carried it.
        /// </summary>
        public static DamageNumberSpec From(DamageDealtEvent damage, bool takenByViewer = false)
        {
            // Reflect is checked before takenByViewer, so a reflect is always amber even when it
            // hits the viewer.
            if (damage.Source == DamageSource.Reflect) return Reflect(damage.Amount);
            if (!takenByViewer) return ForAmount(damage.Amount);
            return new DamageNumberSpec(
                damage.Amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                isMiss: false, TakenColor);
        }

        /// <summary>A heal float: the restored amount, never mistaken for damage.</summary>
        public static DamageNumberSpec Heal(int amount)
        {
            return new DamageNumberSpec(
                amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                isMiss: false, HealColor);
        }

        /// <summary>A shield's soak float: what the bar ACTUALLY lost.</summary>
        public static DamageNumberSpec Absorb(int amount)
        {
            return new DamageNumberSpec(
                amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                isMiss: false, AbsorbColor);
        }

        /// <summary>The guard's kickback: dealt purely by the shield.</summary>
        public static DamageNumberSpec Reflect(int amount)
        {
            return new DamageNumberSpec(
                amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
                isMiss: false, ReflectColor);
        }

        /// <summary>The hit was caught by the guard: a read, never a damage number.</summary>
        public static DamageNumberSpec Blocked(bool parry)
        {
            // IsMiss is true for both reads, so callers treat a guarded hit like a miss and not as
            // a landed number.
            return parry
                ? new DamageNumberSpec("Parry", isMiss: true, ParryColor)
                : new DamageNumberSpec("Block", isMiss: true, BlockColor);
        }
    }
}
