namespace QuasaRo.Core.Common.Data.Effects
{
    /// <summary>
    /// Outcome of applying one conversion effect.
    /// </summary>
    public enum EffectResults
    {
        Success,
        /// <summary>
        /// The effect leaves nothing of the frame: the frame is removed.
        /// </summary>
        RemoveFrame,
        Ok = Success
    }
}
