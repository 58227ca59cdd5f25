/*
 * Derives base64 values from a password and a session id using SHA-256. StartSpake2 returns the
 * hash of the password, the session id and CONTEXT. ComputeSharedKey recomputes that same value,
 * then hashes the password, its own value, the peer's value, the session id and CONTEXT together.
 * Both methods wrap any error in a new Exception that keeps the original as its inner exception.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace NordaLor
{
    public static class Spake2Helper
    {
        private const string CONTEXT = "NordaLor-SPAKE2-v1";

        public static string StartSpake2(string password, string sessionId)
        {
            try
            {
                // The result depends only on its inputs, so the same password and session id
                // always give the same value.
                var myPublicValue = GenerateTemporaryPublicValue(password, sessionId);
                return Convert.ToBase64String(myPublicValue);
            }
            catch (Exception ex)
            {
                throw new Exception("Error starting SPAKE2: " + ex.Message, ex);
            }
        }

        public static string ComputeSharedKey(string peerPublicValue, string password, string sessionId)
        {
            try
            {
                // A peer value that is not valid base64 throws a FormatException here, which comes
                // back out as the wrapped exception.
                var peerPublic = Convert.FromBase64String(peerPublicValue);
                var myPublic = GenerateTemporaryPublicValue(password, sessionId);

                var sharedKey = ComputeTemporarySharedKey(password, myPublic, peerPublic, sessionId);

                return Convert.ToBase64String(sharedKey);
            }
            catch (Exception ex)
            {
                throw new Exception("Error computing shared key: " + ex.Message, ex);
            }
        }

        private static byte[] GenerateTemporaryPublicValue(string password, string sessionId)
        {
            using (var sha256 = SHA256.Create())
            {
                var input = Encoding.UTF8.GetBytes(password + sessionId + CONTEXT);
                return sha256.ComputeHash(input);
            }
        }

        private static byte[] ComputeTemporarySharedKey(
            string password,
            byte[] myPublicValue,
            byte[] peerPublicValue,
            string sessionId)
        {
            using (var sha256 = SHA256.Create())
            {
                // The own value comes before the peer value, so two sides get the same key only
                // when their concatenated strings are identical.
                var combined = password +
                               Convert.ToBase64String(myPublicValue) +
                               Convert.ToBase64String(peerPublicValue) +
                               sessionId +
                               CONTEXT;

                return sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
            }
        }
    }
}
