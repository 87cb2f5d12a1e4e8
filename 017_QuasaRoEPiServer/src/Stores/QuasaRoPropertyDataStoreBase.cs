/*
 * Base class for REST stores that work on one property of a content item. InitializeStore loads
 * the content by id and walks a dotted property name through nested property collections. The
 * property found ends up in IvProperty. When an intermediate step cannot go deeper, an error
 * object is put in LastError for the derived store to return.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;
using QuasaRo.Client;
using QuasaRo.Common.Data;

namespace QuasaRo.EPiServer.Stores
{
    public class QuasaRoPropertyDataStoreBase<T> : RestControllerBase where T : PropertyData
    {
        protected IContent Parent;
        protected T IvProperty;
        protected object LastError;

        protected void InitializeStore(string contextId, string propertyName)
        {
            var repository = global::EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IContentRepository>();
            var contentReference = new ContentReference(contextId);
            Parent = repository.Get<IContent>(contentReference);
            // For example, "Block.Images" looks up Block on the content, then Images inside it.
            // Names are matched ignoring case.
            var sections = propertyName.Split('.');
            // The cast throws if the property found is not a T. A null result passes through.
            IvProperty = (T)FindProperty(Parent.Property, sections);
        }

        protected object CreateErrorResult(int errorCode, string message)
        {
            return new { ErrorCode = errorCode, Message = message };
        }

        private PropertyData FindProperty(PropertyDataCollection collection, IEnumerable<string> sections)
        {
            var propertyData = collection.FirstOrDefault(x => string.Equals(x.Name, sections.ElementAt(0), System.StringComparison.InvariantCultureIgnoreCase));

            var enumerable = sections as string[] ?? sections.ToArray();
            if (enumerable.Count() == 1 && propertyData != null)
            {
                return propertyData;
            }

            // A name missing at any level returns null without setting LastError.
            if (propertyData == null)
            {
                return null;
            }

            var data = propertyData as IContentData;

            // Only a property that also implements IContentData can hold further segments.
            // Otherwise error 101 is recorded.
            if (data == null)
            {
                LastError = CreateErrorResult(101, "Intermediate property was not implementing IContentData.");
                return null;
            }

            // Recurses on the child's properties with the first segment removed.
            return FindProperty(data.Property, enumerable.Skip(1));
        }
    }
}
