namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The media share service.
    /// </summary>
    public interface IMediaShareService : QuasaRo.Common.Services.IMediaShareService
    {
        /// <summary>
        /// The clean up deleted shares
        /// </summary>
        void CleanUpDeletedShares();
    }
}
