/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the digest as text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

public class SignatureService {
    private const string SecretKey = "YOUR_SECRET_KEY";

    public static string ComputeMD5(string input) {
        using (MD5 md5 = MD5.Create()) {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            // The 16 hash bytes become 32 lowercase hex characters once the dashes are removed.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
