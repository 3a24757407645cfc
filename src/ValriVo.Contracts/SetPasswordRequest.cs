/*
 * Immutable record pairing a password string with a code string, compared by value.
 */
namespace ValriVo.Contracts;

public sealed record SetPasswordRequest(string Password, string Code);
