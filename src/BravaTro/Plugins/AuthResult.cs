/*
 * Outcome of a plugin's Authenticate call, built through the Ok and Fail factories.
 */
namespace BravaTro.Plugins;

public sealed class AuthResult
{
    public bool Success { get; init; }
    public string Token { get; init; }
    public string Method { get; init; }
    public string Message { get; init; }

    /// <summary>
    /// Success result; Message stays null.
    /// </summary>
    public static AuthResult Ok(string token, string method) =>
        new AuthResult { Success = true, Token = token, Method = method };

    /// <summary>
    /// Failure result; Token and Method stay null.
    /// </summary>
    public static AuthResult Fail(string message) =>
        new AuthResult { Success = false, Message = message };
}
