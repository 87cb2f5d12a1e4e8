using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A message from a media storage about its licence or capacity, shown to users before upload.
    /// </summary>
    [Serializable]
    public class StorageLicenseAgreement
    {
        public string UploadLicenseMessage { get; set; }

        public StorageLicenseAgreementMessageType MessageType { get; set; }
    }

    /// <summary>
    /// What a media storage allows for a media item's content.
    /// </summary>
    [Serializable]
    public class StorageInfo
    {
        public bool CanDeleteContent { get; set; }
    }
}
