/*
 * Carries one conversion's status, resulting shape, item and parent item identifiers, and
 * converted content URI.
 */
using System;
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.Core.Vidispine
{
    public struct ConversionInfo
    {
        public ConversionStatus State;

        public ShapeDocument Shape { get; set; }

        public string ItemId { get; set; }
        
        public string ParentItemId { get; set; }

        public Uri ConvertedUri;
    }
}
