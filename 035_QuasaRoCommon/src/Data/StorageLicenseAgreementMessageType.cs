/*
 * Serializable message kinds with explicit numbers 0 to 6, so reordering members leaves stored
 * values unchanged.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public enum StorageLicenseAgreementMessageType
    {
        Info = 0,
        Warning = 1,
        Critical = 2,
        CanUpload = 3,
        CannotUpload = 4,
        KeepShowing = 5,
        ShowTimeChangeable = 6
    }
}
