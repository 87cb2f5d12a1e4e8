/*
 * Holds one consent agreement's selection, expiry, status and archive flag, with a copy
 * constructor that copies all five values one by one.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class ConsentAgreementState
    {
        public ConsentAgreementState()
        {
        }

        public ConsentAgreementState(ConsentAgreementState consentAgreementState)
        {
            // A null source does not throw; the new instance keeps its defaults:
            // ConsentAgreementId 0, Selected and Archived false, ValidToDate null and the default
            // Status.
            if (consentAgreementState == null)
            {
                return;
            }
            this.ConsentAgreementId = consentAgreementState.ConsentAgreementId;
            this.Selected = consentAgreementState.Selected;
            this.ValidToDate = consentAgreementState.ValidToDate;
            this.Status = consentAgreementState.Status;
            this.Archived = consentAgreementState.Archived;
        }

        public int ConsentAgreementId
        {
            get;
            set;
        }

        public bool Selected
        {
            get;
            set;
        }

        public DateTimeOffset? ValidToDate
        {
            get;
            set;
        }

        public ConsentStatus Status
        {
            get;
            set;
        }

        public bool Archived
        {
            get;
            set;
        }
    }
}
