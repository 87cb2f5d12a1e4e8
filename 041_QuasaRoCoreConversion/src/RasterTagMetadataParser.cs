/*
 * Turns TIFF and EXIF tags read through LEADTOOLS into named, displayable metadata values. A
 * static table, built once when the class is first used, pairs each numeric tag id with a parser
 * instance. Each instance carries the tag's display name and the Tiff definition type. Some
 * enumerated tags also carry a lambda that turns a code into descriptive text, and those entries
 * declare their result as a string. The two overrides at the end choose a metadata category and a
 * value from the tag's DataType alone, so their switches must stay aligned case for case.
 */
using QuasaRo.Core.Common.Logging;
using QuasaRo.Common.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// Specializes MetadataParserBase for LEADTOOLS RasterTagMetadata; the instances shown are
    /// created for the static lookup table below, each holding a display name and, for some tags, a
    /// formatter lambda.
    /// </summary>
    internal class RasterTagMetadataParser : MetadataParserBase<RasterTagMetadata>
    {
        /// <summary>
        /// Keyed by the numeric tag id, not by name. Several names recur under different ids
        /// (ImageWidth at 0x0100 and 0xBC80, FlashEnergy at 0x920B and 0xA20B, OwnerName at 0xA430
        /// and 0xFDE8), so callers must look up by id. The collection initializer calls Add, so a
        /// repeated key would throw while the type initializes and leave the whole class unusable;
        /// any new entry needs an id not already present. The table is static, so every caller
        /// shares the same parser objects.
        /// </summary>
        internal static readonly Dictionary<int, RasterTagMetadataParser> Dictionary = new Dictionary<int, RasterTagMetadataParser>
        {
            {0x000001, new RasterTagMetadataParser("InteropIndex", MetadataTypes.String, t =>
                {
                    // Uses the tag's string form as the code. The switch only appends a
                    // description for three known codes and otherwise returns the string
                    // unchanged, so "R98" becomes "R98 - DCF basic file (sRGB)" while "R99" stays
                    // "R99".
                    var resultObject = t.ToString();

                    // A switch on a string compares exact ordinal text, so a code that differs in
                    // letter case or has extra spaces falls through to the default.
                    switch (resultObject)
                    {
                        case "R03":
                            return "R03 - DCF option file (Adobe RGB)";
                        case "R98":
                            return "R98 - DCF basic file (sRGB)";
                        case "THM":
                            return "THM - DCF thumbnail file";
                        // Unrecognised codes pass through as they are, so no information is
                        // dropped.
                        default:
                            return resultObject;
                    }
                })
            },
            {0x000002, new RasterTagMetadataParser("InteropVersion")},
            {0x00000B, new RasterTagMetadataParser("ProcessingSoftware")},

            {0x0000FE, new RasterTagMetadataParser("SubfileType", MetadataTypes.String, t =>
                {
                    // Reads only the first 32-bit value; an empty array would throw
                    // IndexOutOfRangeException here. Exact values 0 through 7 and 0xFFFFFFFF have
                    // fixed texts, and anything else breaks out of the switch into the bit
                    // decomposition below.
                    switch (t.ToUInt32()[0])
                    {
                        // The position of the default label does not affect matching in C#. It
                        // only breaks out so that the flag decoding after the switch runs.
                        default:
                            break;
                        // Values 0 to 7 are every combination of the low three flags, so fixed
                        // wording covers them before the generic builder runs. For 1, 2 and 3 the
                        // fixed text matches what the builder would produce.
                        case 0x0000000:

                            // The builder would give only "Image" for 0, so zero gets its own
                            // full-resolution wording.
                            return "Full-resolution Image";
                        case 0x0000001:

                            return "Reduced-resolution image";
                        case 0x0000002:

                            return "Single page of multi-page image";
                        case 0x0000003:

                            return "Single page of multi-page reduced-resolution image";
                        case 0x0000004:

                            // Exact 4 keeps the short "Transparency mask", where the builder would
                            // produce "Transparency mask image"; cases 5 to 7 likewise drop the
                            // trailing word.
                            return "Transparency mask";
                        case 0x0000005:

                            return "Transparency mask of reduced-resolution image";
                        case 0x0000006:

                            return "Transparency mask of multi-page image";
                        case 0x0000007:

                            return "Transparency mask of reduced-resolution multi-page image";
                        // All bits set is reported as "invalid" instead of being decomposed into
                        // every flag phrase.
                        case 0xFFFFFFFF:

                            return "invalid";
                    }

                    // Reached only for values of 8 and above other than 0xFFFFFFFF. The value is
                    // read again from the tag rather than reused from the switch.
                    var value = t.ToUInt32()[0];

                    // Each mask tests one bit of the flag word. 0x1, 0x2 and 0x4 are the basic
                    // flags, and 0x8 and 0x10 are the TIFF/IT and TIFF-FX flags. Bits above 0x10
                    // are not examined and add no words.
                    var isReducedResolution = (value & 0x1) != 0;
                    var isInPageOfMultiPage = (value & 0x2) != 0;
                    var isTransparencyMask = (value & 0x4) != 0;
                    var isTiffItReproduction = (value & 0x8) != 0;
                    var isTiffFxMixedRaster = (value & 0x10) != 0;

                    // Phrases are added from the highest bit down, so the qualifiers read in a
                    // fixed order before the closing noun.
                    var parts = new List<string>();
                    if (isTiffFxMixedRaster) parts.Add("TIFF-FX mixed raster content");
                    if (isTiffItReproduction) parts.Add("TIFF/IT final page");
                    if (isTransparencyMask) parts.Add("transparency mask");
                    if (isInPageOfMultiPage) parts.Add("single page of multi-page");
                    if (isReducedResolution) parts.Add("reduced-resolution");
                    // "image" is always appended, so the list is never empty and Aggregate, which
                    // throws on an empty sequence, always has an element to start from.
                    parts.Add("image");

                    // Joins the phrases with single spaces. Example: 0x9 sets bits 0x8 and 0x1,
                    // which gives "TIFF/IT final page reduced-resolution image". 0x20 sets no
                    // examined bit and gives just "image".
                    var result = parts.Aggregate((a, b) => a + " " + b);
                    // Uppercases only the first character and leaves the rest as written. So 0x20
                    // ends as "Image", and 0x18 ends as "TIFF-FX mixed raster content TIFF/IT
                    // final page image".
                    result = result.Substring(0, 1).ToUpper() + result.Substring(1);
                    return result;
                })
            },

            {0x000100, new RasterTagMetadataParser("ImageWidth")},
            {0x000101, new RasterTagMetadataParser("ImageHeight")},
            {0x000102, new RasterTagMetadataParser("BitsPerSample")},
            {0x000103, new RasterTagMetadataParser("Compression")},

            {0x000106, new RasterTagMetadataParser("PhotometricInterpretation", MetadataTypes.String, t =>
                {
                    // Reads the first 16-bit value. Codes without a name, such as 7, come back as
                    // their decimal text "7".
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        // The (ushort) casts make each case label a constant of the switched type.
                        case (ushort)0: return "WhiteIsZero";
                        case (ushort)1: return "BlackIsZero";
                        case (ushort)2: return "RGB";
                        case (ushort)3: return "RGB Palette";
                        case (ushort)4: return "Transparency Mask";
                        case (ushort)5: return "CMYK";
                        case (ushort)6: return "YCbCr";
                        case (ushort)8: return "CIELab";
                        case (ushort)9: return "ICCLab";
                        case (ushort)10: return "ITULab";
                        case (ushort)32803: return "Color Filter Array";
                        case (ushort)32844: return "Pixar LogL";
                        case (ushort)32845: return "Pixar LogLuv";
                        case (ushort)34892: return "Linear Raw";
                        default:
                            // Invariant culture keeps the fallback digits the same whatever the
                            // current thread culture is.
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x000108, new RasterTagMetadataParser("CellWidth")},
            {0x000109, new RasterTagMetadataParser("CellLength")},
            {0x00010D, new RasterTagMetadataParser("DocumentName")},
            {0x00010E, new RasterTagMetadataParser("ImageDescription")},
            {0x00010F, new RasterTagMetadataParser("Make")},
            {0x000110, new RasterTagMetadataParser("Model")},

            {0x000112, new RasterTagMetadataParser("Orientation", MetadataTypes.String, t =>
                {
                    // Values 1 to 8 each have a text. 0 or anything above 8 falls back to its
                    // number, so 9 gives "9".
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "Horizontal (normal)";
                        case (ushort)2: return "Mirror horizontal";
                        case (ushort)3: return "Rotate 180";
                        case (ushort)4: return "Mirror vertical";
                        case (ushort)5: return "Mirror horizontal and rotate 270 CW";
                        case (ushort)6: return "Rotate 90 CW";
                        case (ushort)7: return "Mirror horizontal and rotate 90 CW";
                        case (ushort)8: return "Rotate 270 CW";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x000115, new RasterTagMetadataParser("SamplesPerPixel")},
            {0x000116, new RasterTagMetadataParser("RowsPerStrip")},
            {0x000118, new RasterTagMetadataParser("MinSampleValue")},
            {0x000119, new RasterTagMetadataParser("MaxSampleValue")},
            {0x00011A, new RasterTagMetadataParser("XResolution")},
            {0x00011B, new RasterTagMetadataParser("YResolution")},

            {0x00011C, new RasterTagMetadataParser("PlanarConfiguration", MetadataTypes.String, t =>
                {
                    // Only 1 and 2 are named. Any other value, for example 0, is returned as the
                    // text "0".
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "Chunky";
                        case (ushort)2: return "Planar";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x00011D, new RasterTagMetadataParser("PageName")},
            {0x00011E, new RasterTagMetadataParser("XPosition")},
            {0x00011F, new RasterTagMetadataParser("YPosition")},
            {0x000120, new RasterTagMetadataParser("FreeOffsets")},
            {0x000121, new RasterTagMetadataParser("FreeByteCounts")},
            {0x000123, new RasterTagMetadataParser("GrayResponseCurve")},

            {0x000128, new RasterTagMetadataParser("ResolutionUnit", MetadataTypes.String, tag =>
                {
                    // Only 2 and 3 map to a unit name. 1 and every other value come back as number
                    // text, so 1 yields "1".
                    var value = tag.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)2: return "Inch";
                        case (ushort)3: return "Centimeter";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x000129, new RasterTagMetadataParser("PageNumber")},
            {0x00012C, new RasterTagMetadataParser("ColorResponseUnit")},
            {0x00012D, new RasterTagMetadataParser("TransferFunction")},
            {0x000131, new RasterTagMetadataParser("Software")},
            {0x000132, new RasterTagMetadataParser("ModifyDate")},
            {0x00013B, new RasterTagMetadataParser("Artist")},
            {0x00013C, new RasterTagMetadataParser("HostComputer")},

            {0x00013D, new RasterTagMetadataParser("Predictor", MetadataTypes.String, tag =>
                {
                    // Only 1 and 2 are named; a value such as 3 is returned as "3".
                    var value = tag.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "None";
                        case (ushort)2: return "Horizontal differencing";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x00013E, new RasterTagMetadataParser("WhitePoint")},
            {0x00013F, new RasterTagMetadataParser("PrimaryChromaticities")},
            {0x000140, new RasterTagMetadataParser("ColorMap")},
            {0x000141, new RasterTagMetadataParser("HalftoneHints")},
            {0x000142, new RasterTagMetadataParser("TileWidth")},
            {0x000143, new RasterTagMetadataParser("TileLength")},
            {0x000144, new RasterTagMetadataParser("TileOffsets")},
            {0x000145, new RasterTagMetadataParser("TileByteCounts")},
            {0x000146, new RasterTagMetadataParser("BadFaxLines")},
            {0x000148, new RasterTagMetadataParser("ConsecutiveBadFaxLines")},
            {0x00014D, new RasterTagMetadataParser("InkNames")},
            {0x00014E, new RasterTagMetadataParser("NumberofInks")},
            {0x000150, new RasterTagMetadataParser("DotRange")},
            {0x000151, new RasterTagMetadataParser("TargetPrinter")},

            {0x000152, new RasterTagMetadataParser("ExtraSamples", MetadataTypes.String, tag =>
                {
                    // Only element [0] is examined, even when the tag holds several values. 0 has
                    // no name and returns "0".
                    var value = tag.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "Associated Alpha";
                        case (ushort)2: return "Unassociated Alpha";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x000154, new RasterTagMetadataParser("SMinSampleValue")},
            {0x000155, new RasterTagMetadataParser("SMaxSampleValue")},
            {0x000156, new RasterTagMetadataParser("TransferRange")},
            {0x000157, new RasterTagMetadataParser("ClipPath")},
            {0x000158, new RasterTagMetadataParser("XClipPathUnits")},
            {0x000159, new RasterTagMetadataParser("YClipPathUnits")},
            {0x00015B, new RasterTagMetadataParser("JPEGTables")},
            {0x000194, new RasterTagMetadataParser("VersionYear")},
            {0x000195, new RasterTagMetadataParser("ModeNumber")},
            {0x0001B1, new RasterTagMetadataParser("Decode")},
            {0x0001B2, new RasterTagMetadataParser("DefaultImageColor")},
            {0x0001B3, new RasterTagMetadataParser("T82Options")},
            {0x0001B5, new RasterTagMetadataParser("JPEGTables")},
            {0x000203, new RasterTagMetadataParser("JPEGRestartInterval")},
            {0x000205, new RasterTagMetadataParser("JPEGLosslessPredictors")},
            {0x000206, new RasterTagMetadataParser("JPEGPointTransforms")},
            {0x000207, new RasterTagMetadataParser("JPEGQTables")},
            {0x000208, new RasterTagMetadataParser("JPEGDCTables")},
            {0x000209, new RasterTagMetadataParser("JPEGACTables")},
            {0x000211, new RasterTagMetadataParser("YCbCrCoefficients")},
            {0x000213, new RasterTagMetadataParser("YCbCrPositioning", MetadataTypes.String, tag =>
                {
                    // 1 and 2 are named. Other values, including 0, come back as their invariant
                    // decimal text.
                    var value = tag.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "Centered";
                        case (ushort)2: return "Co-sited";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },
            {0x000214, new RasterTagMetadataParser("ReferenceBlackWhite")},
            {0x00022F, new RasterTagMetadataParser("StripRowCounts")},
            {0x0003E7, new RasterTagMetadataParser("USPTOMiscellaneous")},
            {0x001000, new RasterTagMetadataParser("RelatedImageFileFormat")},
            {0x001001, new RasterTagMetadataParser("RelatedImageWidth")},
            {0x001002, new RasterTagMetadataParser("RelatedImageHeight")},
            {0x004746, new RasterTagMetadataParser("Rating")},
            {0x004747, new RasterTagMetadataParser("XP_DIP_XML")},
            {0x004749, new RasterTagMetadataParser("RatingPercent")},
            {0x00800D, new RasterTagMetadataParser("ImageID")},
            {0x0080A3, new RasterTagMetadataParser("WangTag1")},
            {0x0080A4, new RasterTagMetadataParser("WangAnnotation")},
            {0x0080A5, new RasterTagMetadataParser("WangTag3")},
            {0x0080A6, new RasterTagMetadataParser("WangTag4")},
            {0x0080E3, new RasterTagMetadataParser("Matteing")},
            {0x0080E4, new RasterTagMetadataParser("DataType")},
            {0x0080E5, new RasterTagMetadataParser("ImageDepth")},
            {0x0080E6, new RasterTagMetadataParser("TileDepth")},
            {0x00827D, new RasterTagMetadataParser("Model2")},
            {0x00828D, new RasterTagMetadataParser("CFARepeatPatternDim")},
            {0x00828E, new RasterTagMetadataParser("CFAPattern2")},
            {0x00828F, new RasterTagMetadataParser("BatteryLevel")},
            {0x008298, new RasterTagMetadataParser("Copyright")},
            {0x00829A, new RasterTagMetadataParser("ExposureTime")},
            {0x00829D, new RasterTagMetadataParser("FNumber")},
            {0x0082A6, new RasterTagMetadataParser("MDScalePixel")},
            {0x0082A7, new RasterTagMetadataParser("MDColorTable")},
            {0x0082A8, new RasterTagMetadataParser("MDLabName")},
            {0x0082A9, new RasterTagMetadataParser("MDSampleInfo")},
            {0x0082AA, new RasterTagMetadataParser("MDPrepDate")},
            {0x0082AB, new RasterTagMetadataParser("MDPrepTime")},
            {0x0082AC, new RasterTagMetadataParser("MDFileUnits")},
            {0x00830E, new RasterTagMetadataParser("PixelScale")},
            {0x008335, new RasterTagMetadataParser("AdventScale")},
            {0x008336, new RasterTagMetadataParser("AdventRevision")},
            {0x00835C, new RasterTagMetadataParser("UIC1Tag")},
            {0x00835D, new RasterTagMetadataParser("UIC2Tag")},
            {0x00835E, new RasterTagMetadataParser("UIC3Tag")},
            {0x00835F, new RasterTagMetadataParser("UIC4Tag")},
            {0x00847E, new RasterTagMetadataParser("IntergraphPacketData")},
            {0x00847F, new RasterTagMetadataParser("IntergraphFlagRegisters")},
            {0x008480, new RasterTagMetadataParser("IntergraphMatrix")},
            {0x008481, new RasterTagMetadataParser("INGRReserved")},
            {0x008482, new RasterTagMetadataParser("ModelTiePoint")},
            {0x0084E0, new RasterTagMetadataParser("Site")},
            {0x0084E1, new RasterTagMetadataParser("ColorSequence")},
            {0x0084E2, new RasterTagMetadataParser("IT8Header")},
            {0x0084E4, new RasterTagMetadataParser("BitsPerRunLength")},
            {0x0084E5, new RasterTagMetadataParser("BitsPerExtendedRunLength")},
            {0x0084E6, new RasterTagMetadataParser("ColorTable")},
            {0x0084E9, new RasterTagMetadataParser("ImageColorValue")},
            {0x0084EA, new RasterTagMetadataParser("BackgroundColorValue")},
            {0x0084EB, new RasterTagMetadataParser("PixelIntensityRange")},
            {0x0084EC, new RasterTagMetadataParser("TransparencyIndicator")},
            {0x0084ED, new RasterTagMetadataParser("ColorCharacterization")},
            {0x0084EF, new RasterTagMetadataParser("TrapIndicator")},
            {0x0084F0, new RasterTagMetadataParser("CMYKEquivalent")},
            {0x008546, new RasterTagMetadataParser("SEMInfo")},
            {0x0085B8, new RasterTagMetadataParser("PixelMagicJBIGOptions")},
            {0x0085D8, new RasterTagMetadataParser("ModelTransform")},
            {0x008602, new RasterTagMetadataParser("WB_GRGBLevels")},
            {0x008781, new RasterTagMetadataParser("SharedData")},
            {0x008782, new RasterTagMetadataParser("T88Options")},
            {0x0087AC, new RasterTagMetadataParser("ImageLayer")},
            {0x0087AF, new RasterTagMetadataParser("GeoTiffDirectory")},
            {0x0087B0, new RasterTagMetadataParser("GeoTiffDoubleParams")},
            {0x0087B1, new RasterTagMetadataParser("GeoTiffAsciiParams")},
            {0x008824, new RasterTagMetadataParser("SpectralSensitivity")},
            {0x008827, new RasterTagMetadataParser("ISO")},
            {0x008828, new RasterTagMetadataParser("Opto-ElectricConvFactor")},
            {0x008829, new RasterTagMetadataParser("Interlace")},
            {0x00882B, new RasterTagMetadataParser("SelfTimerMode")},
            {0x008831, new RasterTagMetadataParser("StandardOutputSensitivity")},
            {0x008832, new RasterTagMetadataParser("RecommendedExposureIndex")},
            {0x008833, new RasterTagMetadataParser("ISOSpeed")},
            {0x008834, new RasterTagMetadataParser("ISOSpeedLatitudeyyy")},
            {0x008835, new RasterTagMetadataParser("ISOSpeedLatitudezzz")},
            {0x00885C, new RasterTagMetadataParser("FaxRecvParams")},
            {0x00885D, new RasterTagMetadataParser("FaxSubAddress")},
            {0x00885E, new RasterTagMetadataParser("FaxRecvTime")},
            {0x009000, new RasterTagMetadataParser("ExifVersion")},
            {0x009003, new RasterTagMetadataParser("DateTimeOriginal")},
            {0x009004, new RasterTagMetadataParser("CreateDate")},
            {0x009102, new RasterTagMetadataParser("CompressedBitsPerPixel")},
            {0x009201, new RasterTagMetadataParser("ShutterSpeedValue")},
            {0x009202, new RasterTagMetadataParser("ApertureValue")},
            {0x009203, new RasterTagMetadataParser("BrightnessValue")},
            {0x009204, new RasterTagMetadataParser("ExposureCompensation")},
            {0x009205, new RasterTagMetadataParser("MaxApertureValue")},
            {0x009206, new RasterTagMetadataParser("SubjectDistance")},
            {0x00920A, new RasterTagMetadataParser("FocalLength")},
            {0x00920B, new RasterTagMetadataParser("FlashEnergy")},
            {0x00920C, new RasterTagMetadataParser("SpatialFrequencyResponse")},
            {0x00920D, new RasterTagMetadataParser("Noise")},
            {0x00920E, new RasterTagMetadataParser("FocalPlaneXResolution")},
            {0x00920F, new RasterTagMetadataParser("FocalPlaneYResolution")},
            {0x009211, new RasterTagMetadataParser("ImageNumber")},
            {0x009213, new RasterTagMetadataParser("ImageHistory")},
            {0x009214, new RasterTagMetadataParser("SubjectArea")},
            {0x009215, new RasterTagMetadataParser("ExposureIndex")},
            {0x009216, new RasterTagMetadataParser("TIFF-EPStandardID", metadaType: MetadataTypes.String, valueParser: t => t.ToByte().Select(b => b.ToString()).Join("."))},
            {0x00923A, new RasterTagMetadataParser("CIP3DataFile")},
            {0x00923B, new RasterTagMetadataParser("CIP3Sheet")},
            {0x00923C, new RasterTagMetadataParser("CIP3Side")},
            {0x00923F, new RasterTagMetadataParser("StoNits")},
            {0x009286, new RasterTagMetadataParser("UserComment")},
            {0x009290, new RasterTagMetadataParser("SubSecTime")},
            {0x009291, new RasterTagMetadataParser("SubSecTimeOriginal")},
            {0x009292, new RasterTagMetadataParser("SubSecTimeDigitized")},
            {0x00932F, new RasterTagMetadataParser("MSDocumentText")},
            {0x009330, new RasterTagMetadataParser("MSPropertySetStorage")},
            {0x009331, new RasterTagMetadataParser("MSDocumentTextPosition")},
            {0x00935C, new RasterTagMetadataParser("ImageSourceData")},
            {0x00A000, new RasterTagMetadataParser("FlashpixVersion")},
            {0x00A002, new RasterTagMetadataParser("ExifImageWidth")},
            {0x00A003, new RasterTagMetadataParser("ExifImageHeight")},
            {0x00A004, new RasterTagMetadataParser("RelatedSoundFile")},
            {0x00A20B, new RasterTagMetadataParser("FlashEnergy")},
            {0x00A20C, new RasterTagMetadataParser("SpatialFrequencyResponse")},
            {0x00A20D, new RasterTagMetadataParser("Noise")},
            {0x00A20E, new RasterTagMetadataParser("FocalPlaneXResolution")},
            {0x00A20F, new RasterTagMetadataParser("FocalPlaneYResolution")},
            {0x00A211, new RasterTagMetadataParser("ImageNumber")},
            {0x00A212, new RasterTagMetadataParser("SecurityClassification")},
            {0x00A213, new RasterTagMetadataParser("ImageHistory")},
            {0x00A214, new RasterTagMetadataParser("SubjectLocation")},
            {0x00A215, new RasterTagMetadataParser("ExposureIndex")},
            {0x00A216, new RasterTagMetadataParser("TIFF-EPStandardID")},
            {0x00A302, new RasterTagMetadataParser("CFAPattern")},

            {0x00A401, new RasterTagMetadataParser("CustomRendered", MetadataTypes.String, t =>
                {
                    // Only 0 and 1 have texts; 2 would be shown as "2".
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)0: return "Normal";
                        case (ushort)1: return "Custom";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x00A402, new RasterTagMetadataParser("ExposureMode", MetadataTypes.String, t =>
                {
                    // Only 1 and 2 have texts here, so a stored 0 is shown as "0".
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "Manual";
                        case (ushort)2: return "Bracket";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x00A403, new RasterTagMetadataParser("WhiteBalance", MetadataTypes.String, t =>
                {
                    // 0 and 1 are named; any other value returns its number as text.
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)0: return "Auto";
                        case (ushort)1: return "Manual";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x00A404, new RasterTagMetadataParser("DigitalZoomRatio")},
            {0x00A405, new RasterTagMetadataParser("FocalLengthIn35mmFormat")},

            {0x00A406, new RasterTagMetadataParser("SceneCaptureType", MetadataTypes.String, t =>
                {
                    // 1 to 3 are named, and 0 or any other value returns its number, so 0 gives
                    // "0".
                    var value = t.ToUInt16()[0];
                    switch (value)
                    {
                        case (ushort)1: return "Landscape";
                        case (ushort)2: return "Portrait";
                        case (ushort)3: return "Night";
                        default:
                            return value.ToString(CultureInfo.InvariantCulture);
                    }
                })
            },

            {0x00A40B, new RasterTagMetadataParser("DeviceSettingDescription")},
            {0x00A420, new RasterTagMetadataParser("ImageUniqueID")},
            {0x00A430, new RasterTagMetadataParser("OwnerName")},
            {0x00A431, new RasterTagMetadataParser("SerialNumber")},
            {0x00A432, new RasterTagMetadataParser("LensInfo")},
            {0x00A433, new RasterTagMetadataParser("LensMake")},
            {0x00A434, new RasterTagMetadataParser("LensModel")},
            {0x00A435, new RasterTagMetadataParser("LensSerialNumber")},
            {0x00A480, new RasterTagMetadataParser("GDALMetadata")},
            {0x00A481, new RasterTagMetadataParser("GDALNoData")},
            {0x00A500, new RasterTagMetadataParser("Gamma")},
            {0x00AFC0, new RasterTagMetadataParser("ExpandSoftware")},
            {0x00AFC1, new RasterTagMetadataParser("ExpandLens")},
            {0x00AFC2, new RasterTagMetadataParser("ExpandFilm")},
            {0x00AFC3, new RasterTagMetadataParser("ExpandFilterLens")},
            {0x00AFC4, new RasterTagMetadataParser("ExpandScanner")},
            {0x00AFC5, new RasterTagMetadataParser("ExpandFlashLamp")},
            {0x00BC80, new RasterTagMetadataParser("ImageWidth")},
            {0x00BC81, new RasterTagMetadataParser("ImageHeight")},
            {0x00BC82, new RasterTagMetadataParser("WidthResolution")},
            {0x00BC83, new RasterTagMetadataParser("HeightResolution")},
            {0x00BCC0, new RasterTagMetadataParser("ImageOffset")},
            {0x00BCC1, new RasterTagMetadataParser("ImageByteCount")},
            {0x00BCC2, new RasterTagMetadataParser("AlphaOffset")},
            {0x00BCC3, new RasterTagMetadataParser("AlphaByteCount")},
            {0x00c427, new RasterTagMetadataParser("OceScanjobDesc")},
            {0x00c428, new RasterTagMetadataParser("OceApplicationSelector")},
            {0x00c429, new RasterTagMetadataParser("OceIDNumber")},
            {0x00c42a, new RasterTagMetadataParser("OceImageLogic")},
            {0x00C44F, new RasterTagMetadataParser("Annotations")},
            {0x00c612, new RasterTagMetadataParser("DNGVersion")},
            {0x00c613, new RasterTagMetadataParser("DNGBackwardVersion")},
            {0x00c614, new RasterTagMetadataParser("UniqueCameraModel")},
            {0x00c615, new RasterTagMetadataParser("LocalizedCameraModel")},
            {0x00c616, new RasterTagMetadataParser("CFAPlaneColor")},
            {0x00c618, new RasterTagMetadataParser("LinearizationTable")},
            {0x00c619, new RasterTagMetadataParser("BlackLevelRepeatDim")},
            {0x00c61a, new RasterTagMetadataParser("BlackLevel")},
            {0x00c61b, new RasterTagMetadataParser("BlackLevelDeltaH")},
            {0x00c61c, new RasterTagMetadataParser("BlackLevelDeltaV")},
            {0x00c61d, new RasterTagMetadataParser("WhiteLevel")},
            {0x00c61e, new RasterTagMetadataParser("DefaultScale")},
            {0x00c61f, new RasterTagMetadataParser("DefaultCropOrigin")},
            {0x00c620, new RasterTagMetadataParser("DefaultCropSize")},
            {0x00c621, new RasterTagMetadataParser("ColorMatrix1")},
            {0x00c622, new RasterTagMetadataParser("ColorMatrix2")},
            {0x00c623, new RasterTagMetadataParser("CameraCalibration1")},
            {0x00c624, new RasterTagMetadataParser("CameraCalibration2")},
            {0x00c625, new RasterTagMetadataParser("ReductionMatrix1")},
            {0x00c626, new RasterTagMetadataParser("ReductionMatrix2")},
            {0x00c627, new RasterTagMetadataParser("AnalogBalance")},
            {0x00c628, new RasterTagMetadataParser("AsShotNeutral")},
            {0x00c629, new RasterTagMetadataParser("AsShotWhiteXY")},
            {0x00c62a, new RasterTagMetadataParser("BaselineExposure")},
            {0x00c62b, new RasterTagMetadataParser("BaselineNoise")},
            {0x00c62c, new RasterTagMetadataParser("BaselineSharpness")},
            {0x00c62d, new RasterTagMetadataParser("BayerGreenSplit")},
            {0x00c62e, new RasterTagMetadataParser("LinearResponseLimit")},
            {0x00c62f, new RasterTagMetadataParser("CameraSerialNumber")},
            {0x00c630, new RasterTagMetadataParser("DNGLensInfo")},
            {0x00c631, new RasterTagMetadataParser("ChromaBlurRadius")},
            {0x00c632, new RasterTagMetadataParser("AntiAliasStrength")},
            {0x00c633, new RasterTagMetadataParser("ShadowScale")},
            {0x00c640, new RasterTagMetadataParser("RawImageSegmentation")},
            {0x00c65c, new RasterTagMetadataParser("BestQualityScale")},
            {0x00c65d, new RasterTagMetadataParser("RawDataUniqueID")},
            {0x00c660, new RasterTagMetadataParser("AliasLayerMetadata")},
            {0x00c68b, new RasterTagMetadataParser("OriginalRawFileName")},
            {0x00c68d, new RasterTagMetadataParser("ActiveArea")},
            {0x00c68e, new RasterTagMetadataParser("MaskedAreas")},
            {0x00c690, new RasterTagMetadataParser("AsShotPreProfileMatrix")},
            {0x00c692, new RasterTagMetadataParser("CurrentPreProfileMatrix")},
            {0x00c6bf, new RasterTagMetadataParser("ColorimetricReference")},
            {0x00c6d2, new RasterTagMetadataParser("PanasonicTitle")},
            {0x00c6d3, new RasterTagMetadataParser("PanasonicTitle2")},
            {0x00c6f3, new RasterTagMetadataParser("CameraCalibrationSig")},
            {0x00c6f4, new RasterTagMetadataParser("ProfileCalibrationSig")},
            {0x00c6f6, new RasterTagMetadataParser("AsShotProfileName")},
            {0x00c6f7, new RasterTagMetadataParser("NoiseReductionApplied")},
            {0x00c6f8, new RasterTagMetadataParser("ProfileName")},
            {0x00c6f9, new RasterTagMetadataParser("ProfileHueSatMapDims")},
            {0x00c6fa, new RasterTagMetadataParser("ProfileHueSatMapData1")},
            {0x00c6fb, new RasterTagMetadataParser("ProfileHueSatMapData2")},
            {0x00c6fc, new RasterTagMetadataParser("ProfileToneCurve")},
            {0x00c6fe, new RasterTagMetadataParser("ProfileCopyright")},
            {0x00c714, new RasterTagMetadataParser("ForwardMatrix1")},
            {0x00c715, new RasterTagMetadataParser("ForwardMatrix2")},
            {0x00c716, new RasterTagMetadataParser("PreviewApplicationName")},
            {0x00c717, new RasterTagMetadataParser("PreviewApplicationVersion")},
            {0x00c718, new RasterTagMetadataParser("PreviewSettingsName")},
            {0x00c719, new RasterTagMetadataParser("PreviewSettingsDigest")},
            {0x00c71b, new RasterTagMetadataParser("PreviewDateTime")},
            {0x00c71c, new RasterTagMetadataParser("RawImageDigest")},
            {0x00c71d, new RasterTagMetadataParser("OriginalRawFileDigest")},
            {0x00c71e, new RasterTagMetadataParser("SubTileBlockSize")},
            {0x00c71f, new RasterTagMetadataParser("RowInterleaveFactor")},
            {0x00c725, new RasterTagMetadataParser("ProfileLookTableDims")},
            {0x00c726, new RasterTagMetadataParser("ProfileLookTableData")},
            {0x00c740, new RasterTagMetadataParser("OpcodeList1")},
            {0x00c741, new RasterTagMetadataParser("OpcodeList2")},
            {0x00c74e, new RasterTagMetadataParser("OpcodeList3")},
            {0x00c761, new RasterTagMetadataParser("NoiseProfile")},
            {0x00EA1c, new RasterTagMetadataParser("Padding")},
            {0x00EA1D, new RasterTagMetadataParser("OffsetSchema")},
            {0x00FDE8, new RasterTagMetadataParser("OwnerName")},
            {0x00FDE9, new RasterTagMetadataParser("SerialNumber")},
            {0x00FDEA, new RasterTagMetadataParser("Lens")},
            {0x00FE4c, new RasterTagMetadataParser("RawFile")},
            {0x00FE4d, new RasterTagMetadataParser("Converter")},
            {0x00FE4e, new RasterTagMetadataParser("WhiteBalance")},
            {0x00FE51, new RasterTagMetadataParser("Exposure")},
            {0x00FE52, new RasterTagMetadataParser("Shadows")},
            {0x00FE53, new RasterTagMetadataParser("Brightness")},
            {0x00FE54, new RasterTagMetadataParser("Contrast")},
            {0x00FE55, new RasterTagMetadataParser("Saturation")},
            {0x00FE56, new RasterTagMetadataParser("Sharpness")},
            {0x00FE57, new RasterTagMetadataParser("Smoothness")},
            {0x00FE58, new RasterTagMetadataParser("MoireFilter")},
        };

        /// <summary>
        /// Used for entries that supply their own formatter. The declared type, which is String for
        /// every such entry in the table, and the lambda are passed to the base together with the
        /// Tiff definition type. The lambda receives the whole tag, so it can choose the element
        /// and representation it reads.
        /// </summary>
        public RasterTagMetadataParser(string name, MetadataTypes metadaType, System.Func<RasterTagMetadata, object> valueParser)
            : base(name, MetadataDefinitionTypes.Tiff, metadaType, valueParser)
        {
        }

        /// <summary>
        /// Used for name-only entries. It passes just the name and the Tiff definition type, with
        /// no declared type and no formatter.
        /// </summary>
        public RasterTagMetadataParser(string name)
            : base(name, MetadataDefinitionTypes.Tiff)
        {
        }

        /// <summary>
        /// Chooses the metadata category from the tag's stored data type. Each case mirrors the
        /// kind of object GetValueInner returns for the same data type, so a change to one switch
        /// needs the matching change in the other.
        /// </summary>
        protected override MetadataTypes GetMetadataTypeInner(RasterTagMetadata tag)
        {
            switch (tag.DataType)
            {
                // Ascii text is classed as LongString rather than String.
                case RasterTagMetadataDataType.Ascii:
                    return MetadataTypes.LongString;
                case RasterTagMetadataDataType.Byte:
                    return MetadataTypes.String;
                // All four integer kinds map to Integer because GetValueInner converts each of
                // them to int.
                case RasterTagMetadataDataType.Short:
                case RasterTagMetadataDataType.Long:
                case RasterTagMetadataDataType.SShort:
                case RasterTagMetadataDataType.SLong:
                    return MetadataTypes.Integer;
                // Float is widened to double in GetValueInner, so both floating kinds report
                // Decimal.
                case RasterTagMetadataDataType.Double:
                case RasterTagMetadataDataType.Float:
                    return MetadataTypes.Decimal;
                // Rationals are turned into text by RationalToString and URationalToString, hence
                // String. Undefined is also String, although GetValueInner returns null for it.
                case RasterTagMetadataDataType.Rational:
                case RasterTagMetadataDataType.URational:
                case RasterTagMetadataDataType.Undefined:
                    return MetadataTypes.String;
                // Any DataType not listed throws NotImplementedException, and GetValueInner throws
                // for the same set.
                default:
                    throw new System.NotImplementedException("No implementation for DataType " + tag.DataType);
            }
        }

        /// <summary>
        /// Turns the tag into one value according to its stored data type. Numeric kinds keep only
        /// element [0], so a Short tag holding 8, 8, 8 yields 8, and an empty array throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected override object GetValueInner(RasterTagMetadata tag)
        {
            switch (tag.DataType)
            {
                // Ascii is read from the raw data bytes through GetStringValue rather than from a
                // typed array.
                case RasterTagMetadataDataType.Ascii:
                    return GetStringValue(tag.GetData());
                // Byte data goes through GetByteValue with the whole byte array, not just the
                // first element.
                case RasterTagMetadataDataType.Byte:
                    return GetByteValue(tag.ToByte());
                // Widening ushort to int always fits, so every value from 0 to 65535 is kept
                // exactly.
                case RasterTagMetadataDataType.Short:
                    return (int)tag.ToUInt16()[0];
                // Casting uint to int leaves values up to int.MaxValue unchanged. In an unchecked
                // context a larger value wraps to a negative number, so 4294967295 becomes -1.
                case RasterTagMetadataDataType.Long:
                    return (int)tag.ToUInt32()[0];
                // Widening short to int keeps the sign, so -5 stays -5.
                case RasterTagMetadataDataType.SShort:
                    return (int)tag.ToInt16()[0];
                case RasterTagMetadataDataType.SLong:
                    // SLong is already an int, so it needs no cast.
                    return tag.ToInt32()[0];
                case RasterTagMetadataDataType.Double:
                    return tag.ToDouble()[0];
                // Widened to double, so Float and Double both come out as double, which matches
                // the Decimal category.
                case RasterTagMetadataDataType.Float:
                    return (double)tag.ToSingle()[0];
                // Signed and unsigned rationals go through separate helpers, each turning the
                // whole rational array into text.
                case RasterTagMetadataDataType.Rational:
                    return RationalToString(tag.ToRational());
                case RasterTagMetadataDataType.URational:
                    return URationalToString(tag.ToURational());
                // No generic decoding is done for Undefined data. A debug line naming this parser
                // is written and null is returned.
                case RasterTagMetadataDataType.Undefined:
                    Log.Debug("Undefined exif metadata named " + Name);
                    return null;
                // Any data type not covered above throws, in step with GetMetadataTypeInner.
                default:
                    throw new System.NotImplementedException("No implementation for DataType " + tag.DataType);
            }
        }
    }
}
