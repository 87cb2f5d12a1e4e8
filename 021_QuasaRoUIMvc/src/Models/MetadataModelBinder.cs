/*
 * MVC model binder that always creates a new MetadataModel. It handles a missing model prefix in
 * the same way DefaultModelBinder does. It then builds a context whose property filter also
 * respects any [Bind] attribute on the model type, and runs the updating and updated hooks around
 * property binding.
 */
using System;
using System.ComponentModel;
using System.Web.Mvc;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
	public class MetadataModelBinder : DefaultModelBinder
    {
        /// <summary>
        /// A null bindingContext throws at once. A missing prefix either returns null or retries
        /// with the prefix cleared.
        /// </summary>
        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
            {
                throw new ArgumentNullException("bindingContext");
            }

            // The prefix is only checked when a model name is set; an empty name already means the
            // empty prefix.
            if (!string.IsNullOrEmpty(bindingContext.ModelName) && !bindingContext.ValueProvider.ContainsPrefix(bindingContext.ModelName))
            {
                if (!bindingContext.FallbackToEmptyPrefix)
                {
                    // We couldn't bind and model prefix is not allowed to fall back to empty prefix, so return null.
                    return null;
                }
                // ValueProvider has no idea about our model, so let's recreate context and specify empty prefix.
                bindingContext = new ModelBindingContext()
                {
	                ModelMetadata = bindingContext.ModelMetadata,
	                ModelState = bindingContext.ModelState,
	                PropertyFilter = bindingContext.PropertyFilter,
	                ValueProvider = bindingContext.ValueProvider
                };
            }

            MetadataModel model = new MetadataModel();
            this.BindComplexModel(controllerContext, bindingContext, model);

			return model;
        }

		/// <summary>
		/// If OnModelUpdating returns false, both property binding and OnModelUpdated are skipped,
		/// and the empty model is still returned.
		/// </summary>
		private void BindComplexModel(ControllerContext controllerContext, ModelBindingContext bindingContext, MetadataModel model)
        {
            ModelBindingContext updatedContext = CreateComplexElementalModelBindingContext(controllerContext, bindingContext, model);
            if (OnModelUpdating(controllerContext, updatedContext))
            {
	            BindProperties(controllerContext, updatedContext);
                OnModelUpdated(controllerContext, updatedContext);
            }
        }

        private void BindProperties(ControllerContext controllerContext, ModelBindingContext ctx)
        {
            throw new NotImplementedException("See the OrganizeModelBinder for a better example");
		}


		/// <summary>
		/// The filter allows a property only when the [Bind] attribute on the model type and the
		/// incoming filter both allow it. With no attribute, the incoming filter is used as is.
		/// </summary>
		internal ModelBindingContext CreateComplexElementalModelBindingContext(ControllerContext controllerContext, ModelBindingContext bindingContext, object model)
		{
			BindAttribute bindAttr = (BindAttribute) GetTypeDescriptor(controllerContext, bindingContext).GetAttributes()[typeof (BindAttribute)];
			Predicate<string> propertyFilter = ((bindAttr == null) ? bindingContext.PropertyFilter : delegate(string propertyName)
			{
				return bindAttr.IsPropertyAllowed(propertyName) && bindingContext.PropertyFilter(propertyName);
			});
			// Metadata is taken for the declared model type with this model instance as its value.
			// Name, state, value provider and fallback are passed through unchanged.
			var updatedModelBindingContext = new ModelBindingContext
			{
				ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(() => model, bindingContext.ModelType),
				ModelName = bindingContext.ModelName,
				ModelState = bindingContext.ModelState,
				PropertyFilter = propertyFilter,
				ValueProvider = bindingContext.ValueProvider,
				FallbackToEmptyPrefix = bindingContext.FallbackToEmptyPrefix
			};
			return updatedModelBindingContext;
		}
	}
}
