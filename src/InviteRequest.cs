/*
 * Plain data records for invitation requests, staff relay lists and invitation tokens.
 */
namespace RelayHub;

public sealed record InviteRequest(string Email, string[] Relays);

public sealed record StaffRelays(string[] Relays);

public sealed record InviteToken(string Token, string Password);
