/*
 * Declares sealed, immutable positional records holding share, password, rename, resolve, connect
 * and reason data; each record compares by value, not by reference.
 */
namespace ValriVo.Contracts;

public sealed record SharePreviewDto(string ShareCode, string DisplayName, string Manufacturer, string Product, bool IsOnline, bool ShareEnabled, bool HasPassword);
public sealed record SharingRequest(bool ShareEnabled);
public sealed record SharePasswordRequest(string Password);
public sealed record RenameRequest(string DisplayName);
public sealed record ResolveShareRequest(string ShareCode);
/// <summary>
/// Nothing here limits Minutes, so any int, including zero or a negative number, is kept as given.
/// </summary>
public sealed record ConnectRequest(string ShareCode, string Password, string Purpose, int Minutes);
public sealed record ReasonRequest(string Reason);
