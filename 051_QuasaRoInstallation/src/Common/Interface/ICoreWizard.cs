/*
 * Combines the service URL and port with the common wizard members, and adds core-service
 * settings. These are a database helper, source path and instance name, a service account choice
 * with its password, and read-only connection string, folder and IP address values. It also has a
 * settable administrator identity.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using QuasaRo.Installation.Core;

namespace QuasaRo.Installation.Common.Interface
{
    public interface ICoreWizard : ICoreRef, ICommonWizard
    {

        ValidatingSqlServerHelper Database { get;}
        
        string CoreSourcePath { get; set; }
        string InstanceName { get; set; }

        bool ServiceUserIsNetworkService { get; }
        string ServiceUserOtherAccount { get; set; }
        string ServiceUserPasswordOtherAccount { get; set; }

        string DbConnectionString { get; }
        string InstanceFolder { get; }
        string DiskStorageFolder { get; }
        string UploadFolder { get; }
        string DownloadFolder { get; }
        string IpAddress { get; }

        string IvAdministratorIdentity { get; set; }

    }
}
