namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Tidies the owner and display names a saved report is kept under.
/// </summary>
/// <remarks>
/// Display and report names are only trimmed of whitespace, never changed in case.
/// </remarks>
public static partial class CarSavedReportOwner
{
    public const int MaxUserNameLength = 256;
    public const int MaxNameLength = 200;

    /// <summary>The account's display name, or null when there is none.</summary>
    public static string? NormalizeDisplayName(string? displayName)
    {
        var trimmed = displayName?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : Clip(trimmed, MaxNameLength);
    }

    /// <summary>
    /// Never returns null. A blank name comes back as an empty string.
    /// </summary>
    public static string ClipName(string name) => Clip(name.Trim(), MaxNameLength);

    // Cuts never stop between the two halves of a surrogate pair.
    private static string Clip(string value, int limit)
    {
        if (value.Length <= limit)
            return value;
        // With limit 200 and a high surrogate at index 199, the cut falls at 199, dropping the
        // whole pair and leaving 199 chars.
        var cut = char.IsHighSurrogate(value[limit - 1]) ? limit - 1 : limit;
        return value[..cut];
    }
}
