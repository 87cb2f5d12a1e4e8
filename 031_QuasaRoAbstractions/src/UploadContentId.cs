using System;
using Newtonsoft.Json.Linq;
using QuasaRo.Common.Lib;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Identifies uploaded content until it becomes media content. The value is kept in
    /// MediaStorageValue either as the plain id or, once a storage has taken over, inside a JSON
    /// object's uploadContentId property. Two ids are equal when their values are equal.
    /// </summary>
    public class UploadContentId : IEquatable<UploadContentId>
    {
        private const string UploadContentIdProperty = "uploadContentId";

        private readonly string _id;

        /// <summary>
        /// Creates a new unique id.
        /// </summary>
        public UploadContentId()
        {
            _id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Takes a plain id, or reads the uploadContentId property of a JSON object; a JSON
        /// object without that property throws UploadContentIdMissingException.
        /// </summary>
        public UploadContentId(string uploadContentId)
        {
            if (uploadContentId == null)
                throw new ArgumentNullException(nameof(uploadContentId));

            if (StringUtil.IsJsonObject(uploadContentId))
            {
                var value = JObject.Parse(uploadContentId).GetValue(UploadContentIdProperty, StringComparison.OrdinalIgnoreCase);
                if (value == null || value.Type == JTokenType.Null || string.IsNullOrEmpty(value.ToString()))
                    throw new UploadContentIdMissingException();
                _id = value.ToString();
            }
            else
            {
                _id = uploadContentId;
            }
        }

        public override string ToString()
        {
            return _id;
        }

        public bool Equals(UploadContentId other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(_id, other._id);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UploadContentId);
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public static bool operator ==(UploadContentId left, UploadContentId right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(UploadContentId left, UploadContentId right)
        {
            return !Equals(left, right);
        }
    }
}
