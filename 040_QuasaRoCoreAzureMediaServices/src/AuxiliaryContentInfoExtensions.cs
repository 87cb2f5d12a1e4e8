/*
 * Sets an auxiliary content URL from the restricted reference name, ensured to end in ".aux." plus
 * the info key. A modified query holds the DateModified ticks, or 0 when that is unset, so the URL
 * changes whenever DateModified does.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.Lantavan.Play
{
	public static class AuxiliaryContentInfoExtensions
	{
		public static void SetUrl(this AuxiliaryContentInfo info, DbMediaContentReference reference, RenderContext renderContext)
		{
			var auxFileName = PathUtil.EnsureExtension(IVStringUtil.MakeRestrictedString(reference.Name), ".aux." + info.Key);
			info.Url = $"{renderContext.CreateAuxiliaryContentUrl(auxFileName)}?modified={reference.DateModified.GetValueOrDefault().Ticks}";
		}
	}
}
