/*
 * Obsolete flags where SoonExpired is 1+4 = 5, so it includes Valid.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Flags]
    [Obsolete("Use AgreementState instead")]
    public enum ValidToDateStatus
    {
        Valid = 1,

        SoonExpired = 1 + 4,

        Expired = 2
    }
}
