/*
 * Two immutable records hold a device's status snapshot, with its latest battery reading nested as
 * a Battery value.
 */
namespace RelayHub;

/// <summary>
/// Positional record with value equality and init-only properties; the last six parameters default
/// to null, so callers may pass only the first ten, and a changed snapshot needs a new instance,
/// for example through a with-expression.
/// </summary>
public sealed record DeviceState(
    string ChipId,
    string Code,
    bool IsRelay,
    bool IsStandalone,
    string Version,
    string Ip,
    string OtaStatus,
    Battery Battery,
    string? LanIp,
    DateTime LastSeen,
    string? Cfg = null,
    string? PendingCfg = null,
    string? Network = null,
    DateTime? OnlineSince = null,
    DateTime? OfflineAt = null,
    string? ReconnectMarks = null);
/// <summary>
/// The reading carries its own timestamp At, so its age can differ from the device's LastSeen.
/// </summary>
public sealed record Battery(double Volts, string State, DateTime At);
