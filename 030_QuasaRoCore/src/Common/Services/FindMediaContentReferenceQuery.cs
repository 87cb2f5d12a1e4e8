/*
 * Holds search criteria for media content references. Three of the criteria record whether they
 * were assigned, separately from their value. This lets an explicit null assignment be told apart
 * from never assigning the criterion at all.
 */
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.Storage;
using System;

namespace QuasaRo.Core.Common.Services
{
    public class FindMediaContentReferenceQuery
    {
        public Int32? MediaStorageTypeId
        {
            get { return _mediaStorageTypeId; }
            set
            {
                _mediaStorageTypeId = value; 
                // The flag is set by any assignment, null included, and nothing resets it; setting
                // MediaStorageTypeId = null leaves the value null but MediaStorageTypeIdIsSet
                // true.
                MediaStorageTypeIdIsSet = true;
            }
        }
        public bool MediaStorageTypeIdIsSet { get; private set; }

        public Int32? MediaStorageId
        {
            get { return _mediaStorageId; }
            set
            {
                _mediaStorageId = value;
                MediaStorageIdIsSet = true;
            }
        }
        public bool MediaStorageIdIsSet { get; private set; }

        /// <summary>
        /// These criteria have no such flag, so for them a null value and an unassigned one look
        /// the same.
        /// </summary>
        public Int32? MediaFormatId { get; set; }
        public Boolean? Deleted { get; set; }
        public Int32? MediaItemId { get; set; }
        public Boolean PopulatePublishedMediaContentReferences { get; set; }

        public String MediaStorageValue
        {
            get { return _mediaStorageValue; }
            set
            {
                _mediaStorageValue = value;
                MediaStorageValueIsSet = true;
            }
        }
        public bool MediaStorageValueIsSet { get; private set; }

        public VersionFilter VersionFilter { get; set; }

        private Int32? _mediaStorageTypeId;
        private Int32? _mediaStorageId;
        private String _mediaStorageValue;
    }
}
