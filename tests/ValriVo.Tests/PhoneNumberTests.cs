/*
 * Checks that PhoneNumbers.TryNormalize turns several written forms into one +country form and
 * refuses malformed input, and that Mask hides the middle digits of a normalized number.
 */
using ValriVo.Contracts;

namespace ValriVo.Tests;

public class PhoneNumberTests
{
    [Theory]
    [InlineData("138 1234-5678", "+8613812345678")]
    [InlineData("8613812345678", "+8613812345678")]
    [InlineData("0085291234567", "+85291234567")]
    public void Accepts_and_normalizes(string input, string expected)
    {
        Assert.True(PhoneNumbers.TryNormalize(input, out var normalized));
        Assert.Equal(expected, normalized);
        // Keeps everything but the last 8 characters, then four stars, then the last 4:
        // "+8613812345678" becomes "+86138****5678".
        Assert.Equal(expected[..^8] + "****" + expected[^4..], PhoneNumbers.Mask(normalized));
    }

    /// <summary>
    /// Refused cases: null, too short, an invalid mainland prefix, one digit too many, and a
    /// letter.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("12345")]
    [InlineData("+8623812345678")]
    [InlineData("+86138123456789")]
    [InlineData("1381234567a")]
    public void Refuses(string? input) => Assert.False(PhoneNumbers.TryNormalize(input, out _));
}
