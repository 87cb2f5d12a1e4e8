/*
 * Constant names, sort positions, icon paths and init options used to register the quasaro TinyMCE
 * plugin and its two toolbar buttons.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.EPiServer.Common.Plugins.QuasaRo
{
	public static class TinyMceQuasaRoPluginSettings
	{
		public const string GroupName = "quasaro";

		public const string OpenIvButtonName = "quasaroButton";
		public const string OpenEditorButtonName = "quasaroEditorButton";

		public const int OpenIvButtonSortIndex = 15;
		public const int OpenEditorButtonSortIndex = 16;

		public const string PlugInName = "quasaro";
		public const string OpenIvButtonIconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorplugin.png";

		public const string OpenEditorButtonIconUrl =
			"editor/tinymce/plugins/quasaro/quasaroeditorbutton.png";

		/// <summary>
		/// Object literal that lets TinyMCE keep iframe elements with the listed attributes instead
		/// of stripping them.
		/// </summary>
		public const string EditorInitConfigurationOptions = @"{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}";
	}
}
