namespace QuasaRo.Common.Lib.StructureMap
{
    /// <summary>
    /// Sets up the dependency container.
    /// </summary>
    public interface IBootstrapper
    {
        void BootstrapStructureMap();
    }
}
