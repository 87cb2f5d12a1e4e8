/*
 * Two providers report environment facts as sorted key/value maps, each under a Name. One collects
 * runtime, OS, machine, directory and user details and is flagged for activation. The other lists
 * every environment variable for one target scope, with account keys and passwords masked.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuasaRo.Core.License
{
	public class EnvironmentInfoProvider : IEnvironmentInfoProvider
	{
		public bool IncludeInActivation => true;

		public string Name => "Generic";

		public IDictionary<string, object> GetEnvironmentInfo()
		{
			return new SortedDictionary<string, object>
			{
				{
					"Version", Environment.Version.ToString()
				},
				{
					"MachineName", Environment.MachineName
				},
				{
					"OSVersion", Environment.OSVersion.ToString()
				},
				{
					"Is64BitOperatingSystem", Environment.Is64BitOperatingSystem
				},
				{
					"CurrentDirectory", Environment.CurrentDirectory
				},
				{
					"Is64BitProcess", Environment.Is64BitProcess
				},
				{
					"SystemDirectory", Environment.SystemDirectory
				},
				{
					"ProcessorCount", Environment.ProcessorCount
				},
				{
					"User", Environment.UserDomainName + "\\" + Environment.UserName
				}
			};
		}
	}

	public class EnvironmentVariableInfoProvider : IEnvironmentInfoProvider
	{
		public bool IncludeInActivation => false;

		private readonly EnvironmentVariableTarget _target;
		public EnvironmentVariableInfoProvider(EnvironmentVariableTarget target)
		{
			this._target = target;
		}

		/// <summary>
		/// The name includes the target, e.g. EnvironmentVariableTarget.Machine gives
		/// "MachineEnvironmentVariables", so each scope gets a distinct name.
		/// </summary>
		public string Name => _target.ToString() + "EnvironmentVariables";

		public IDictionary<string, object> GetEnvironmentInfo()
		{
			var dict = new SortedDictionary<string, object>();
			var vars = Environment.GetEnvironmentVariables(_target);

			foreach (var key in vars.Keys)
			{
				// Keys are converted with ToString, and every value is masked before it is stored.
				dict.Add(key.ToString(), FilterSecrets(vars[key]));
			}

			return dict;
		}

		/// <summary>
		/// Replaces AccountKey= and Password= with ***, i.e. "Data Source=.;AccountKey=secret;" becomes "Data Source=.;AccountKey=***;"
		/// </summary>
		internal static string FilterSecrets(object value)
		{
			if (value == null)
				return null;
			// Group 1 keeps the key and "=", and the text up to the next ';' or ',' becomes ***.
			// For example, "user=a;Password=x,y" becomes "user=a;Password=***,y". Because of \b,
			// "MyPassword=x" is not matched, and an empty value such as "Password=;" is left as it
			// is.
			return Regex.Replace(value.ToString(), @"\b((?:accountkey|password)=)[^;,]+", "$1***", RegexOptions.IgnoreCase);
		}
	}

    
}
