/*
 * Builds the built-in consent agreement mail template for a template type by reading the subject,
 * body and button text from the service's resources in a requested language.
 */
using System;
using System.Globalization;
using QuasaRo.Core.Common;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Service.Properties;

namespace QuasaRo.Core.Service
{
	internal static class ConsentAgreementMailTemplateUtil
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ConsentAgreementMailTemplateUtil));

		internal static ConsentAgreementMailTemplate GetDefaultMailTemplate(ConsentAgreementMailTemplateTypes type, string lang)
		{
			// Falls back to the current UI culture when lang is null or names no known culture;
			// the failure is only logged.
			var culture = CultureInfo.CurrentUICulture;
			if (lang!=null)
			{
				try
				{
					culture = CultureInfo.GetCultureInfo(lang);
				}
				catch (Exception ex)
				{
					Log.Warn("Failed to get culture info for lang " + lang, ex);
				}
			}

			// Keys are the enum member name plus a suffix, so each template type needs three
			// resource entries.
			var subject = GetResourceString(type + "_Subject", culture);
			var body = GetResourceString(type + "_Body", culture);
			var buttonText = GetResourceString(type + "_ButtonText", culture);

			return new ConsentAgreementMailTemplate { Subject = subject, Body = body, ButtonText = buttonText };
		}

		private static string GetResourceString(string key, CultureInfo culture)
		{
			string value = Resources.ResourceManager.GetString(key, culture) ?? Resources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
			if (value == null)
			{
				throw new QuasaRoCoreException("Failed to get resource with name " + key);
			}

			return value;
		}
	}
}
