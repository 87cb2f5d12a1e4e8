using System;
using System.Security.Cryptography;

namespace QuasaRo.Core.Service.Util
{
    /// <summary>
	/// PBKDF2 with SHA-1 password hashing.
	/// <see cref="http://crackstation.net/hashing-security.htm"/>
	/// </summary>
	public static class PasswordUtil
	{
		//The following constants may be changed without breaking existing hashes.
		private const int SaltByteSize = 24;
		private const int HashByteSize = 24;
		private const int Pbkdf2Iterations = 100000;

		/// <summary>
		/// Creates a salted PBKDF2 hash of the password.
		/// </summary>
		/// <param name="password">The password to hash.</param>
		/// <returns>The hash of the password.</returns>
		public static string CreateHash(string password)
		{
			// Generate a random salt
			var csprng = new RNGCryptoServiceProvider();
			var salt = new byte[SaltByteSize];
			csprng.GetBytes(salt);

			// Hash the password and encode the parameters
			var hash = ComputeSecureHash(password, salt, Pbkdf2Iterations, HashByteSize);
			return Pbkdf2Iterations + ":" +
				Convert.ToBase64String(salt) + ":" +
				Convert.ToBase64String(hash);
		}

		/// <summary>
		/// Validates a password given a hash of the correct one.
		/// </summary>
		/// <param name="password">The password to check.</param>
		/// <param name="correctHash">A hash of the correct password.</param>
		/// <returns>True if the password is correct. False otherwise.</returns>
		public static bool ValidatePassword(string password, string correctHash)
		{

			var split = correctHash.Split(':');
			var iterations = int.Parse(split[0]);
			var salt = Convert.FromBase64String(split[1]);
			var hash = Convert.FromBase64String(split[2]);
			
			var testHash = ComputeSecureHash(password, salt, iterations, hash.Length);
			return SlowEquals(hash, testHash);
		}

		/// <summary>
		/// Compares two byte arrays in length-constant time. This comparison
		/// method is used so that password hashes cannot be extracted from
		/// on-line systems using a timing attack and then attacked off-line.
		/// </summary>
		/// <param name="a">The first byte array.</param>
		/// <param name="b">The second byte array.</param>
		/// <returns>True if both byte arrays are equal. False otherwise.</returns>
		private static bool SlowEquals(byte[] a, byte[] b)
		{
			var diff = (uint)a.Length ^ (uint)b.Length;
			for (var i = 0; i < a.Length && i < b.Length; i++)
				diff |= (uint)(a[i] ^ b[i]);
			return diff == 0;
		}

		/// <summary>
		/// Computes the PBKDF2-SHA1 hash of a password.
		/// </summary>
		/// <param name="password">The password to hash.</param>
		/// <param name="salt">The salt.</param>
		/// <param name="iterations">The PBKDF2 iteration count.</param>
		/// <param name="outputBytes">The length of the hash to generate, in bytes.</param>
		/// <returns>A hash of the password.</returns>
		private static byte[] ComputeSecureHash(string password, byte[] salt, int iterations, int outputBytes)
		{
			var pbkdf2 = new Rfc2898DeriveBytes(password, salt) { IterationCount = iterations };
			return pbkdf2.GetBytes(outputBytes);
		}
	}
}
