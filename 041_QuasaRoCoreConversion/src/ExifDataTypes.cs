namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// EXIF/TIFF field types with the numbers PropertyItem.Type uses (1 BYTE and 3 SHORT, 4 LONG,
    /// 5 RATIONAL are the unsigned kinds).
    /// </summary>
    public enum ExifDataTypes : short
    {
        UByte = 1,
        Ascii = 2,
        UShort = 3,
        ULong = 4,
        URational = 5,
        Byte = 6,
        Short = 8,
        Long = 9,
        Rational = 10,
        Single = 11,
        Double = 12,
    }
}
