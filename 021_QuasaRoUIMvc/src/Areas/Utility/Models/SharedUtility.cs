/*
 * Holds two display models. FreeSpaceModel snapshots every drive when it is constructed.
 * AuthenticationModel carries type names and shortened configuration strings that describe the
 * security and provider setup.
 */
using System.IO;
using System.Web;
using QuasaRo.Abstractions;
using QuasaRo.UI.Mvc.ModelBinders;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class FreeSpaceModel
    {
        public DriveInfo[] Drives { get; private set; }

        public FreeSpaceModel()
        {
            // The snapshot is taken only once, at construction, and the private setter keeps
            // outside code from replacing it.
            Drives = DriveInfo.GetDrives();
        }
    }

    public class AuthenticationModel
    {
        public string SecurityManagerType { get; set; }

        public string SecurityManagerConnectionString { get; set; }

        public string WebSecurityManagerFactoryConfiguration { get; set; }

        public string DbSecurityManagerFactoryConfiguration { get; set; }

        public string MembershipProviderType { get; set; }

        public string RoleProviderType { get; set; }
    }
}
