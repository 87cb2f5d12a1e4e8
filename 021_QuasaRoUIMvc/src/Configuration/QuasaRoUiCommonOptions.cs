namespace QuasaRo.UI.Mvc.Configuration
{
    /// <summary>
    /// Options of the "QuasaRo:Ui:Common" section.
    /// </summary>
    public class QuasaRoUiCommonOptions
    {
        /// <summary>
        /// Serves the REST API description (swagger) when true.
        /// </summary>
        public bool EnableSwagger { get; set; }
    }
}
