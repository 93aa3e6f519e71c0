namespace QuameRa.Core.Util;

/// <summary>
/// One command-line switch as the reference lists it: its name, how it is written, what it does
/// and an example.
/// </summary>
/// <param name="Name">The switch without its slash, such as "clean".</param>
/// <param name="Usages">Each way of writing it.</param>
/// <param name="Lines">What it does, one sentence or two a line.</param>
/// <param name="Example">A command that uses it.</param>
public sealed record CliSwitch(string Name, IReadOnlyList<string> Usages, IReadOnlyList<string> Lines, string Example);
