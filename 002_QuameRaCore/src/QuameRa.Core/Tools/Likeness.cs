namespace QuameRa.Core.Tools;

/// <summary>
/// How likely one file is to be the same thing as another, in several
/// independent ways — how its name reads, its size, its content, and
/// (for images) how it looks. Each way is a number from 0 to 1, kept
/// separate rather than folded into one score too early.
/// <see cref="ByName"/> is set when the user lets a name match count as
/// enough on its own.
/// <see cref="Score"/> and <see cref="Why"/> both build on it.
/// </summary>
public sealed record Likeness(
    double Name,
    double Size,
    double Content,
    double? Picture,
    bool ByName = false)
{
    /// <summary>
    /// Overall likeness, 0–1, as the one number the threshold slider compares
    /// it to, capped at 99%. The perceived likeness is the better of content
    /// and picture. Two weighted totals are worked out from it: one with
    /// perceived 85%, name 10%, size 5%, and a stricter one with perceived
    /// 60%, name 30%, size 10%. The picture likeness alone also counts.
    /// The highest of these is taken.
    ///
    /// A name only counts on its own when <see cref="ByName"/> is set — the
    /// user turning on "remove copies where only the names are alike". Then
    /// the name weighs 90% and the better of perceived and size 10%.
    /// </summary>
    public double Score
    {
        get
        {
            double perceived = Math.Max(Content, Picture ?? 0.0);
            double allWays = (perceived * 0.85) + (Name * 0.1) + (Size * 0.05);
            // Beats allWays when name and size are high: content 0.9, name 1, size 1 gives 0.94
            // here against 0.915 there.
            double strictness = (perceived * 0.6) + (Name * 0.3) + (Size * 0.1);
            double inPictureTerms = Picture ?? 0.0;
            // When ByName is off this term is 0, so it can never beat the other terms for in-range
            // inputs.
            double byNameTerms = ByName ? (Name * 0.9) + (Math.Max(perceived, Size) * 0.1) : 0.0;
            // The 0.99 cap means identical files still never show 100%.
            return Math.Clamp(Math.Max(Math.Max(allWays, strictness), Math.Max(inPictureTerms, byNameTerms)),
                              0.0,
                              0.99);
        }
    }

    /// <summary>The whole number the user sees for "<paramref name="share"/>".</summary>
    /// <param name="share">A fraction from 0 to 1.</param>
    public static string Pct(double share) =>
        Math.Round(share * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A plain sentence naming the ways this pair counted as the same.
    /// Empty when nothing is worth calling out.
    /// </summary>
    public string Why
    {
        get
        {
            var bits = new List<string>();
            if (Picture is { } picture && picture >= 0.84375) bits.Add("pictures look " + Pct(picture) + " alike");
            if (Content >= 0.05)
            {
                // Capped to agree with Score, so content near 1 shows 99% instead of rounding to
                // 100%.
                bits.Add("contents " + Pct(Math.Min(Content, 0.99)) + " the same");
            }
            // 0.999 rather than 1 so near-exact values read "same name" instead of "100% alike".
            if (Name >= 0.999) bits.Add("same name");
            else if (Name >= 0.5) bits.Add("names " + Pct(Name) + " alike");
            if (Size >= 0.999) bits.Add("same size");
            else if (Size >= 0.5) bits.Add("sizes " + Pct(Size) + " alike");
            if (bits.Count == 0) return "";
            string joined = string.Join(", ", bits);
            // Safe to index: bits is non-empty and each entry starts with a letter.
            return char.ToUpperInvariant(joined[0]) + joined[1..];
        }
    }
}
