namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    /// <summary>
    /// What the assets endpoint offers: whether search (and suggest) is enabled.
    /// </summary>
    public class AssetsEndpointInfo
    {
        public bool SearchEnabled { get; set; }
    }
}
