/*
 * Binds decimal form values by parsing the attempted text with StringUtil.ParseDecimal, allowing
 * an empty result when the target type is nullable, and records the raw value and any format error
 * in model state under the model name.
 */
using QuasaRo.Common.Lib;
using System;
using System.Web.Mvc;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.UI.Mvc.Lib;

namespace QuasaRo.UI.Mvc.Models
{
    public class DecimalModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var valueResult = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            if (valueResult == null)
            {
                // No posted value means null is returned without adding any model state.
                return null;
            }
            ModelState modelState = new ModelState { Value = valueResult };

            decimal? actualValue = null;
            bool isNullable = ReflectionUtil.IsNullable(bindingContext.ModelType);
            
            try
            {
                actualValue = StringUtil.ParseDecimal(valueResult.AttemptedValue, isNullable);
            }
            catch (FormatException e)
            {
                modelState.Errors.Add(e);
            }

            bindingContext.ModelState.Add(bindingContext.ModelName, modelState);
            return actualValue;
        }
    }
}
