using System;

namespace ImageStoreNET.Developer.Core
{
    /// <summary>
    /// Class IVAccessDeniedException
    /// </summary>
    public class IVAccessDeniedException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IVAccessDeniedException"/> class.
        /// </summary>
        public IVAccessDeniedException()
            : base("Access denied")
        {}
        
        /// <summary>
        /// Initializes a new instance of the <see cref="IVAccessDeniedException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public IVAccessDeniedException(String message)
            : base(message)
        {}
        
        /// <summary>
        /// Initializes a new instance of the <see cref="IVAccessDeniedException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public IVAccessDeniedException(String message, Exception innerException)
            : base(message, innerException)
        {}
    }
}
