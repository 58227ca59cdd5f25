/*
 * An authentication plugin named ESP whose Authenticate ignores the request and always returns a
 * failure with a fixed message.
 */
namespace BravaTro.Plugins;

public sealed class EspAuthPlugin : IAuthPlugin
{
    public string Name => "ESP";

    public AuthResult Authenticate(AuthRequest request)
        => AuthResult.Fail("ESP plugin is not implemented yet.");

}
