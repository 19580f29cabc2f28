/*
 * Every field is nullable, so a field absent from the JSON body binds as null instead of a default
 * value.
 */
namespace RelayHub;

public sealed record CodeRequest(string? Code);
public sealed record ClaimRequest(string? Code, string? Name);
public sealed record NameRequest(string? Name);
public sealed record SetRequest(bool? On);
public sealed record SettingsRequest(bool? AutoUpdate, string? Mode, int? PulseSec, int? SleepMin);
public sealed record LinkRequest(bool? Global, string? Server);
public sealed record ButtonsRequest(string? Add, string? Remove);
