namespace QuasaRo.Core.Lantavan.Play;

/// <summary>
/// Video service pricing tiers
/// </summary>
public enum VideoServiceTier
{
    /// <summary>
    /// Atmost 720 p
    /// </summary>
    Free = 0,

    /// <summary>
    /// Atmost 1080 p
    /// </summary>
    Basic = 10,

    /// <summary>
    /// Atmost  2K
    /// </summary>
    Standard = 20,

    /// <summary>
    /// Atmost  4K
    /// </summary>
    Premium = 30
}
