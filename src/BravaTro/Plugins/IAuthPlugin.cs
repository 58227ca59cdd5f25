/*
 * Contract for authentication plugins: a Name and an Authenticate call returning an AuthResult.
 */
namespace BravaTro.Plugins;

public interface IAuthPlugin
{
    string Name { get; }
    AuthResult Authenticate(AuthRequest request);
}
