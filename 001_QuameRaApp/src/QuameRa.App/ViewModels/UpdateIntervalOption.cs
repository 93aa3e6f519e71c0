/*
 * Pairs an update interval with a label, which ToString returns so lists show it.
 */
using QuameRa.Core.Updates;

namespace QuameRa.App.ViewModels;

public sealed record UpdateIntervalOption(UpdateInterval Interval, string Label)
{
    public override string ToString()=>Label;
}
