/*
 * Pairs the AToZ flag with a label, which ToString returns for display.
 */
namespace QuameRa.App.ViewModels;

public sealed record SectionSortOption(bool AToZ, string Label)
{
    public override string ToString()=>Label;
}
