namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// State of the library toolbar.
    /// </summary>
    public class ToolbarModel
    {
        public bool HasUploadRights { get; set; }
    }
}
