using System;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Model
{
    /// <summary>
    /// How long a notice stays up, and how long its highlight motion runs, in
    /// seconds — reading time scales with the words so a ticker can be read at
    /// all (`HG:UI:A-025`).
    /// </summary>
    /// <remarks>
    /// A floor per item, not per frame: the 3-second floor is what makes a short
    /// notice readable, the per-character term is what makes a long one readable
    /// in the same window. Pure — the component that shows the notice calls it
    /// rather than recomputing (`HG:UI:A-025`).
    /// </remarks>
    public static class NoticeTiming
    {
        /// <summary>Seconds every notice stays up regardless of its length.</summary>
        public const double ReadingBaseSeconds = 3.0;
        /// <summary>Reading speed added on top of the base, in characters per second.</summary>
        public const double ReadingCharactersPerSecond = 40.0;
        /// <summary>Highlight length, in units of the board's motion base.</summary>
        public const int HighlightBaseMotions = 3;

        /// <summary>Seconds <paramref name="text"/> takes to read. Counted in text
        /// elements, so an emoji or a combining mark counts once.</summary>
        public static double ReadingSeconds(string text) =>
            ReadingBaseSeconds + new System.Globalization.StringInfo(text).LengthInTextElements
                / ReadingCharactersPerSecond;

        /// <summary>The highlight's motion length under the board's motion base.</summary>
        public static double HighlightSeconds(double motionBaseSeconds) =>
            HighlightBaseMotions * motionBaseSeconds;
    }

    /// <summary>
    /// The board's text scale — the client's per-user knob for font size
    /// (`HG:UI:A-025`).
    /// </summary>
    public static class TextScale
    {
        /// <summary>The stored scale, defended where the whole client reads it: a
        /// value from a damaged profile can be zero, negative, NaN or infinite,
        /// and every consumer hung off this number needs a size greater than
        /// zero. Non-finite or not above zero -> 1; otherwise clamped between the
        /// tunables' minimum and maximum (`HG:UI:A-025`).</summary>
        public static float Bounded(UiScaleTunables tunables, float textSize) =>
            !float.IsFinite(textSize) || textSize <= 0f
                ? 1.0f
                : Math.Clamp(textSize, tunables.MinTextSize, tunables.MaxTextSize);

        /// <summary>A design token's pixel size under the text scale, floored at 1
        /// so a tiny scale can still never hand <c>draw_string</c> a zero or
        /// negative font size, and severed from a corrupt number before rounding
        /// (`HG:UI:A-025`).</summary>
        public static int FontSize(UiScaleTunables tunables, int tokenSize, float textSize) =>
            Math.Max(1, (int)MathF.Round(tokenSize * Bounded(tunables, textSize)));
    }
}
