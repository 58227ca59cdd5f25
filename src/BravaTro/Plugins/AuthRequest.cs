/*
 * Plugin input; ClientHost stays null unless set, while Username and Domain default to empty.
 */
namespace BravaTro.Plugins;

public sealed class AuthRequest
{
    public string ClientHost { get; init; }
    public string Username { get; init; } = "";
    public string Domain { get; init; } = "";
}
