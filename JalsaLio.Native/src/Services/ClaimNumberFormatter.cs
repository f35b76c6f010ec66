/*
 * Recognizes 15-digit claim numbers and rewrites them in the dashed 5-2-8 form.
 * TryNormalizeClaimNumber is the lenient path. It trims the input, folds typographic dashes to
 * hyphens, then tries patterns from strictest to loosest: the exact form, a claim= parameter,
 * separated groups, and a bare 15-digit run. It always emits dashed output.
 * FormatClaimNumberDigits is the keystroke path and rebuilds partial input from its digits alone.
 * The remaining helpers are stateless checks on raw text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalsaLio.Native.Services;

/// <summary>
/// Claim number format: xxxxx-xx-xxxxxxxx (5-2-8 = 15 digits).
/// </summary>
internal static partial class ClaimNumberFormatter
{
    internal const string ExpectedFormat = "xxxxx-xx-xxxxxxxx";
    internal const string ExampleClaim = "10985-03-20030800";
    internal const int RequiredDigitCount = 15;

    [GeneratedRegex(@"^\d{5}-\d{2}-\d{8}$")]
    private static partial Regex StrictClaimPattern();

    /// <summary>
    /// The case-insensitive "claim=" key must not follow a letter or digit, so "xclaim=" is
    /// rejected. Dashes between the groups are optional, and the trailing (?!\d) rejects a 16th
    /// digit. For example, "?claim=109850320030800" gives the groups 10985, 03 and 20030800.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<![A-Z0-9])claim\s*=\s*(\d{5})-?(\d{2})-?(\d{8})(?!\d)")]
    private static partial Regex ClaimQrParamPattern();

    /// <summary>
    /// Each gap may be any one dash, whitespace, underscore, dot, slash or colon, and the two gaps
    /// need not match: "10985_03.20030800" is accepted. The lookarounds stop a match inside a
    /// longer digit run.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{5})[-\s_./:](\d{2})[-\s_./:](\d{8})(?!\d)")]
    private static partial Regex SeparatedClaimPattern();

    /// <summary>
    /// Matches exactly 15 contiguous digits with no digit on either side, so a 16-digit run does
    /// not match at all.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d{5})(\d{2})(\d{8})(?!\d)")]
    private static partial Regex Compact15DigitClaimPattern();

    [GeneratedRegex(@"^[\d\-\s]*$")]
    private static partial Regex InteractiveDigitInputPattern();

    public static bool IsStrictClaimNumber(string? value)
    {
        // Trims before matching, so surrounding whitespace is accepted. The value itself must
        // already be exactly 5-2-8 with hyphen-minus separators.
        return !string.IsNullOrWhiteSpace(value) && StrictClaimPattern().IsMatch(value.Trim());
    }

    /// <summary>
    /// True when the raw string contains only digits, dashes, and whitespace.
    /// Used to decide whether claim formatting / error logging should apply.
    /// </summary>
    public static bool IsInteractiveDigitInput(string? raw)
    {
        // Null becomes empty, which the *-quantified pattern accepts, so null and empty input both
        // return true.
        return InteractiveDigitInputPattern().IsMatch(raw ?? string.Empty);
    }

    public static int CountDigits(string? raw)
    {
        // Null or empty input gives 0. Only the characters 0-9 are counted.
        if (string.IsNullOrEmpty(raw))
        {
            return 0;
        }

        var count = 0;
        foreach (var character in raw)
        {
            if (character is >= '0' and <= '9')
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Progressive formatter used by the field editor on every keystroke.
    /// Extracts all digits from the input (ignoring non-digit characters such
    /// as dashes or spaces inserted by formatting), caps at 15, then rebuilds
    /// the display using the canonical 5-2-8 template:
    /// 1-5 digits → raw digits[-]
    /// 6-7 digits → 5-dd[-]
    /// 8-15 digits → 5-2-remainder
    /// 
    /// When <paramref name="isDeleting"/> is true, the trailing "-" that normally
    /// auto-appears at the 5- and 7-digit boundaries is suppressed, allowing the
    /// user to backspace through the dash into the preceding digit region.
    /// </summary>
    public static string FormatClaimNumberDigits(string? raw, bool isDeleting = false)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Extract digits directly into a StringBuilder — avoids intermediate arrays.
        var digits = new StringBuilder(RequiredDigitCount);
        foreach (var character in raw)
        {
            if (character is >= '0' and <= '9')
            {
                digits.Append(character);
                // Stops at 15 digits, so extra typed or pasted digits are dropped rather than
                // growing the last group.
                if (digits.Length == RequiredDigitCount)
                {
                    break;
                }
            }
        }

        var d = digits.ToString();
        var len = d.Length;

        if (len <= 5)
        {
            // "10985" gives "10985-" while typing, but stays "10985" while deleting, so backspace
            // can reach the fifth digit.
            return !isDeleting && len == 5 ? d + "-" : d;
        }

        if (len <= 7)
        {
            var formatted = d[..5] + "-" + d[5..];
            // "109850" gives "10985-0". "1098503" gives "10985-03-" while typing and "10985-03"
            // while deleting.
            return !isDeleting && len == 7 ? formatted + "-" : formatted;
        }

        // The last group takes whatever digits remain, 1 to 8 of them: "10985032" gives
        // "10985-03-2".
        return $"{d[..5]}-{d[5..7]}-{d[7..]}";
    }

    public static bool TryNormalizeClaimNumber(string? raw, out string normalizedClaim)
    {
        normalizedClaim = string.Empty;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Dash folding runs before every pattern, so "10985–03–20030800" written with en dashes
        // passes the strict check directly.
        var normalizedDashes = NormalizeDashes(raw.Trim());
        if (IsStrictClaimNumber(normalizedDashes))
        {
            normalizedClaim = normalizedDashes;
            return true;
        }

        var claimQrMatch = ClaimQrParamPattern().Match(normalizedDashes);
        if (claimQrMatch.Success)
        {
            normalizedClaim = FormatGroups(claimQrMatch);
            return true;
        }

        // Text starting with these prefixes is rejected once the claim= form has failed. This
        // stops the looser patterns below from reading digits inside such text as a claim, while a
        // claim= parameter inside it is still honoured.
        if (normalizedDashes.StartsWith("warranty_images_", StringComparison.OrdinalIgnoreCase)
            || normalizedDashes.StartsWith("jalsalio_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var separatedMatch = SeparatedClaimPattern().Match(normalizedDashes);
        if (separatedMatch.Success)
        {
            normalizedClaim = FormatGroups(separatedMatch);
            return true;
        }

        // As the last resort, a bare 15-digit run anywhere in the text is accepted: "ref
        // 109850320030800" gives "10985-03-20030800".
        var compactMatch = Compact15DigitClaimPattern().Match(normalizedDashes);
        if (compactMatch.Success)
        {
            normalizedClaim = FormatGroups(compactMatch);
            return true;
        }

        return false;
    }

    private static string FormatGroups(Match match)
    {
        return $"{match.Groups[1].Value}-{match.Groups[2].Value}-{match.Groups[3].Value}";
    }

    /// <summary>
    /// Normalize typographic dash characters (en-dash, em-dash, figure dash)
    /// to the standard hyphen-minus so pattern-matching works regardless of
    /// what dash character the upstream system used.
    /// </summary>
    private static string NormalizeDashes(string value)
    {
        return value.Replace('‐', '-').Replace('‑', '-').Replace('‒', '-').Replace('–', '-').Replace('—', '-');
    }
}
