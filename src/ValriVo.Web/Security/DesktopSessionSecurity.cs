/*
 * Reads the expected desktop session token from an environment variable and checks a request's
 * session cookie against it.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValriVo.Web.Security;

public static class DesktopSessionSecurity
{
    public const string TokenEnvironmentVariable = "VALRIVO_DESKTOP_SESSION_TOKEN";
    public const string CookieName = "ValriVoDesktopSession";

    public static string? ReadConfiguredToken()
    {
        var value = Environment.GetEnvironmentVariable(TokenEnvironmentVariable)?.Trim();
        // A token that is unset or all whitespace becomes null; surrounding spaces are trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public static bool IsAuthorized(HttpRequest request, string expectedToken)
    {
        if (!request.Cookies.TryGetValue(CookieName, out var actual))
        {
            return false;
        }

        var actualBytes = Encoding.UTF8.GetBytes(actual);
        var expectedBytes = Encoding.UTF8.GetBytes(expectedToken);
        // Lengths are compared first, and FixedTimeEquals takes the same time wherever the bytes
        // first differ.
        return actualBytes.Length == expectedBytes.Length
               && CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes);
    }
}
