/*
 * Join row linking a media item to an agreement, keyed by MediaItemId and then AgreementId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaItemAgreement
    {
        [Key]
        [Column(Order = 1)]
        public int MediaItemId { get; set; }

        [Key]
        [Column(Order = 2)]
        public int AgreementId { get; set; }
    }
}
