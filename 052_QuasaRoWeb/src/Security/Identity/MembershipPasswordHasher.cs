using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNet.Identity;

namespace QuasaRo.Web.Security.Identity
{
    /// <summary>
    /// Hashes passwords the way the ASP.NET membership providers store them, so accounts moved
    /// from a membership database keep their passwords. A stored hash reads
    /// "password|passwordFormat|salt": format 0 is clear text, 1 a salted hash with the named
    /// algorithm (a keyed algorithm such as HMACSHA256 takes the salt as its key).
    /// </summary>
    public class MembershipPasswordHasher : IPasswordHasher
    {
        private const int HashedFormat = 1;
        private const int ClearFormat = 0;
        private readonly string _hashAlgorithmType;

        public MembershipPasswordHasher(string hashAlgorithmType)
        {
            _hashAlgorithmType = hashAlgorithmType;
        }

        public string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            var saltBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(saltBytes);
            }
            var salt = Convert.ToBase64String(saltBytes);
            return EncodePassword(password, HashedFormat, salt) + "|" + HashedFormat + "|" + salt;
        }

        public PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null)
            {
                return PasswordVerificationResult.Failed;
            }

            var parts = hashedPassword.Split('|');
            int format;
            if (parts.Length != 3 || !int.TryParse(parts[1], out format) || (format != ClearFormat && format != HashedFormat))
            {
                return PasswordVerificationResult.Failed;
            }

            return string.Equals(EncodePassword(providedPassword, format, parts[2]), parts[0], StringComparison.Ordinal)
                ? PasswordVerificationResult.Success
                : PasswordVerificationResult.Failed;
        }

        private string EncodePassword(string password, int format, string salt)
        {
            if (format == ClearFormat)
            {
                return password;
            }

            var passwordBytes = Encoding.Unicode.GetBytes(password);
            var saltBytes = Convert.FromBase64String(salt);
            using (var algorithm = HashAlgorithm.Create(_hashAlgorithmType))
            {
                if (algorithm == null)
                {
                    throw new InvalidOperationException("Unknown hash algorithm " + _hashAlgorithmType);
                }

                var keyed = algorithm as KeyedHashAlgorithm;
                if (keyed != null)
                {
                    // The key is the salt, cut or repeated to the algorithm's key size.
                    var key = new byte[keyed.Key.Length];
                    for (int i = 0; i < key.Length; i += saltBytes.Length)
                    {
                        Buffer.BlockCopy(saltBytes, 0, key, i, Math.Min(saltBytes.Length, key.Length - i));
                    }
                    keyed.Key = key;
                    return Convert.ToBase64String(keyed.ComputeHash(passwordBytes));
                }

                var all = new byte[saltBytes.Length + passwordBytes.Length];
                Buffer.BlockCopy(saltBytes, 0, all, 0, saltBytes.Length);
                Buffer.BlockCopy(passwordBytes, 0, all, saltBytes.Length, passwordBytes.Length);
                return Convert.ToBase64String(algorithm.ComputeHash(all));
            }
        }
    }
}
