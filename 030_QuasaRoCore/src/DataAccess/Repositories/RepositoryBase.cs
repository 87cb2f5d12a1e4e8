using System;
using System.Linq.Expressions;
using System.Text;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using Newtonsoft.Json;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Serializable metadata value for one version and one metadata definition. JSON names are set
    /// explicitly, so renaming the properties does not change the wire format.
    /// </summary>
    [Serializable]
    public class MetadataInfo
    {
        public MetadataInfo()
        {
        }

        public MetadataInfo(DbMetadata metadata)
            : this(metadata.VersionId, metadata.MetadataDefinitionId, metadata.Value)
        {
            
        }

        public MetadataInfo(int versionId, int metadataDefinitionId, object value)
        {
            Value = value;
            VersionId = versionId;
            MetadataDefinitionId = metadataDefinitionId;
        }


        /// <summary>
        /// Metadata value
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }

        /// <summary>
        /// Metadata definition identifier
        /// </summary>
        [JsonProperty("metadataDefinitionId")]
        public int MetadataDefinitionId { get; set; }

        /// <summary>
        /// Version identifier
        /// </summary>
        [JsonProperty("versionId")]
        public int VersionId { get; set; }

        /// <summary>
        /// The hash is built from the formatted string "VersionId;MetadataDefinitionId;Value", with
        /// a null Value written as "null". For example, 3, 7 and "x" hash the text "3;7;x".
        /// </summary>
        public override int GetHashCode()
        {
            return $"{VersionId};{MetadataDefinitionId};{Value ?? "null"}".GetHashCode();
        }

        /// <summary>
        /// Two instances compare equal when their identifiers and formatted values match, so Equals
        /// must stay in step with GetHashCode. A null argument never matches, because the type test
        /// fails.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MetadataInfo other
                && VersionId == other.VersionId
                && MetadataDefinitionId == other.MetadataDefinitionId
                && $"{Value ?? "null"}" == $"{other.Value ?? "null"}";
        }
    }

    public abstract class RepositoryBase
    {
        // ReSharper disable InconsistentNaming
        protected ILog Log { get; private set; }

        /// <summary>
        /// Swaps one parameter expression for another, matched by reference, while walking an
        /// expression tree.
        /// </summary>
        private class ReplaceExpressionVisitor : ExpressionVisitor
        {
            private readonly Expression _oldValue;
            private readonly Expression _newValue;

            public ReplaceExpressionVisitor(Expression oldValue, Expression newValue)
            {
                _oldValue = oldValue;
                _newValue = newValue;
            }

            public override Expression Visit(Expression node)
            {
                if (node == _oldValue)
                    return _newValue;

                return base.Visit(node);
            }
        }

        protected RepositoryBase()
        {
            Log = LogManager.GetLogger(GetType());
        }

        /// <summary>
        /// Validation exceptions are routed to the overload that lists every entity and property
        /// error. Other exceptions are logged with the message only.
        /// </summary>
        protected void ParseAndLogException(string message, Exception e)
        {
            if (e is System.Data.Entity.Validation.DbEntityValidationException ee)
            {
                ParseAndLogException(message, ee);
                return;
            }

            //by EF throwing 'Bad data error' exception without any message you don't really know what's wrong

            Log.Error(message, e);

        }

        /// <summary>
        /// Builds one log entry holding the message, the exception text, and one line per failed
        /// property in the form "ErrorMessage, PropertyName", grouped by entity.
        /// </summary>
        protected void ParseAndLogException(string message, System.Data.Entity.Validation.DbEntityValidationException e)
        {
            var sb = new StringBuilder(message);
            sb.AppendLine(e.Message);
            sb.AppendLine();
            
            if (e.EntityValidationErrors != null)
            {

                foreach (var entityError in e.EntityValidationErrors)
                {
                    sb.AppendLine($"Entity: {entityError.Entry.Entity}");
                    foreach (var error in entityError.ValidationErrors)
                    {
                        sb.AppendLine(error.ErrorMessage + ", " + error.PropertyName);
                    }
                }
            }


            Log.Error(sb.ToString(), e);

        }

        /// <summary>
        /// Combines two predicates with OrElse. A null argument returns the other predicate
        /// unchanged, and two nulls give null.
        /// </summary>
        protected static Expression<Func<T, bool>> Or<T>(Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
        {
            if (a == null)
                return b;
            if (b == null)
                return a;

            // Each lambda has its own parameter, so both bodies are rebound to one shared
            // parameter. Without this, the combined lambda would reference unbound parameters and
            // fail when compiled or translated.
            var param = Expression.Parameter(typeof(T));

            var visitorA = new ReplaceExpressionVisitor(a.Parameters[0], param);
            var exp1 = visitorA.Visit(a.Body);

            var visitorB = new ReplaceExpressionVisitor(b.Parameters[0], param);
            var exp2 = visitorB.Visit(b.Body);

            var or = Expression.OrElse(exp1, exp2);
            return Expression.Lambda<Func<T, bool>>(or, param);

        }

    }

    public class TranslationModifiedKey
    {
        public TranslationModifiedKey(string key, string lang)
        {
            Key = key;
            Lang = lang;
        }

        public string Key { get; set; }
        public string Lang { get; set; }
    }
}
