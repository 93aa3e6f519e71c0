namespace QuameRa.Core.Tools;

/// <summary>
/// One pass over the freed space. <see cref="Fill"/> is null when the pass writes random data instead of
/// a fixed byte.
/// </summary>
public sealed record WipePass(byte? Fill)
{
    public bool IsRandom => Fill is null;

    /// <summary>
    /// Any fill byte other than 0x00 or 0xFF is shown as two-digit hex, so 0xAA becomes "0xAA".
    /// </summary>
    public string Name => Fill switch
    {
        null => "Random Data",
        0x00 => "Zeros",
        0xFF => "Ones",
        var b => $"0x{b:X2}",
    };
}
