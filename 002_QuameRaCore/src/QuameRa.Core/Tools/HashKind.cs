namespace QuameRa.Core.Tools;

/// <summary>
/// The hash algorithms a file can be checked with.
/// </summary>
public enum HashKind
{
    /// <summary>MD5.</summary>
    Md5 = 0,
    /// <summary>SHA-1.</summary>
    Sha1 = 1,
    /// <summary>SHA-256.</summary>
    Sha256 = 2,
    /// <summary>SHA-384.</summary>
    Sha384 = 3,
    /// <summary>SHA-512.</summary>
    Sha512 = 4,
}
