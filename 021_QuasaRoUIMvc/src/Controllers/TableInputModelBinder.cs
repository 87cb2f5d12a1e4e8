/*
 * Binds a model whose concrete type is posted with the form. It reads the type name from the
 * "<ModelName>.ModelType" value, requires that type to be assignable to the declared model type,
 * creates it, and replaces the binding metadata with the metadata of the created type.
 */
using System;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Model binder that support IVTable input fields. e.g Metadata input fields with array values.
    /// </summary>
    public class TableInputModelBinder : DefaultModelBinder
    {
        /// <summary>
        /// Create instance of specific type passed in IVTable one-by-one.
        /// </summary>
        /// <param name="controllerContext">The context within which the controller operates. The context information includes the controller, HTTP content, request context, and route data.</param>
        /// <param name="bindingContext">The context within which the model is bound. The context includes information such as the model object, model name, model type, property filter, and value provider.</param>
        /// <param name="modelType">Type of the model.</param>
        protected override object CreateModel(ControllerContext controllerContext, ModelBindingContext bindingContext, Type modelType)
        {
            // Example: for ModelName "Fields[0]", the value "Fields[0].ModelType" is read. Passing
            // true makes Type.GetType throw when the name cannot be resolved.
            Type type = Type.GetType((string)bindingContext.ValueProvider.GetValue(bindingContext.ModelName + ".ModelType").ConvertTo(typeof(string)), true);
            if(!modelType.IsAssignableFrom(type))
                throw new InvalidOperationException(string.Format("Type {0} is not assignable to {1}.", type.FullName, modelType.FullName));
            object model = Activator.CreateInstance(type);
            // Swapping the metadata makes the default binder fill the concrete type's properties
            // instead of only those of the declared type.
            bindingContext.ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(() => model, type);
            return model;
        }
    }
}
