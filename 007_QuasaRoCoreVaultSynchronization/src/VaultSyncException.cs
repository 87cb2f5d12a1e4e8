using System;

namespace QuasaRo.Core.VaultSynchronization {

   public class VaultSyncException : Exception {

      public VaultSyncException(string message, Exception innerException) : base(message, innerException) {
      }
   }
}
