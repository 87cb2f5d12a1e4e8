using System.Text.RegularExpressions;
using QuasaRo.Core.Lib.IO;
using QuasaRo.UI.Mvc.Configuration;
using Microsoft.Extensions.Options;

namespace QuasaRo.UI.Mvc.Util
{
    /// <summary>
    /// Decides on uploaded files by the "QuasaRo:Ui:AllowedFiles" rules: the first rule whose
    /// patterns match the file name and content type decides, else DefaultRule.
    /// </summary>
    public class AllowedFileCheckHelperUi : IAllowedFileCheckHelper
    {
        private readonly QuasaRoUiAllowedFilesOptions _options;

        public AllowedFileCheckHelperUi(IOptions<QuasaRoUiAllowedFilesOptions> options)
        {
            _options = options.Value ?? new QuasaRoUiAllowedFilesOptions { DefaultRule = true };
        }

        public bool IsAllowed(string fileName, string contentType)
        {
            if (_options.Rules != null)
            {
                foreach (var rule in _options.Rules)
                {
                    if (Matches(rule.FileNamePattern, fileName) && Matches(rule.ContentTypePattern, contentType))
                    {
                        return rule.Allow;
                    }
                }
            }
            return _options.DefaultRule;
        }

        private static bool Matches(string pattern, string value)
        {
            return string.IsNullOrEmpty(pattern) || Regex.IsMatch(value ?? string.Empty, pattern, RegexOptions.IgnoreCase);
        }
    }
}
