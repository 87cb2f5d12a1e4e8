using QuasaRo.Common.Security;

namespace QuasaRo.Core.Common.Security
{
    public static class ClientSecurityManagerFactory
    {
        /// <summary>
        /// Only this assembly can assign it; BootstrapQuasaRoCore sets it and
        /// DisposeQuasaRoCore resets it to null.
        /// </summary>
        public static IClientSecurityManagerFactory Instance { get; internal set; }

    }

    /// <summary>
    /// Holds the security manager resolved from the container at bootstrap; the setter lets callers
    /// replace it afterwards.
    /// </summary>
    class ClientSecurityManagerFactoryConcrete : IClientSecurityManagerFactory
    {
        public IClientSecurityManager ClientSecurityManager { get; set; }

        public ClientSecurityManagerFactoryConcrete(IClientSecurityManager clientSecurityManager)
        {
            ClientSecurityManager = clientSecurityManager;
        }

    }

    public interface IClientSecurityManagerFactory
    {
        IClientSecurityManager ClientSecurityManager { get; set; }
    }
}
