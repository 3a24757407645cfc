/*
 * Lowercase string constants naming the two relay roles, host and client.
 */
namespace ValriVo.Contracts;

public static class RelayRoles
{
    public const string Host = "host";
    public const string Client = "client";
}
