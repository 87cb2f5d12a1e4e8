// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry).
using System;
using System.Linq;
using System.Text;

namespace Leadtools
{
    /// <summary>TIFF field types of a tag; Rational is the signed one (SRational names the same type).</summary>
    public enum RasterTagMetadataDataType
    {
        Byte = 1,
        Ascii = 2,
        Short = 3,
        Long = 4,
        URational = 5,
        SByte = 6,
        Undefined = 7,
        SShort = 8,
        SLong = 9,
        Rational = 10,
        SRational = 10,
        Float = 11,
        Double = 12,
    }

    public enum RasterCommentMetadataDataType
    {
        Ascii = 1,
        Byte = 2,
        Short = 3,
        SignedRational = 4,
        UnsignedRational = 5,
    }

    /// <summary>The EXIF, GPS, IPTC and DICOM fields the SDK reads as comments.</summary>
    public enum RasterCommentMetadataType
    {
        ActionAdvised,
        ApertureValue,
        Artist,
        Author,
        BrightnessValue,
        Byline,
        BylineTitle,
        Caption,
        Category,
        City,
        ColorSpace,
        Contact,
        ContentLocationCode,
        ContentLocationName,
        Contrast,
        Copyright,
        CopyrightNotice,
        CreateDate,
        Credit,
        CustomRendered,
        DateCreated,
        DateTime,
        DateTimeOriginal,
        Description,
        DeviceSettingDescription,
        DigitalCreationDate,
        DigitalCreationTime,
        DigitalZoomRatio,
        EditStatus,
        EditorialUpdate,
        ExifVersion,
        ExpirationDate,
        ExpirationTime,
        ExposureCompensation,
        ExposureIndex,
        ExposureMode,
        ExposureProgram,
        ExposureTime,
        FNumber,
        FileSource,
        FixtureIdentifier,
        Flash,
        FlashEnergy,
        FlashPixVersion,
        FocalLength,
        FocalLengthIn35MmFormat,
        FocalPlaneResolutionUnit,
        FocalPlaneXResolution,
        FocalPlaneYResolution,
        GainControl,
        Gamma,
        GpsAltitude,
        GpsAreaInformation,
        GpsDateStamp,
        GpsDestBearing,
        GpsDestDistance,
        GpsDestLatitude,
        GpsDestLongitude,
        GpsDop,
        GpsImgDirection,
        GpsLatitude,
        GpsLatitudeRef,
        GpsLongitude,
        GpsLongitudeRef,
        GpsMapDatum,
        GpsProcessingMethod,
        GpsSatellites,
        GpsSpeed,
        GpsTimestamp,
        GpsTrack,
        Headline,
        HostComputer,
        ISO,
        ImageUniqueId,
        Keywords,
        LanguageIdentifier,
        LightSource,
        Make,
        MaxApertureValue,
        MeteringMode,
        Model,
        NameOfDocument,
        NameOfPage,
        ObjectAttributeReference,
        ObjectCycle,
        ObjectName,
        ObjectTypeReference,
        OptoElectricConvFactor,
        OriginalTransmissionReference,
        OriginatingProgram,
        PatientBirthdate,
        PatientId,
        PatientName,
        PatientSex,
        PrimaryLocationCode,
        PrimaryLocationName,
        ProgramVersion,
        ProvinceState,
        ReferenceDate,
        ReferenceNumber,
        ReferenceService,
        RelatedSoundFile,
        ReleaseDate,
        ReleaseTime,
        Saturation,
        SceneCaptureType,
        SceneType,
        SensingMethod,
        SeriesId,
        SeriesModality,
        SeriesNumber,
        Sharpness,
        ShutterSpeedValue,
        Software,
        Source,
        SpatialFrequencyResponse,
        SpecialInstructions,
        SpectralSensitivity,
        StudyDate,
        StudyInstance,
        StudyReferringPhysician,
        StudyTime,
        SubLocation,
        SubSecTime,
        SubSecTimeDigitized,
        SubSecTimeOriginal,
        SubjectDistance,
        SubjectDistanceRange,
        SubjectLocation,
        SubjectReference,
        SupplementalCategory,
        TimeCreated,
        Urgency,
        WhiteBalance,
    }

    public struct RasterMetadataRational
    {
        public RasterMetadataRational(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
        public int Numerator { get; set; }
        public int Denominator { get; set; }
    }

    public struct RasterMetadataURational
    {
        public RasterMetadataURational(uint numerator, uint denominator) { Numerator = numerator; Denominator = denominator; }
        public uint Numerator { get; set; }
        public uint Denominator { get; set; }
    }

    /// <summary>Raw little-endian values and the readers shared by tags and comments.</summary>
    public abstract class RasterMetadataValue
    {
        internal byte[] Data;

        public byte[] GetData() => Data;
        public byte[] ToByte() => Data;
        public short[] ToInt16() => Read(2, i => BitConverter.ToInt16(Data, i));
        public ushort[] ToUInt16() => Read(2, i => BitConverter.ToUInt16(Data, i));
        public int[] ToInt32() => Read(4, i => BitConverter.ToInt32(Data, i));
        public uint[] ToUInt32() => Read(4, i => BitConverter.ToUInt32(Data, i));
        public float[] ToSingle() => Read(4, i => BitConverter.ToSingle(Data, i));
        public double[] ToDouble() => Read(8, i => BitConverter.ToDouble(Data, i));
        public RasterMetadataRational[] ToRational() => Read(8, i => new RasterMetadataRational(BitConverter.ToInt32(Data, i), BitConverter.ToInt32(Data, i + 4)));
        public RasterMetadataURational[] ToURational() => Read(8, i => new RasterMetadataURational(BitConverter.ToUInt32(Data, i), BitConverter.ToUInt32(Data, i + 4)));

        T[] Read<T>(int size, Func<int, T> read) => Enumerable.Range(0, Data.Length / size).Select(i => read(i * size)).ToArray();

        internal string AsText() => Encoding.ASCII.GetString(Data).TrimEnd('\0');
    }

    /// <summary>One TIFF/EXIF tag: its id, field type and raw data.</summary>
    public class RasterTagMetadata : RasterMetadataValue
    {
        public RasterTagMetadata(int id, RasterTagMetadataDataType dataType, byte[] data)
        {
            Id = id;
            DataType = dataType;
            Data = data ?? new byte[0];
        }

        public int Id { get; set; }
        public RasterTagMetadataDataType DataType { get; set; }

        /// <summary>ASCII tags give their text; other tags their id and type.</summary>
        public override string ToString() => DataType == RasterTagMetadataDataType.Ascii ? AsText() : $"Tag 0x{Id:X4} ({DataType})";
    }

    /// <summary>One field read as a comment (EXIF/GPS fields by meaning, IPTC datasets).</summary>
    public class RasterCommentMetadata : RasterMetadataValue
    {
        internal RasterCommentMetadata(RasterCommentMetadataType type, RasterCommentMetadataDataType dataType, byte[] data)
        {
            Type = type;
            DataType = dataType;
            Data = data ?? new byte[0];
        }

        public RasterCommentMetadataType Type { get; set; }
        public RasterCommentMetadataDataType DataType { get; set; }

        public override string ToString() => Type + ": " + (DataType == RasterCommentMetadataDataType.Ascii ? AsText() : DataType.ToString());
    }
}
