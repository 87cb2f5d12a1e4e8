/*
 * Holds per-property thumbnail settings (width, height, resize mode), stored through EPiServer's
 * dynamic data store, together with the admin control that edits them. The control builds two text
 * boxes and a drop-down of every ResizeMode value, keyed by its invariant integer. LoadSettingsUI
 * copies stored values into those fields, and UpdateSettings parses them back. Both call
 * EnsureChildControls first so the fields exist.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core.PropertySettings;
using EPiServer.Data.Dynamic;
using System.Web.UI.HtmlControls;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using System.Globalization;
using QuasaRo.EPiServer.Common.Web.UI.Html;

namespace QuasaRo.EPiServer
{
	[EPiServerDataStoreAttribute(AutomaticallyRemapStore = true)]
    [PropertySettingsUI(AdminControl = typeof(PropertyMediaSettingsUI))]
    public class PropertyMediaSettings : PropertySettingsBase
	{
		#region IPropertySettings Members

		/// <summary>
		/// Defaults are a fresh instance: width and height 0, and ResizeMode at the enum's zero
		/// value.
		/// </summary>
		public override IPropertySettings GetDefaultValues()
		{
			return new PropertyMediaSettings();
		}

		public int Width { get; set; }

		public int Height { get; set; }
		
		public ResizeMode ResizeMode { get; set; }

		#endregion
	}

	public class PropertyMediaSettingsUI : PropertySettingsControlBase
	{
		private TextBox _widthTextBox;
		private TextBox _heightTextBox;
		private DropDownList _resizeModeDropDownList;

		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			_widthTextBox = new TextBox { ID = "width" };
			_heightTextBox = new TextBox { ID = "height" };

			_resizeModeDropDownList = new DropDownList { ID = "resizeMode" };
			var modes = Enum.GetValues(typeof(ResizeMode));
			foreach (ResizeMode resizeMode in modes)
			{
				var resizeModeText = resizeMode.GetName();
				_resizeModeDropDownList.Items.Add(new ListItem(resizeModeText, ((int) resizeMode).ToString(CultureInfo.InvariantCulture)));
			}
			// default value
			_resizeModeDropDownList.SelectedValue = ((int)ResizeMode.ScaleToFit).ToString(CultureInfo.InvariantCulture);

            this.Controls.AddDiv(
				new HtmlGenericControl("p") { InnerText = Translate("instructions") });

            AddLabelWithControl(Translate("width"), _widthTextBox);
            AddLabelWithControl(Translate("height"), _heightTextBox);
            AddLabelWithControl(Translate("resizemode"), _resizeModeDropDownList);
		}

		private static string Translate(string key)
		{
			return global::EPiServer.Core.LanguageManager.Instance.Translate("/quasaroepiservercms/propertymediasettingsui/" + key);
		}

		private void AddLabelWithControl(string text, Control control)
		{
			var label = new HtmlLabel(text);
			label.Style.Add("width", "15em");
			label.Style.Add("display", "inline-block");
			label.AssociatedControl = control;
			var div = this.Controls.AddDiv(label, control);
			div.Style.Add(HtmlTextWriterStyle.Margin, "0.5em 0");
		}

		public override void LoadSettingsUI(IPropertySettings settings)
		{
			var propertyMediaSettings = settings as PropertyMediaSettings;
			if (propertyMediaSettings == null)
				return;

			EnsureChildControls();
			// Zero or negative sizes show as an empty box. ParseInt turns an empty box back into
			// 0, so unset sizes round-trip.
			_widthTextBox.Text = propertyMediaSettings.Width <= 0 ? "" : propertyMediaSettings.Width.ToString(CultureInfo.InvariantCulture);
			_heightTextBox.Text = propertyMediaSettings.Height <= 0 ? "" : propertyMediaSettings.Height.ToString(CultureInfo.InvariantCulture);
			_resizeModeDropDownList.SelectedValue = ((int)propertyMediaSettings.ResizeMode).ToString(CultureInfo.InvariantCulture);
		}

		public override void UpdateSettings(IPropertySettings settings)
		{
			var propertyMediaSettings = settings as PropertyMediaSettings;
			if (propertyMediaSettings == null)
				return;

			EnsureChildControls();

			var widthInt = ParseInt(_widthTextBox.Text);
			var heightInt = ParseInt(_heightTextBox.Text);
			// The selected value always comes from the list items, which are integer strings.
			var resizeMode = (ResizeMode) int.Parse(_resizeModeDropDownList.SelectedValue);

			// ScaleToFill needs both dimensions. For example, width 200 with an empty height
			// parses to 0 and throws the translated error before any setting is changed.
			if (resizeMode == ResizeMode.ScaleToFill)
			{
				if (widthInt == 0 || heightInt == 0)
					throw new Exception(Translate("scaletofillerror"));
			}

			propertyMediaSettings.Width = widthInt;
			propertyMediaSettings.Height = heightInt;
			propertyMediaSettings.ResizeMode = resizeMode;
		}

		/// <summary>
		/// Empty or non-numeric text gives 0, while negative numbers pass through, so "-5" returns
		/// -5.
		/// </summary>
		private static int ParseInt(string text)
		{
			if (string.IsNullOrEmpty(text))
				return 0;

			int result;
			return int.TryParse(text, out result) ? result : 0;
		}
	}
}
