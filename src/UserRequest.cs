namespace RelayHub;

/// <summary>
/// Данные пользователя: логин, пароль, роль и доступные ему реле.
/// </summary>
public sealed record UserRequest(string Login, string Password, string Role, string[] Relays);
