namespace QuameRa.Core;

/// <summary>Where BitLocker stands on the Windows drive, as <see cref="BitLockerTools.State"/> reads it.</summary>
public enum BitLockerState
{
    /// <summary>Not known: BitLocker isn't there, or couldn't be asked.</summary>
    Unknown,
    /// <summary>The drive isn't encrypted.</summary>
    Off,
    /// <summary>Encrypted and protected: Windows may ask for the recovery key.</summary>
    On,
    /// <summary>Encrypted, with protection suspended for a number of restarts.</summary>
    Suspended,
    /// <summary>Windows is encrypting the drive.</summary>
    Encrypting,
    /// <summary>Windows is decrypting the drive, because BitLocker is being turned off.</summary>
    Decrypting,
}
