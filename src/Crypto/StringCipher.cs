using System;
using System.Security.Cryptography;
using System.Text;

namespace Crypto;

public static class StringCipher
{
    // Base64 of a 16-byte IV and AES-256-CBC; the key is the SHA-256 of the pass phrase.
    public static string Decrypt(string cipherText, string passPhrase)
    {
        var bytes = Convert.FromBase64String(cipherText);
        using (var aes = Aes.Create())
        {
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(passPhrase));
            var plain = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16));
            return Encoding.UTF8.GetString(plain);
        }
    }
}
