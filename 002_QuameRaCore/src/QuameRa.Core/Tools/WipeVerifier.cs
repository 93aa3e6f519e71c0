/*
 * Carries the number of mismatches found when reading a wipe back.
 */
namespace QuameRa.Core.Tools;

public sealed record WipeReadBack(long Mismatches);
