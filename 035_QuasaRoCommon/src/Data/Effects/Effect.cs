using System;
using System.Runtime.Serialization;

namespace QuasaRo.Common.Data.Effects
{
    /// <summary>
    /// The KnownType list lets the data contract serializer accept these subclasses.
    /// ChangeOutputFormatEffect is in the list.
    /// </summary>
    [Serializable]
    [KnownType(typeof(CropEffect))]
    [KnownType(typeof(ResizeEffect))]
    [KnownType(typeof(TrimEffect))]
    [KnownType(typeof(UnsharpMaskEffect))]
    [KnownType(typeof(CompressionQualityEffect))]
    [KnownType(typeof(ExportMetadataEffect))]
    [KnownType(typeof(ChangeOutputFormatEffect))]
    public abstract class Effect : ICloneable
    {
        /// <summary>
        /// Returns a copy of this instance.
        /// </summary>
        /// <returns></returns>
        public abstract object Clone();
    }
}
