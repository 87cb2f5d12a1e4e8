namespace QuasaRo.UI.Mvc.Configuration
{
    /// <summary>
    /// Options of the "QuasaRo:Ui:Cors" section. Lists are ';'-separated; an empty list of
    /// origins, headers or methods allows any.
    /// </summary>
    public class QuasaRoUiCorsOptions
    {
        public string AllowedOrigins { get; set; }

        public string AllowedMethods { get; set; }

        public string AllowedHeaders { get; set; }

        public string ExposedHeaders { get; set; }

        public bool SupportsCredentials { get; set; }
    }
}
