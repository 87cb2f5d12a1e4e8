/*
 * Declares what a core configuration page exposes. This covers the database server, database and
 * product login, the instance, port and service URL, and the service account choice and password.
 * It also covers the API key and secret, IP binding (all addresses or a specified one), storage,
 * upload and zip folders, and an administrator identity. IsServiceUserOtherAccount is typed as a
 * string, unlike the boolean network-service flag.
 */
namespace QuasaRo.Installation.Core
{
    public interface ICoreConfigPage
    {
        string DbServerName { get; }
        string DatabaseName { get; }
        string ProductLoginName { get; }
        string ProductLoginPassword { get; }

        string InstanceName { get; set; }
        string Port { get; set; }
        string ServiceUrl { get; set; }
        string IsServiceUserOtherAccount { get; set; }
        bool IsServerUserNetworkService { get; }

        string ServiceUserPasswordOtherAccount { get; set; }

        string ApiKey { get; }
        string ApiSecret { get; }

        bool IpAddressUseAll { get; }
        string IpAddressSpecified { get; }
        string DiskStorageFolder { get; set; }
        string UploadFolder { get; set; }
        string ZipArchiveFolder { get; set; }
        string IvAdministratorIdentity { get; set; }

    }
}
