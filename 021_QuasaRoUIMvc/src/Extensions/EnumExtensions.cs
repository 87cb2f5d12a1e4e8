using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Lib;

namespace QuasaRo.UI.Mvc.Extensions
{
    public static class EnumExtensions
    {
        // https://stackoverflow.com/q/26141130/3011515
        /// <summary>
        /// Needed since HtmlHelper.GetEnumSelectList does not support [Display.Name] attribute.
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum being validated</typeparam>
        /// <param name="self"></param>
        /// <param name="excludedValues">Values that will not be included in the SelectionList</param>
        /// <returns></returns>
        public static SelectList ToSelectList<TEnum>(this TEnum self, params TEnum[] excludedValues)
        {
            // Checked at run time because TEnum carries no enum constraint.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("self must be enum", "self");
            }

            var excludedValuesList = new List<int>();

            if (excludedValues != null)
            {
                // Cast<int> unboxes each value, so the enum's underlying type must be int or
                // enumeration throws InvalidCastException.
                excludedValuesList = excludedValues.Cast<int>().ToList();
            }

            return new SelectList(
                from int e in Enum.GetValues(typeof(TEnum)).Cast<int>().Distinct()
                where !excludedValuesList.Contains(e)
                select new SelectListItem
                       {
                           Value = e.ToString(CultureInfo.InvariantCulture),
                           Text = ((Enum)Enum.ToObject(typeof(TEnum), e)).GetName()
                       },
                "Value",
                "Text",
                Convert.ToInt32(self, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
        }
    }
}
