/*
 * Checks server signatures as RSA-SHA256 against the public key in Config, returning false on any
 * failure instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObtaFen
{
    /// <summary>RSA-SHA256 проверка подписей с сервера.</summary>
    static class Sign
    {
        public static bool Verify(byte[] data, string sigB64)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // The key is rebuilt on every call from the modulus and the public exponent
                    // 65537.
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(Config.SignModulus),
                        Exponent = new byte[] { 1, 0, 1 }
                    });
                    // A malformed base64 signature or key throws into the catch below, so bad
                    // input counts as an invalid signature.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sigB64));
                }
            }
            catch (Exception e)
            {
                Log.Write("Подпись: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Verifies the UTF-8 bytes of the text.
        /// </summary>
        public static bool Verify(string text, string sigB64)
        { return Verify(Encoding.UTF8.GetBytes(text), sigB64); }
    }
}
