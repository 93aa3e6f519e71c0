/*
 * A drive span from Start over Length; End lies just past it.
 */
namespace QuameRa.Core.Tools;

public sealed record DriveRange(long Start, long Length)
{
    public long End => Start + Length;
}
