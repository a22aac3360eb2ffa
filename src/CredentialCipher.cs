namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using System.Security.Cryptography;
using System.Text;

internal static class CredentialCipher
{
    /// <summary>
    /// Decrypts a setting: Base64 of a 16-byte IV followed by the AES-256-CBC ciphertext (PKCS7);
    /// the AES key is the SHA-256 of the UTF-8 key string.
    /// </summary>
    internal static string Decrypt(string cipherText, string key)
    {
        byte[] data = Convert.FromBase64String(cipherText);
        byte[] iv = new byte[16];
        // The first 16 bytes are the IV. A value that decodes to fewer than 16 bytes makes
        // Array.Copy throw.
        Array.Copy(data, iv, iv.Length);
        using (SHA256 sha = SHA256.Create())
        using (Aes aes = Aes.Create())
        using (ICryptoTransform decryptor = aes.CreateDecryptor(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), iv))
        {
            // A wrong key usually fails the PKCS7 padding check and throws CryptographicException.
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
        }
    }
}
}
