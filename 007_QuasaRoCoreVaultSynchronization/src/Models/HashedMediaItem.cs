using System;
using System.Security.Cryptography;
using System.Text;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.VaultSynchronization.Models {

   /// <summary>
   /// Helper class storing helper data. Can be inherited.
   /// </summary>
   public abstract class HashedMediaItem {

      /// <summary>
      /// Gets the underlying MediaItem.
      /// </summary>
      public MediaItem MediaItem { get; set; }

      /// <summary>
      /// Hash combining the metadata, category and version hashes of the entity.
      /// </summary>
      public string HashCode {
         get {
            // Concatenating the three part hashes means that a change in any of them changes the
            // combined hash. Example: "A1"+"B2"+"C3" is hashed as "A1B2C3".
            var computed = MetadataHashCode + CategoryHashCode + VersionHashCode;
            return ComputeHash(Encoding.UTF8.GetBytes(computed));
         }
      }

      /// <summary>
      /// Synchronize flag.
      /// </summary>
      public bool IsProcessed;

      /// <summary>
      /// Hash code representing the metadata of a <see cref="MediaItem"/>
      /// </summary>
      public abstract string MetadataHashCode { get; }

      /// <summary>
      /// Hash code representing the categories of a <see cref="MediaItem"/>
      /// </summary>
      public abstract string CategoryHashCode { get; }

      /// <summary>
      /// Hash code representing the version of a <see cref="MediaItem"/>
      /// </summary>
      public abstract string VersionHashCode { get; }

      /// <summary>
      /// Compute MD5 hash using CryptoServiceProvider.
      /// https://msdn.microsoft.com/en-us/library/system.security.cryptography.md5(v=vs.110).aspx
      /// </summary>
      /// <param name="objectAsBytes"></param>
      /// <returns></returns>
      protected static string ComputeHash(byte[] objectAsBytes) {
         var md5 = new MD5CryptoServiceProvider();
         try {
            var result = md5.ComputeHash(objectAsBytes);
            var sb = new StringBuilder();
            foreach (var t in result) {
               // "X2" writes each byte as two uppercase hex digits, so the 16-byte MD5 result
               // gives a 32-character string.
               sb.Append(t.ToString("X2"));
            }
            return sb.ToString();
         } catch (ArgumentNullException) {
            Log.Error("Hash has not been generated.");
            return null;
         }
      }

      public static readonly ILog Log = LogManager.GetLogger(typeof(HashedMediaItem));
   }
}
