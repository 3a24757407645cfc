/*
 * Turns phone input into a plus-prefixed digit string and masks it: TryNormalize strips spaces and
 * hyphens, rewrites 00 and bare China-mobile forms to +, then validates, with +86 limited to
 * 11-digit mobiles.
 */
using System.Linq;

namespace ValriVo.Contracts;

public static class PhoneNumbers
{
    public static bool TryNormalize(string? value, out string normalized)
    {
        var candidate = (value ?? string.Empty).Trim().Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

        if (candidate.StartsWith("00", StringComparison.Ordinal))
        {
            candidate = "+" + candidate[2..];
        }
        else if (candidate.Length == 11
                 && candidate[0] == '1'
                 && candidate.All(char.IsAsciiDigit))
        {
            // Eleven digits starting with 1, e.g. 13812345678, become +8613812345678.
            candidate = "+86" + candidate;
        }
        else if (candidate.Length == 13
                 && candidate.StartsWith("86", StringComparison.Ordinal)
                 && candidate.All(char.IsAsciiDigit))
        {
            candidate = "+" + candidate;
        }

        // Set even on failure, so callers must check the returned flag.
        normalized = candidate;
        var valid = candidate.StartsWith('+')
                    && candidate.Length is >= 8 and <= 16
                    && candidate[1..].All(char.IsAsciiDigit);
        if (valid && candidate.StartsWith("+86", StringComparison.Ordinal))
        {
            valid = candidate.Length == 14 && candidate[3] == '1';
        }

        return valid;
    }

    /// <summary>
    /// +8613812345678 masks to +86138****5678; inputs under 8 chars give just stars.
    /// </summary>
    public static string Mask(string normalized) =>
        normalized.Length < 8
            ? "****"
            : $"{normalized[..^8]}****{normalized[^4..]}";
}
