/*
 * Immutable value records for access requests, the sessions that point back to a request through
 * RequestId, and a confirmation body; they contain no logic.
 */
namespace ValriVo.Contracts;

// ---------------- Consent (access request) -------------------------------

public sealed record RequestDto(
    Guid Id, Guid ShareId, string ShareName, Guid OwnerUserId, Guid RequesterUserId,
    string RequesterName, Guid? SessionId, string Purpose, int Minutes,
    bool UsedPassword, string State, string Reason,
    DateTimeOffset CreatedAt, DateTimeOffset? DecidedAt);

// ---------------- Session -------------------------------------------------

public sealed record SessionDto(
    Guid Id, Guid RequestId, Guid ShareId, string ShareName, Guid OwnerUserId,
    Guid RequesterUserId, string Purpose, string State, DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt, DateTimeOffset? ConnectedAt, DateTimeOffset? ReleasedAt,
    string? ResultCode);

/// <summary>
/// Direct is nullable, so an unset value stays distinct from false, and Path defaults to null when
/// it is left out.
/// </summary>
public sealed record ConfirmRequest(bool? Direct, string? Path = null);
