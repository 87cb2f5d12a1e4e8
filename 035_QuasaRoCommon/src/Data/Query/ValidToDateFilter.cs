/*
 * Flag filter over valid-to dates: Valid is 1|4 = 5, ShowAll is 5|2|4 = 7, SoonExpires is 1|8 = 9.
 */
using System;
using QuasaRo.Common.Lib;

namespace QuasaRo.Common.Data.Query
{
    [Flags]
    public enum ValidToDateFilter
    {
        [SortOrder(0)]
        ShowAll = Valid | Expired | WithoutValidToDate,

        [SortOrder(1)]
        Valid = ValidSet | WithoutValidToDate,

        /// <summary>
        /// ValidSet and SoonSet carry no SortOrder; they are building bits for combined values.
        /// </summary>
        ValidSet = 1,

        [SortOrder(4)]
        Expired = 2,

        [SortOrder(2)]
        WithoutValidToDate = 4,

        SoonSet = 8,

        [SortOrder(3)]
        SoonExpires = ValidSet | SoonSet
    }
}
