/*
 * Numbers metadata definition types in bands: 0 to 18 for system, user and format kinds, 100 to
 * 104 for external sources, 200 to 204 for custom and media kinds, 1001 to 1012 for maker notes,
 * then 2000, and 10001 upward for user-defined ones.
 */
namespace QuasaRo.Common.Data
{
    public enum MetadataDefinitionTypes
    {
        Undefined = 0,
        System = 1,
        User = 2,
        Iptc = 3, // Iptc-metadata
        Exif = 4, // Exif-metadata

        Xmp = 5, // Xmp-metadata and not defined links

        Id3V1 = 6, // Id3 V1 and earlier
        Id3V2 = 7,
        Riff = 8,
        Jfif = 9,
        Gps = 10,
        PhotoshopIrb = 11,
        FlashPix = 12,
        Afcp = 13,
        GeoTiff = 14,
        IccProfile = 15,
        WindowsMedia = 16,
        PdfDocInfo = 17,
        Dicom = 100,

        ThirdParty = 101,

        YouTube = 102,

        Vidispine = 103,

        Spotify = 104,

        Custom = 200,

        #region MediaTypes

        Image = 201,
        Video = 202,
        Audio = 203,
        Document = 204,

        #endregion MediaTypes

        MakerNotesCanon = 1001,
        MakerNotesCasio = 1002,
        MakerNotesFujiFilm = 1003,
        MakerNotesGe = 1004,
        MakerNotesHp = 1005,
        MakerNotesJvcVictor = 1006,
        MakerNotesKodak = 1007,
        MakerNotesLeaf = 1008,
        MakerNotesMinoltaKonicaMinolta = 1009,
        MakerNotesNikon = 1010,
        MakerNotesOlympusEpson = 1011,
        MakerNotesPanasonicLeica = 1012,

        SynchronizedUser = 2000,

        UserDefined1 = 10001,
        UserDefined2 = 10002,
        UserDefined3 = 10003,
        UserDefined4 = 10004,
        UserDefined5 = 10005,
        UserDefined6 = 10006,
        UserDefined7 = 10007,
        UserDefined8 = 10008,
        UserDefined9 = 10009,
        /// <summary>
        /// Text, Number and Extractor have no explicit value, so they follow UserDefined9 as 10010,
        /// 10011 and 10012; inserting a member above them shifts all three.
        /// </summary>
        Text,
        Number,
        Extractor,
        /// <summary>
        /// Tiff is set to 18 explicitly, continuing after PdfDocInfo (17) even though it is
        /// declared last.
        /// </summary>
        Tiff = 18 // Tiff tags, read apart from the Exif ones
    }
}
