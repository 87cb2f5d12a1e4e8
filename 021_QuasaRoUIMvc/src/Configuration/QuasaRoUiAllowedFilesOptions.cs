using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Configuration
{
    /// <summary>
    /// Options of the "QuasaRo:Ui:AllowedFiles" section: the first rule that matches a file
    /// decides; DefaultRule decides when none does.
    /// </summary>
    public class QuasaRoUiAllowedFilesOptions
    {
        public bool DefaultRule { get; set; }

        public List<QuasaRoUiAllowedFileRule> Rules { get; set; } = new List<QuasaRoUiAllowedFileRule>();
    }

    /// <summary>
    /// A rule matches when each pattern it has (regular expressions, case-insensitive) matches the
    /// file name and the content type.
    /// </summary>
    public class QuasaRoUiAllowedFileRule
    {
        public string FileNamePattern { get; set; }

        public string ContentTypePattern { get; set; }

        public bool Allow { get; set; }
    }
}
