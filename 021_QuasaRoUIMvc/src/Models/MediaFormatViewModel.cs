/*
 * Serializable wrapper around a list of media formats for a view.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class MediaFormatViewModel
{
    public List<MediaFormatBase> MediaFormats { get; set; }
}
