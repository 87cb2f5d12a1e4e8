using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core
{
    /// <summary>
    /// Core exception that carries a longer Description besides its message, shown on the error page.
    /// </summary>
    [Serializable]
    public class QuasaRoDetailedException : QuasaRoCoreException
    {
        public QuasaRoDetailedException(string message, string description) : base(message)
        {
            Description = description;
        }

        public QuasaRoDetailedException(string message, string description, Exception innerException) : base(message, innerException)
        {
            Description = description;
        }

        protected QuasaRoDetailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            Description = info.GetString(nameof(Description));
        }

        public string Description { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(Description), Description);
        }
    }
}
