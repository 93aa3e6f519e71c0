using System.Text.Json;

namespace QuameRa.Core.Supporter;

/// <summary>
/// Supporter codes, checked offline against a public key. Verifying only needs the public half,
/// so the private half (which makes codes) never has to ship.
///
/// The format is two halves joined by a dot: base64url of the JSON payload, then base64url of an
/// ECDSA signature (SHA-256) over that payload.
/// </summary>
public static class SupporterCode
{
    /// <summary>
    /// Checks a code. A genuine code whose id is on the withdrawn list is reported as withdrawn,
    /// with no licence.
    /// </summary>
    public static (CodeStatus Status, SupporterLicense? License) Verify(
        string code, string publicKeyPem, IEnumerable<string>? withdrawnIds = null)
    {
        // Whitespace anywhere is dropped, so codes pasted with line breaks or spaces still verify.
        // A null code ends up Empty.
        code = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (code.Length == 0) return (CodeStatus.Empty, null);

        var parts = code.Split('.');
        // There must be exactly one dot. "a.b.c" is malformed.
        if (parts.Length != 2) return (CodeStatus.Malformed, null);

        byte[] payload, signature;
        // Bad characters throw FormatException, and so does a length that no padding can fix, such
        // as 5 characters.
        try { payload = FromBase64Url(parts[0]); signature = FromBase64Url(parts[1]); }
        catch (FormatException) { return (CodeStatus.Malformed, null); }

        try
        {
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // The signature covers the raw payload bytes, checked before any JSON is read. Both
            // this call and SignData use the default signature format, so they agree.
            if (!key.VerifyData(payload, signature,
                                System.Security.Cryptography.HashAlgorithmName.SHA256))
                return (CodeStatus.BadSignature, null);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or ArgumentException) // ArgumentException: no key
        {
            // A missing or bad public key gives Unverifiable, not BadSignature, so users are not
            // told a genuine code is invalid.
            return (CodeStatus.Unverifiable, null);
        }

        SupporterLicense? license;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // "id" is required. GetProperty throws when it is missing or the root is not an
            // object, and GetString throws when it is not a string. All of these end as Malformed.
            var id = root.GetProperty("id").GetString();
            var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            // "issued" is optional. When it is missing or unparsable, the date is
            // default(DateOnly).
            var issued = (root.TryGetProperty("issued", out var i)
                && DateOnly.TryParse(i.GetString(), out var d)) ? d : default;
            license = string.IsNullOrWhiteSpace(id) ? null : new SupporterLicense(id, name, issued);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
        {
            license = null;
        }
        if (license is null) return (CodeStatus.Malformed, null);

        // This is checked only after the signature passes, so only genuine codes are reported as
        // withdrawn. Ids are compared ignoring case.
        if (withdrawnIds is not null
            && withdrawnIds.Contains(license.Id, StringComparer.OrdinalIgnoreCase))
            return (CodeStatus.Withdrawn, null);

        return (CodeStatus.Valid, license);
    }

    /// <summary>
    /// Creates a code. Lives beside the verifier so the two cannot drift apart over the wire format.
    /// </summary>
    public static string Create(SupporterLicense license, string privateKeyPem)
    {
        // The signed bytes are exactly the bytes shipped, so verifying never depends on
        // serializing again.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["id"] = license.Id,
            ["name"] = license.Name,
            ["issued"] = license.Issued.ToString("yyyy-MM-dd"),
        });
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        var signature = key.SignData(payload, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return ToBase64Url(payload) + "." + ToBase64Url(signature);
    }

    /// <summary>
    /// The withdrawn-code list as it is published: one id per line, with "#" comments and blank
    /// lines ignored, so the list can say why each one was withdrawn.
    /// </summary>
    public static IReadOnlyList<string> ParseWithdrawnList(string text) =>
        text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToList();

    /// <summary>What the thanks screen should say for each outcome.</summary>
    public static string Describe(CodeStatus status) => status switch
    {
        CodeStatus.Valid => "Thank you! Your supporter code is active.",
        CodeStatus.Empty => "Enter the code you received after supporting QuameRa.",
        CodeStatus.Malformed => "That doesn't look like a supporter code. Check that you copied all of it.",
        CodeStatus.BadSignature => "That code isn't valid. Check that you copied all of it, "
                                    + "or contact us for help.",
        CodeStatus.Withdrawn => "That code has been withdrawn. Contact us if you think this is a mistake.",
        CodeStatus.Unverifiable => "Supporter codes can't be checked on this computer. Contact us for help.",
        _ => "",
    };

    /// <summary>
    /// Padding is stripped: one byte gives "AQ==", which becomes "AQ".
    /// </summary>
    private static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four. A length of 6 gains 2 '=' characters, and a
        // length of 8 gains none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
