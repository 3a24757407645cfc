/*
 * Immutable data records: tickets that pair a relay ticket with an optional direct ticket, and a
 * USB sample that groups exchange records under one session id.
 */
namespace ValriVo.Contracts;

public sealed record ConnectTicket(SessionDto Session, RelayTicket Relay, string BusId, DirectTicket? Direct = null);
/// <summary>
/// Callers may omit Direct and CollectOpening, which then default to null and false.
/// </summary>
public sealed record HostWork(Guid SessionId, string BusId, RelayTicket Relay, DateTimeOffset ExpiresAt, DirectTicket? Direct = null, bool CollectOpening = false);
public sealed record DirectCandidates(IReadOnlyList<string> Candidates);

public sealed record UsbOpeningSample(Guid SessionId, string? BcdDevice, string? DeviceClass, int InterfaceCount, string? EndReason, string? AppVersion, IReadOnlyList<UsbExchangeDto> Exchanges);
public sealed record UsbExchangeDto(int AtMs, int Endpoint, bool IsIn, string? Setup, string? Sent, int SentLength, int Status, string? Received, int ReceivedLength, int Repeats);
