/*
 * Returns the Base64 text of a SHA-512 digest of a stream's full content or of a string's UTF-8
 * bytes. Both overloads share one algorithm instance and lock on it, because one HashAlgorithm
 * object can't hash two inputs at once.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuasaRo.Core.Util
{
    public static class HashUtil
    {
        // SHA512 is the best high security algorithm. However, MD5 should effectively work for the purpose of change detection.
        private static readonly SHA512Managed HashAlgorithm = new SHA512Managed();

        public static string CalculateHash(System.IO.Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            // Rewinding makes the hash cover the whole stream, whatever was read before, and a
            // stream that can't seek throws here.
            stream.Position = 0;

            byte[] sha1Hex;
            lock (HashAlgorithm) sha1Hex = HashAlgorithm.ComputeHash(stream);

            return Convert.ToBase64String(sha1Hex);
        }

        public static string CalculateHash(string data)
        {
            if (data == null) throw new ArgumentNullException("data");

            byte[] sha1Hex;
            lock (HashAlgorithm) sha1Hex = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(data));

            return Convert.ToBase64String(sha1Hex);
        }
    }
}
