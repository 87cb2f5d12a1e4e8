/*
 * Builds a static lookup from each RasterCommentMetadataType to a parser that carries a field name
 * and a definition group (Exif, Dicom, Gps or Iptc), and supplies the GetMetadataTypeInner and
 * GetValueInner overrides for MetadataParserBase<RasterCommentMetadata>. The static constructor
 * fills Dictionary once, before the class is first used. The field initializer for Dictionary runs
 * before that constructor body, so every Add call finds an existing, empty dictionary. Coded
 * entries carry a converter that turns the stored integer into a fixed English label, or into the
 * number itself when no label matches. Entries without a converter leave formatting to
 * GetValueInner, which chooses a reader and formatter from the comment's stored DataType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuasaRo.Common.Data;
using Leadtools;

namespace QuasaRo.Core.Conversion;

/// <summary>
/// Each registered instance is reached through Dictionary by its RasterCommentMetadataType key, and
/// each key added below gets exactly one parser.
/// </summary>
internal class RasterCommentMetadataParser : MetadataParserBase<RasterCommentMetadata> {
  static RasterCommentMetadataParser() {
    // Entries built with the two-argument constructor have no converter, so their value comes from
    // GetValueInner according to the comment's DataType. For example, an Ascii Artist comment goes
    // through GetStringValueFromType.
    Dictionary.Add(RasterCommentMetadataType.Artist, new RasterCommentMetadataParser("Artist", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.Copyright, new RasterCommentMetadataParser("Copyright", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.DateTime, new RasterCommentMetadataParser("DateTime", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.Description, new RasterCommentMetadataParser("Description", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.HostComputer, new RasterCommentMetadataParser("HostComputer", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.Make, new RasterCommentMetadataParser("Make", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.Model, new RasterCommentMetadataParser("Model", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.NameOfDocument, new RasterCommentMetadataParser("NameOfDocument", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.NameOfPage, new RasterCommentMetadataParser("NameOfPage", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.Software, new RasterCommentMetadataParser("Software", MetadataDefinitionTypes.Exif));
    // These entries use the same two-argument form and differ only in
    // MetadataDefinitionTypes.Dicom; this class does no Dicom-specific conversion.
    Dictionary.Add(RasterCommentMetadataType.PatientName, new RasterCommentMetadataParser("PatientName", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.PatientId, new RasterCommentMetadataParser("PatientId", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.PatientBirthdate, new RasterCommentMetadataParser("PatientBirthdate", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.PatientSex, new RasterCommentMetadataParser("PatientSex", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.StudyInstance, new RasterCommentMetadataParser("StudyInstance", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.StudyDate, new RasterCommentMetadataParser("StudyDate", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.StudyTime, new RasterCommentMetadataParser("StudyTime", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.StudyReferringPhysician, new RasterCommentMetadataParser("StudyReferringPhysician", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.SeriesModality, new RasterCommentMetadataParser("SeriesModality", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.SeriesId, new RasterCommentMetadataParser("SeriesId", MetadataDefinitionTypes.Dicom));
    Dictionary.Add(RasterCommentMetadataType.SeriesNumber, new RasterCommentMetadataParser("SeriesNumber", MetadataDefinitionTypes.Dicom));
    // Exif entries resume here. Registration order has no effect on lookup, because the dictionary
    // is keyed by enum value.
    Dictionary.Add(RasterCommentMetadataType.ExifVersion, new RasterCommentMetadataParser("ExifVersion", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.DateTimeOriginal, new RasterCommentMetadataParser("DateTimeOriginal", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.CreateDate, new RasterCommentMetadataParser("CreateDate", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.ShutterSpeedValue, new RasterCommentMetadataParser("ShutterSpeedValue", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.ApertureValue, new RasterCommentMetadataParser("ApertureValue", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.BrightnessValue, new RasterCommentMetadataParser("BrightnessValue", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.ExposureCompensation, new RasterCommentMetadataParser("ExposureCompensation", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.MaxApertureValue, new RasterCommentMetadataParser("MaxApertureValue", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SubjectDistance, new RasterCommentMetadataParser("SubjectDistance", MetadataDefinitionTypes.Exif));
    // Coded entries pass MetadataTypes.Integer and a lambda that switches on the first Int16 of
    // the comment. Only element [0] is read, so extra elements are dropped, and an empty array
    // would make the indexer throw.
    Dictionary.Add(RasterCommentMetadataType.MeteringMode, new RasterCommentMetadataParser("MeteringMode", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      // Any code without a case falls to default and comes back as its decimal text; for example,
      // 7 gives "7".
      switch (t.ToInt16()[0]) {
        case 0:
          return "Unknown";
        case 1:
          return "Average";
        case 2:
          return "Center-weighted average";
        case 3:
          return "Spot";
        case 4:
          return "Multi-spot";
        case 5:
          return "Multi-segment";
        case 6:
          return "Partial";
        case 255:
          return "Others";
        default:
          // The fallback text is built with InvariantCulture, so a negative code reads "-1"
          // whatever the current culture is.
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Codes 5 to 8 have no case here, so they return plain numbers; for example, 6 gives "6".
    Dictionary.Add(RasterCommentMetadataType.LightSource, new RasterCommentMetadataParser("LightSource", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Unknown";
        case 1:
          return "Daylight";
        case 2:
          return "Fluorescent";
        case 3:
          return "Tungsten (Incandescent)";
        case 4:
          return "Flash";
        case 9:
          return "Fine Weather";
        case 10:
          return "Cloudy";
        case 11:
          return "Shade";
        case 12:
          return "Daylight Fluorescent";
        case 13:
          return "Day White Fluorescent";
        case 14:
          return "Cool White Fluorescent";
        case 15:
          return "White Fluorescent";
        case 16:
          return "Warm White Fluorescent";
        case 17:
          return "Standard Light A";
        case 18:
          return "Standard Light B";
        case 19:
          return "Standard Light C";
        case 20:
          return "D55";
        case 21:
          return "D65";
        case 22:
          return "D75";
        case 23:
          return "D50";
        case 24:
          return "ISO Studio Tungsten";
        case 255:
          return "Other";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Codes are matched only as whole values. A value with no case, such as 2, is returned as "2"
    // rather than being split into parts.
    Dictionary.Add(RasterCommentMetadataType.Flash, new RasterCommentMetadataParser("Flash", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "No Flash";
        case 1:
          return "Fired";
        case 5:
          return "Fired, Return not detected";
        case 7:
          return "Fired, Return detected";
        case 8:
          return "On, Did not fire";
        case 9:
          return "On, Fired";
        case 13:
          return "On, Return not detected";
        case 15:
          return "On, Return detected";
        case 16:
          return "Off, Did not fire";
        case 20:
          return "Off, Did not fire, Return not detected";
        case 24:
          return "Auto, Did not fire";
        case 25:
          return "Auto, Fired";
        case 29:
          return "Auto, Fired, Return not detected";
        case 31:
          return "Auto, Fired, Return detected";
        case 32:
          return "No flash function";
        case 48:
          return "Off, No flash function";
        case 65:
          return "Fired, Red-eye reduction";
        case 69:
          return "Fired, Red-eye reduction, Return not detected";
        case 71:
          return "Fired, Red-eye reduction, Return detected";
        case 73:
          return "On, Red-eye reduction";
        case 77:
          return "On, Red-eye reduction, Return not detected";
        case 79:
          return "On, Red-eye reduction, Return detected";
        case 80:
          return "Off, Red-eye reduction";
        case 88:
          return "Auto, Did not fire, Red-eye reduction";
        case 89:
          return "Auto, Fired, Red-eye reduction";
        case 93:
          return "Auto, Fired, Red-eye reduction, Return not detected";
        case 95:
          return "Auto, Fired, Red-eye reduction, Return detected";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // FocalLength and the plain entries after it use the default path. A SignedRational or
    // UnsignedRational comment is formatted by RationalToString or URationalToString in
    // GetValueInner.
    Dictionary.Add(RasterCommentMetadataType.FocalLength, new RasterCommentMetadataParser("FocalLength", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.ExposureTime, new RasterCommentMetadataParser("ExposureTime", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.FNumber, new RasterCommentMetadataParser("FNumber", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SubSecTime, new RasterCommentMetadataParser("SubSecTime", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SubSecTimeOriginal, new RasterCommentMetadataParser("SubSecTimeOriginal", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SubSecTimeDigitized, new RasterCommentMetadataParser("SubSecTimeDigitized", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.FlashPixVersion, new RasterCommentMetadataParser("FlashPixVersion", MetadataDefinitionTypes.Exif));
    // This is the only converter that casts the Int16 to ushort before matching.
    Dictionary.Add(RasterCommentMetadataType.ColorSpace, new RasterCommentMetadataParser("ColorSpace", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      // The cast keeps the bits but changes the range. A stored short of -3 becomes 65533 and
      // matches "Wide Gamut RGB", and -1 becomes 65535, "Uncalibrated". Case labels above 32767
      // can only match in a ushort switch.
      switch ((ushort)t.ToInt16()[0]) {
        case 1:
          return "sRGB";
        case 2:
          return "Adobe RGB";
        case 65533:
          return "Wide Gamut RGB";
        case 65534:
          return "ICC Profile";
        case 65535:
          return "Uncalibrated";
        default:
          // The fallback also prints the unsigned form, so an unlisted -100 shows as "65436".
          return ((ushort)t.ToInt16()[0]).ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Codes 0 to 9 are named; 10 or any negative code returns its number.
    Dictionary.Add(RasterCommentMetadataType.ExposureProgram, new RasterCommentMetadataParser("ExposureProgram", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Not Defined";
        case 1:
          return "Manual";
        case 2:
          return "Program AE";
        case 3:
          return "Aperture-priority AE";
        case 4:
          return "Shutter speed priority AE";
        case 5:
          return "Creative (Slow speed)";
        case 6:
          return "Action (High speed)";
        case 7:
          return "Portrait";
        case 8:
          return "Landscape";
        case 9:
          return "Bulb";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // These are plain entries, whose value formatting depends only on the comment's DataType.
    Dictionary.Add(RasterCommentMetadataType.SpectralSensitivity, new RasterCommentMetadataParser("SpectralSensitivity", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.ISO, new RasterCommentMetadataParser("ISO", MetadataDefinitionTypes.Exif));
    // The name string contains a hyphen that the enum member lacks. Lookups use the enum key,
    // while this exact string is what the base constructor receives.
    Dictionary.Add(RasterCommentMetadataType.OptoElectricConvFactor, new RasterCommentMetadataParser("Opto-ElectricConvFactor", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.RelatedSoundFile, new RasterCommentMetadataParser("RelatedSoundFile", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.FlashEnergy, new RasterCommentMetadataParser("FlashEnergy", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SpatialFrequencyResponse, new RasterCommentMetadataParser("SpatialFrequencyResponse", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.FocalPlaneXResolution, new RasterCommentMetadataParser("FocalPlaneXResolution", MetadataDefinitionTypes.Exif));
    // This converter reads ToByte()[0] instead of ToInt16, so the code is taken as an unsigned
    // byte. For example, 2 gives "inches" and 6 gives "6".
    Dictionary.Add(RasterCommentMetadataType.FocalPlaneResolutionUnit, new RasterCommentMetadataParser("FocalPlaneResolutionUnit", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      // As with the Int16 converters, only the first byte is read, and an empty array would make
      // the indexer throw.
      switch (t.ToByte()[0]) {
        case 1:
          return "None";
        case 2:
          return "inches";
        case 3:
          return "cm";
        case 4:
          return "mm";
        case 5:
          return "um";
        default:
          return t.ToByte()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    Dictionary.Add(RasterCommentMetadataType.FocalPlaneYResolution, new RasterCommentMetadataParser("FocalPlaneYResolution", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SubjectLocation, new RasterCommentMetadataParser("SubjectLocation", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.ExposureIndex, new RasterCommentMetadataParser("ExposureIndex", MetadataDefinitionTypes.Exif));
    // Codes 0 and 6 have no case, so they fall through to their numeric text.
    Dictionary.Add(RasterCommentMetadataType.SensingMethod, new RasterCommentMetadataParser("SensingMethod", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 1:
          return "Not defined";
        case 2:
          return "One-chip color area";
        case 3:
          return "Two-chip color area";
        case 4:
          return "Three-chip color area";
        case 5:
          return "Color sequential area";
        case 7:
          return "Trilinear";
        case 8:
          return "Color sequential linear";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // FileSource reads the whole Int16 array into one local, because one of its matches depends on
    // the array's length as well as its contents.
    Dictionary.Add(RasterCommentMetadataType.FileSource, new RasterCommentMetadataParser("FileSource", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      var value = t.ToInt16();
      // This is the only converter that checks the length before indexing, so it never throws on
      // an empty array.
      if (value.Length == 0) {
        return null;
      }

      // This test must come before the switch, or [3,0,0,0] would match case 3 and give "Digital
      // Camera". Any other length, such as [3,0] or [3], skips it.
      if (value.Length == 4 && value[0] == 3 && value[1] == 0 && value[2] == 0 && value[3] == 0) {
        return "Sigma Digital Camera";
      }

      // Only the first element is matched. For example, [1] gives "Film Scanner", [2,9] gives
      // "Reflection Print Scanner" and [7] gives "7".
      return value[0] switch {
        1 => "Film Scanner",
        2 => "Reflection Print Scanner",
        3 => "Digital Camera",
        _ => value[0].ToString(CultureInfo.InvariantCulture)
      };
    }));
    // This single-expression converter works on ToByte()[0]: 1 gives "Directly photographed", and
    // any other byte gives its decimal text, so 0 gives "0".
    Dictionary.Add(RasterCommentMetadataType.SceneType, new RasterCommentMetadataParser("SceneType", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => t.ToByte()[0] == 1 ? "Directly photographed" : t.ToByte()[0].ToString(CultureInfo.InvariantCulture)));
    // The converters from CustomRendered through Sharpness share one shape. A few low codes map to
    // labels, and everything else, including negative values, returns the number.
    Dictionary.Add(RasterCommentMetadataType.CustomRendered, new RasterCommentMetadataParser("CustomRendered", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Normal process";
        case 1:
          return "Custom process";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Codes 0 to 2 are named; 3 returns "3".
    Dictionary.Add(RasterCommentMetadataType.ExposureMode, new RasterCommentMetadataParser("ExposureMode", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Auto";
        case 1:
          return "Manual";
        case 2:
          return "Auto bracket";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Only 0 and 1 are named, so 2 returns "2".
    Dictionary.Add(RasterCommentMetadataType.WhiteBalance, new RasterCommentMetadataParser("WhiteBalance", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Auto";
        case 1:
          return "Manual";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // DigitalZoomRatio and the next entry have no converter and use the DataType path.
    Dictionary.Add(RasterCommentMetadataType.DigitalZoomRatio, new RasterCommentMetadataParser("DigitalZoomRatio", MetadataDefinitionTypes.Exif));
    // The name string uses "35mm" while the enum member uses "35Mm". The key is the enum, and the
    // string is passed to the base unchanged.
    Dictionary.Add(RasterCommentMetadataType.FocalLengthIn35MmFormat, new RasterCommentMetadataParser("FocalLengthIn35mmFormat", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.SceneCaptureType, new RasterCommentMetadataParser("SceneCaptureType", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Standard";
        case 1:
          return "Landscape";
        case 2:
          return "Portrait";
        case 3:
          return "Night";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Codes 0 to 4 are named; 5 returns "5".
    Dictionary.Add(RasterCommentMetadataType.GainControl, new RasterCommentMetadataParser("GainControl", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "None";
        case 1:
          return "Low gain up";
        case 2:
          return "High gain up";
        case 3:
          return "Low gain down";
        case 4:
          return "High gain down";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // Contrast and Sharpness use identical labels for 0 to 2, while Saturation words codes 1 and 2
    // differently.
    Dictionary.Add(RasterCommentMetadataType.Contrast, new RasterCommentMetadataParser("Contrast", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Normal";
        case 1:
          return "Soft";
        case 2:
          return "Hard";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    Dictionary.Add(RasterCommentMetadataType.Saturation, new RasterCommentMetadataParser("Saturation", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Normal";
        case 1:
          return "Low saturation";
        case 2:
          return "High saturation";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    Dictionary.Add(RasterCommentMetadataType.Sharpness, new RasterCommentMetadataParser("Sharpness", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "Normal";
        case 1:
          return "Soft";
        case 2:
          return "Hard";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    Dictionary.Add(RasterCommentMetadataType.DeviceSettingDescription, new RasterCommentMetadataParser("DeviceSettingDescription", MetadataDefinitionTypes.Exif));
    // The label for 0 is lower-case "unknown", unlike MeteringMode's "Unknown". Any caller
    // comparing label text must match the case exactly.
    Dictionary.Add(RasterCommentMetadataType.SubjectDistanceRange, new RasterCommentMetadataParser("SubjectDistanceRange", MetadataDefinitionTypes.Exif, MetadataTypes.Integer, t => {
      switch (t.ToInt16()[0]) {
        case 0:
          return "unknown";
        case 1:
          return "Macro";
        case 2:
          return "Close view";
        case 3:
          return "Distant view";
        default:
          return t.ToInt16()[0].ToString(CultureInfo.InvariantCulture);
      }
    }));
    // The name string ends in "ID" while the enum member ends in "Id". Only the enum key matters
    // for lookup.
    Dictionary.Add(RasterCommentMetadataType.ImageUniqueId, new RasterCommentMetadataParser("ImageUniqueID", MetadataDefinitionTypes.Exif));
    Dictionary.Add(RasterCommentMetadataType.Gamma, new RasterCommentMetadataParser("Gamma", MetadataDefinitionTypes.Exif));
    // Gps entries have no converter, so whatever DataType the comment carries decides which reader
    // and formatter GetValueInner uses.
    Dictionary.Add(RasterCommentMetadataType.GpsLatitudeRef, new RasterCommentMetadataParser("GpsLatitudeRef", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsLatitude, new RasterCommentMetadataParser("GpsLatitude", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsLongitudeRef, new RasterCommentMetadataParser("GpsLongitudeRef", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsLongitude, new RasterCommentMetadataParser("GpsLongitude", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsAltitude, new RasterCommentMetadataParser("GpsAltitude", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsTimestamp, new RasterCommentMetadataParser("GpsTimestamp", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsSatellites, new RasterCommentMetadataParser("GpsSatellites", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsDop, new RasterCommentMetadataParser("GpsDop", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsSpeed, new RasterCommentMetadataParser("GpsSpeed", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsTrack, new RasterCommentMetadataParser("GpsTrack", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsImgDirection, new RasterCommentMetadataParser("GpsImgDirection", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsMapDatum, new RasterCommentMetadataParser("GpsMapDatum", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsDestLatitude, new RasterCommentMetadataParser("GpsDestLatitude", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsDestLongitude, new RasterCommentMetadataParser("GpsDestLongitude", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsDestBearing, new RasterCommentMetadataParser("GpsDestBearing", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsDestDistance, new RasterCommentMetadataParser("GpsDestDistance", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsProcessingMethod, new RasterCommentMetadataParser("GpsProcessingMethod", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsAreaInformation, new RasterCommentMetadataParser("GpsAreaInformation", MetadataDefinitionTypes.Gps));
    Dictionary.Add(RasterCommentMetadataType.GpsDateStamp, new RasterCommentMetadataParser("GpsDateStamp", MetadataDefinitionTypes.Gps));
    // For Iptc entries, a Short value goes through TranslateShortIptcValue, so a field with
    // several numbers comes back as one text joined with ", ".
    Dictionary.Add(RasterCommentMetadataType.ObjectTypeReference, new RasterCommentMetadataParser("ObjectTypeReference", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ObjectAttributeReference, new RasterCommentMetadataParser("ObjectAttributeReference", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ObjectName, new RasterCommentMetadataParser("ObjectName", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.EditStatus, new RasterCommentMetadataParser("EditStatus", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.EditorialUpdate, new RasterCommentMetadataParser("EditorialUpdate", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Urgency, new RasterCommentMetadataParser("Urgency", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.SubjectReference, new RasterCommentMetadataParser("SubjectReference", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Category, new RasterCommentMetadataParser("Category", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.SupplementalCategory, new RasterCommentMetadataParser("SupplementalCategory", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.FixtureIdentifier, new RasterCommentMetadataParser("FixtureIdentifier", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Keywords, new RasterCommentMetadataParser("Keywords", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ContentLocationCode, new RasterCommentMetadataParser("ContentLocationCode", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ContentLocationName, new RasterCommentMetadataParser("ContentLocationName", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ReleaseDate, new RasterCommentMetadataParser("ReleaseDate", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ReleaseTime, new RasterCommentMetadataParser("ReleaseTime", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ExpirationDate, new RasterCommentMetadataParser("ExpirationDate", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ExpirationTime, new RasterCommentMetadataParser("ExpirationTime", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.SpecialInstructions, new RasterCommentMetadataParser("SpecialInstructions", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ActionAdvised, new RasterCommentMetadataParser("ActionAdvised", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ReferenceService, new RasterCommentMetadataParser("ReferenceService", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ReferenceDate, new RasterCommentMetadataParser("ReferenceDate", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ReferenceNumber, new RasterCommentMetadataParser("ReferenceNumber", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.DateCreated, new RasterCommentMetadataParser("DateCreated", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.TimeCreated, new RasterCommentMetadataParser("TimeCreated", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.DigitalCreationDate, new RasterCommentMetadataParser("DigitalCreationDate", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.DigitalCreationTime, new RasterCommentMetadataParser("DigitalCreationTime", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.OriginatingProgram, new RasterCommentMetadataParser("OriginatingProgram", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ProgramVersion, new RasterCommentMetadataParser("ProgramVersion", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ObjectCycle, new RasterCommentMetadataParser("ObjectCycle", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Byline, new RasterCommentMetadataParser("Byline", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.BylineTitle, new RasterCommentMetadataParser("BylineTitle", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.City, new RasterCommentMetadataParser("City", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.SubLocation, new RasterCommentMetadataParser("SubLocation", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.ProvinceState, new RasterCommentMetadataParser("ProvinceState", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.PrimaryLocationCode, new RasterCommentMetadataParser("PrimaryLocationCode", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.PrimaryLocationName, new RasterCommentMetadataParser("PrimaryLocationName", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.OriginalTransmissionReference, new RasterCommentMetadataParser("OriginalTransmissionReference", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Headline, new RasterCommentMetadataParser("Headline", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Credit, new RasterCommentMetadataParser("Credit", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Source, new RasterCommentMetadataParser("Source", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.CopyrightNotice, new RasterCommentMetadataParser("Copyright", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Contact, new RasterCommentMetadataParser("Contact", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Caption, new RasterCommentMetadataParser("Caption", MetadataDefinitionTypes.Iptc));
    Dictionary.Add(RasterCommentMetadataType.Author, new RasterCommentMetadataParser("Author", MetadataDefinitionTypes.Iptc));
    // This is the last registration. Once the static constructor returns, Dictionary holds one
    // parser per added key, and nothing in this class adds more.
    Dictionary.Add(RasterCommentMetadataType.LanguageIdentifier, new RasterCommentMetadataParser("LanguageIdentifier", MetadataDefinitionTypes.Iptc));
  }

  /// <summary>
  /// Passes the name and definition group to the base without a converter, leaving the value to
  /// GetValueInner. The static constructor uses this form for every entry that has no coded labels.
  /// </summary>
  public RasterCommentMetadataParser(string name, MetadataDefinitionTypes definitionType) : base(name, definitionType) {
  }

  /// <summary>
  /// Used for coded entries. The converter receives the whole comment and may return null, as the
  /// FileSource converter does for an empty value. Every such entry registered here passes
  /// MetadataTypes.Integer.
  /// </summary>
  public RasterCommentMetadataParser(string name, MetadataDefinitionTypes definitionType, MetadataTypes metadataType, Func<RasterCommentMetadata, object> valueParser) : base(name, definitionType, metadataType, valueParser) {
  }

  /// <summary>
  /// Ascii comments report String. Every other DataType reports Integer, including both rational
  /// kinds and any unlisted type, even though GetValueInner formats rationals through
  /// RationalToString or URationalToString.
  /// </summary>
  protected override MetadataTypes GetMetadataTypeInner(RasterCommentMetadata comment) {
    switch (comment.DataType) {
      case RasterCommentMetadataDataType.Ascii:
        return MetadataTypes.String;
      case RasterCommentMetadataDataType.Byte:
      case RasterCommentMetadataDataType.Short:
      case RasterCommentMetadataDataType.SignedRational:
      case RasterCommentMetadataDataType.UnsignedRational:
        return MetadataTypes.Integer;
      // The default branch gives the same answer as the listed cases, so a new data type is
      // classified as Integer unless a case is added above.
      default:
        return MetadataTypes.Integer;
    }
  }

  /// <summary>
  /// Dispatches on the stored DataType and reads the data with the matching accessor on the
  /// comment. A data type without a case here falls to default and yields null.
  /// </summary>
  protected override object GetValueInner(RasterCommentMetadata comment) {
    switch (comment.DataType) {
      case RasterCommentMetadataDataType.Ascii:
        // Passes the raw bytes from GetData together with comment.Type; the decoding itself is
        // done by the base helper, not in this class.
        return GetStringValueFromType(comment.GetData(), comment.Type);
      case RasterCommentMetadataDataType.Byte:
        // The whole byte array is handed to GetByteValue, unlike the coded converters, which look
        // only at element [0].
        return GetByteValue(comment.ToByte());
      case RasterCommentMetadataDataType.Short:
        // Short data goes through TranslateShortIptcValue for every definition group, not only
        // Iptc. Exif, Gps and Dicom Short values without a converter are therefore also printed as
        // a number or a comma-joined list.
        return TranslateShortIptcValue(comment.ToInt16());
      case RasterCommentMetadataDataType.SignedRational:
        // Signed rationals are read with ToRational and unsigned ones with ToURational, and each
        // is paired with its own formatter.
        return RationalToString(comment.ToRational());
      case RasterCommentMetadataDataType.UnsignedRational:
        return URationalToString(comment.ToURational());
      // Any other DataType returns null, so such a comment yields no value even though
      // GetMetadataTypeInner reports Integer for it.
      default:
        return null;
    }
  }

  /// <summary>
  /// Formats a Short array as text. One element gives its decimal form, and several give a
  /// comma-and-space list; for example, [3, -1, 20] gives "3, -1, 20".
  /// </summary>
  protected static string TranslateShortIptcValue(short[] shortValue) {
    // Empty input returns null rather than an empty string, the same result GetValueInner gives
    // for an unknown data type.
    if (shortValue.Length == 0) {
      return null;
    }

    // Each number is formatted with InvariantCulture, so the joined text does not change with the
    // thread's culture.
    if (shortValue.Length > 1) {
      return string.Join(", ", shortValue.Select(p => p.ToString(CultureInfo.InvariantCulture)).ToArray());
    }

    // A single value has no separator; for example, [42] gives "42".
    return shortValue[0].ToString(CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// This field is declared after the static constructor but is initialized before the constructor
  /// body runs, because C# executes static field initializers first. The static constructor then
  /// fills it in place. readonly fixes only the reference, so the dictionary's entries can still be
  /// added or changed.
  /// </summary>
  internal static readonly Dictionary<RasterCommentMetadataType, RasterCommentMetadataParser> Dictionary = new Dictionary<RasterCommentMetadataType, RasterCommentMetadataParser>();
}
