namespace QuasaRo.Core.Common.GenericPlugin
{
    /// <summary>
    /// A plug-in registered in the type registrations. The type registration service creates it and
    /// initializes it through <see cref="ICorePlugin.Init"/>.
    /// </summary>
    public interface IGenericPlugin : ICorePlugin
    {
    }
}
