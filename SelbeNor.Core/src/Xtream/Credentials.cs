/*
 * An immutable value-equality record holding a host, username and password.
 */
namespace SelbeNor.Core.Xtream;

public sealed record Credentials(string Host, string Username, string Password);
