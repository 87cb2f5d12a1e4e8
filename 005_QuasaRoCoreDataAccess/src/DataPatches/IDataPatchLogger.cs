namespace QuasaRo.Core.DataAccess.DataPatches
{
    /// <summary>
    /// Defines logging method so that additional information about data patch
    /// could be cached.
    /// </summary>
    internal interface IDataPatchLogger
    {
        /// <summary>
        /// Stores log information for data patches what can be sent to re-publish when parsing is 
        /// ready. 
        /// </summary>
        void Log(string message);
    }
}
