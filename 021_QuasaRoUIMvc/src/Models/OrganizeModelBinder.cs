/*
 * Builds an OrganizeModel for organize posts by starting from the items kept in
 * OrganizeModel.SessionModel and applying the edited values from the form. BindModel settles the
 * prefix, BindComplexModel wraps the new model in a child context and runs the update hooks, and
 * BindProperties parses Items by hand while other properties go through the default binder.
 * Validation problems are added to the controller's ModelState, but missing session data or
 * unknown items, metadata or categories throw ApplicationException.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using QuasaRo.Common.Data;
using QuasaRo.UI.Mvc.Controllers;

namespace QuasaRo.UI.Mvc.Models
{
    public class OrganizeModelBinder : DefaultModelBinder
    {
        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
                throw new ArgumentNullException("bindingContext");

            // When a model name is given but no request value starts with it, binding stops with
            // null or, if allowed, retries with an empty prefix.
            if (!String.IsNullOrEmpty(bindingContext.ModelName) && !bindingContext.ValueProvider.ContainsPrefix(bindingContext.ModelName))
            {
                if (!bindingContext.FallbackToEmptyPrefix)
                {
                    return null;
                }

                // The copy leaves ModelName unset, so the rest of binding looks up property names
                // without a prefix.
                bindingContext = new ModelBindingContext
                {
                    ModelMetadata = bindingContext.ModelMetadata,
                    ModelState = bindingContext.ModelState,
                    PropertyFilter = bindingContext.PropertyFilter,
                    ValueProvider = bindingContext.ValueProvider
                };
            }
            
            var model = new OrganizeModel();
            BindComplexModel(controllerContext, bindingContext, model);
            return model;
        }

        private void BindComplexModel(ControllerContext controllerContext, ModelBindingContext bindingContext, OrganizeModel model)
        {
            ModelBindingContext ctx = CreateComplexElementalModelBindingContext(controllerContext, bindingContext, model);
            if (OnModelUpdating(controllerContext, ctx))
            {
                BindProperties(controllerContext, ctx);
                OnModelUpdated(controllerContext, ctx);
            }
        }

        private void BindProperties(ControllerContext controllerContext, ModelBindingContext ctx)
        {
            var controller = controllerContext.Controller as Controllers.ControllerBase;
            var model = ctx.Model as OrganizeModel;
             
            if (controllerContext.RouteData.Values["id"] != null)
            {
                // A route id, when present, is taken as the batch id.
                model.BatchId = (String)controllerContext.RouteData.Values["id"];
            }
            
            if (OrganizeModel.SessionModel == null)
                throw new ApplicationException("OrganizeModel.SessionModel is null");

            // Items is the same list instance as the session's, so the changes made below also
            // alter the items held by the session model.
            model.Items = OrganizeModel.SessionModel.Items;
            model.InMoveFlow = OrganizeModel.SessionModel.InMoveFlow;
            model.AllCategories = controller.Cache.AllCategories;

            // Category selections are rebuilt entirely from the posted keys, so a category that is
            // not posted is removed from the item.
            foreach (var item in model.Items)
            {
                // Just to make sure that no categories are loaded before we start
                item.Categories = new System.Collections.Generic.List<Category>();
            }
            
            foreach (var desc in GetFilteredModelProperties(controllerContext, ctx))
            {
                if (desc.Name == "Items")
                {
                    var form = controllerContext.HttpContext.Request.Form;
                    // Keys are read straight from Request.Form rather than through the value
                    // provider, and only those starting with Items are inspected.
                    var keys = form.AllKeys.Where(x => x.StartsWith("Items"));

                    foreach (var key in keys)
                    {
                        // Keys such as Items[i].Metadata[j].15-7 or Items[i].Category[j].15_7
                        // carry the media item id (15) and the metadata definition or category id
                        // (7) in their last two numbers; the list indexes i and j are not used.
                        var match = Regex.Match(key, @"Items\[\d*\].(Metadata|Category)\[\d*\].(\d+)[-_](\d+)",
                            RegexOptions.IgnoreCase |
                            RegexOptions.Compiled);

                        if (!match.Success)
                        {
                            // Get value for item's name
                            match = Regex.Match(key, @"^Items\[(\d+)\]\.(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                            // Any other Items[n].x key lands here; only x equal to name, in any
                            // case, is used and the rest are skipped.
                            if (match.Success)
                            {
                                var index = Int32.Parse(match.Groups[1].Value);
                                var name = match.Groups[2].Value;
                                switch (name.ToLower())
                                {
                                    case "name":
                                        // The item is found through the Items[n].Id field with the
                                        // same index, so a name posted without that Id field fails
                                        // while parsing.
                                        var mediaItemId = Int32.Parse(form[String.Format("Items[{0}].Id", index)]);
                                        var item = model.Items.FirstOrDefault(m => m.Id == mediaItemId);
                                        if (item == null)
                                            throw new ApplicationException("Missing information for organize items in session");

                                        item.Name = form[key];
                                        break;
                                }
                            }
                            
                            continue;
                        }

                        var type = match.Groups[1].Value.ToLower();
                        var mItemId = Int32.Parse(match.Groups[2].Value);
                        var valueId = Int32.Parse(match.Groups[3].Value);

                        var mediaItem = model.Items.FirstOrDefault(m => m.Id == mItemId);
                        if (mediaItem == null)
                            throw new ApplicationException("Missing information for organize items in session");

                        switch (type)
                        {
                            case "metadata":
                                // Metadata is matched by definition id on the session item, so
                                // only fields the item already has can be set.
                                var metadata = mediaItem.Metadata.FirstOrDefault(m => m.MetadataDefinitionId == valueId);
                                if (metadata == null)
                                    throw new ApplicationException(String.Format("Metadata with id {0} for item {1} cannot be found.", valueId, mediaItem.Id));

                                // An empty mandatory field only adds an error and skips parsing,
                                // so the metadata keeps its previous value.
                                if (metadata.IsMandantory && String.IsNullOrEmpty(form[key]))
                                {
                                    controller.ViewData.ModelState.AddModelError(key, String.Format("{0} cannot be empty", metadata.Name));
                                    continue;
                                }
                                
                                try
                                {
                                    // Any exception from Parse becomes a model error for this key,
                                    // with the posted text kept as the attempted value so the form
                                    // can show it again.
                                    metadata.Parse(form[key]);
                                }
                                catch (Exception e)
                                {
                                    var errorState = new ModelState();
                                    errorState.Errors.Add(e.Message);
                                    errorState.Value = new ValueProviderResult(form[key], form[key], CultureInfo.CurrentUICulture);
                                    controller.ViewData.ModelState.Add(key, errorState);
                                }
                                break;

                            case "category":
                                // The category must still exist in the cached category list;
                                // otherwise binding aborts.
                                var category = model.AllCategories.FindCategory(valueId);
                                if (category == null)
                                    throw new ApplicationException(String.Format("The requested category with id {0} that was selected for item {1} was not found. Maybe it has been deleted", valueId, mediaItem.Id));
                                mediaItem.Categories.Add(category);
                                break;
                        }
                    }
                }
                else
                {
                    // Default implementation
                    BindProperty(controllerContext, ctx, desc);
                }
            }
        }

        /// <summary>
        /// Builds the child binding context for the already created model, combining any [Bind]
        /// attribute on the model type with the incoming property filter.
        /// </summary>
        internal ModelBindingContext CreateComplexElementalModelBindingContext(ControllerContext controllerContext, ModelBindingContext bindingContext, object model)
        {
            BindAttribute bindAttr = (BindAttribute)GetTypeDescriptor(controllerContext, bindingContext).GetAttributes()[typeof(BindAttribute)];
            // With a [Bind] attribute a property must pass both the attribute's rules and the
            // original filter; without one the original filter is used unchanged.
            Predicate<string> newPropertyFilter = bindAttr != null ? propertyName => bindAttr.IsPropertyAllowed(propertyName) && bindingContext.PropertyFilter(propertyName) : bindingContext.PropertyFilter;
            
            ModelBindingContext newBindingContext = new ModelBindingContext
            {
                ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(() => model, bindingContext.ModelType),
                ModelName = bindingContext.ModelName,
                ModelState = bindingContext.ModelState,
                PropertyFilter = newPropertyFilter,
                ValueProvider = bindingContext.ValueProvider,
                FallbackToEmptyPrefix = bindingContext.FallbackToEmptyPrefix
            };
            
            return newBindingContext;
        }
    }
}
