using System;
using System.IO;
using Newtonsoft.Json;

namespace QuasaRo.Export.Core.Presets
{
	/// <summary>
	/// Loads preset documents by name from the JSON files "&lt;name&gt;.json" in the Presets folder
	/// beside the program; a name without a file gives a new document.
	/// </summary>
	public static class PresetDocumentFactory
	{
		public static string PresetFolder { get; private set; }

		public static void Initialize()
		{
			PresetFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Presets");
		}

		public static T LoadPreset<T>(string name) where T : new()
		{
			var file = Path.Combine(PresetFolder, (name ?? "Default") + ".json");
			if (!File.Exists(file))
				return new T();

			return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
		}
	}
}
