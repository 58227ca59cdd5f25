/*
 * An authentication plugin named NFC whose Authenticate ignores the request and always returns a
 * failure with a fixed message.
 */
namespace BravaTro.Plugins;

public sealed class NfcAuthPlugin : IAuthPlugin
{
    public string Name => "NFC";

    public AuthResult Authenticate(AuthRequest request)
        => AuthResult.Fail("NFC plugin is not implemented yet.");
}
