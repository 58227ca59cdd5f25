using System.Security.Cryptography;
using System.Text.Json;

namespace BravaTro;

/// <summary>
/// MVP challenge‑response: a session holds one random challenge; the phone answers
/// <c>{"type":"response","did":..,"nonce":..,"hmac":base64}</c> with HMAC‑SHA256(key, challenge bytes),
/// the key being read from <c>mvp_hmac.key</c> on each request.
/// </summary>
public class MvpHmacAuthHandler(string keyPath, int sessionTimeoutSec)
{
    private readonly object _lock = new();
    private byte[]? _challenge;
    private DateTime _issuedUtc;

    public bool SessionActive
    {
        get
        {
            lock (_lock)
            {
                // The lock is reentrant, so TryVerifyResponse can read this while already holding
                // it.
                return _challenge != null && DateTime.UtcNow < _issuedUtc.AddSeconds(sessionTimeoutSec);
            }
        }
    }

    public void BeginSession()
    {
        lock (_lock)
        {
            // A new challenge replaces the old one, so answers computed for the old one no longer
            // verify.
            _challenge = RandomNumberGenerator.GetBytes(32);
            _issuedUtc = DateTime.UtcNow;
        }
    }

    public string GetChallengeLine()
    {
        lock (_lock)
        {
            if (_challenge == null) return "";
            // Returns "" when no challenge exists, and callers skip sending in that case. ts is
            // the issue time in Unix seconds.
            return JsonSerializer.Serialize(new
            {
                type = "challenge",
                nonce = Convert.ToBase64String(_challenge),
                ts = new DateTimeOffset(_issuedUtc).ToUnixTimeSeconds()
            }) + "\n";
        }
    }

    public bool TryVerifyResponse(string line, int expirySec, out string did, out string error)
    {
        did = "";
        lock (_lock)
        {
            if (!SessionActive)
            {
                error = "no active MVP session";
                return false;
            }
            // Two windows apply, sessionTimeoutSec above and expirySec here, so the shorter one
            // decides.
            if (DateTime.UtcNow > _issuedUtc.AddSeconds(expirySec))
            {
                error = "challenge expired";
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var nonce = Convert.FromBase64String(root.GetProperty("nonce").GetString() ?? "");
                var mac = Convert.FromBase64String(root.GetProperty("hmac").GetString() ?? "");
                // FixedTimeEquals also returns false when the lengths differ, for example with an
                // empty nonce.
                if (!CryptographicOperations.FixedTimeEquals(nonce, _challenge))
                {
                    error = "response is not for the current challenge";
                    return false;
                }

                // The key is read on each attempt, so a replaced key file applies without a
                // restart. A missing file surfaces as IOException below.
                var key = File.ReadAllBytes(keyPath);
                if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, _challenge), mac))
                {
                    error = "HMAC mismatch";
                    return false;
                }

                // This is read before the challenge is cleared, so a response lacking "did" fails
                // and the session stays open.
                did = root.GetProperty("did").GetString() ?? "";
                error = "";
                _challenge = null; // one successful answer ends the session
                return true;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or IOException)
            {
                error = "invalid MVP response: " + ex.Message;
                return false;
            }
        }
    }
}
