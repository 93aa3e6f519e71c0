namespace QuameRa.App;

/// <summary>The colour schemes. Honey is everyone's; the others come with Supporter.</summary>
public enum Palette
{
    /// <summary>Warm cream and gold.</summary>
    Honey,
    /// <summary>Crisp white and blue.</summary>
    Classic,
    /// <summary>Calm blue-grey.</summary>
    Glacier,
    /// <summary>Deep blue and clear water.</summary>
    Lagoon,
}
