using QuameRa.App;
using QuameRa.Core.Util;

namespace QuameRa.Tests;

public class AppearanceTests
{
    [Theory]
    [InlineData("teal", "Teal")]           // a name in another spelling
    [InlineData(" Default ", "")]          // the older word for the palette's own
    [InlineData("System", "Windows")]      // the older word for the Windows accent
    [InlineData("Lagoon", "Teal")]         // named after a palette, as accents once were
    [InlineData("#2563eb", "Blue")]        // a colour saved by the older picker
    [InlineData("#123456", "")]            // a colour no swatch has
    public void OlderAccentValuesMigrate(string saved, string expected) =>
        Assert.Equal(expected, AccentColors.Migrate(saved));

    [Fact]
    public void AccentInEffectDependsOnThePalette()
    {
        // Gold is Honey's own accent: under Honey it is the theme accent, under Classic an override.
        Assert.DoesNotContain("Gold", AccentColors.NamesFor(Palette.Honey));
        // An accent equal to the palette's own accent counts as no override, so it comes back
        // empty.
        Assert.Equal("", AccentColors.Effective("Gold", Palette.Honey));
        // The same name in another case, under a palette it doesn't belong to, stays an override.
        Assert.Equal("Gold", AccentColors.Effective("gold", Palette.Classic));
        Assert.Equal("Windows", AccentColors.Effective("Windows", Palette.Lagoon));
        Assert.Equal("", AccentColors.Effective("Mauve", Palette.Glacier));
        // The scheme's swatch for Honey is the Gold that NamesFor leaves out.
        Assert.Equal("Gold", AccentShades.SchemeSwatch(Palette.Honey.ToString()));
    }

    /// <summary>
    /// 124 is 12.4 steps, so 120; 125 goes up to 130; 0 clamps to 90; int.MaxValue clamps to 200.
    /// </summary>
    [Theory]
    [InlineData(124, 120)]
    [InlineData(125, 130)]
    [InlineData(0, 90)]
    [InlineData(int.MaxValue, 200)]
    public void TextSizeIsKeptInRangeAndSteps(int percent, int expected) =>
        Assert.Equal(expected, TextSize.Normalize(percent));
}
