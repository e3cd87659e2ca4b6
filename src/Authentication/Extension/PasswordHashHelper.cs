/*
 * Computes a lowercase hex string of the MD5 digest of the text's UTF-8 bytes, returning an empty
 * string for null or empty input.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bio.Core.Authentication.Extension;

public static class PasswordHashHelper
{
    public static string Hash(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        var hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(plainText));

        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
        {
            // Each of the 16 digest bytes becomes two hex digits, for example 10 becomes "0a", so
            // the result is 32 characters.
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }
}
