/*
 * Serializable holder that pairs the metadata definition models with the metadata symbols for one
 * admin view, with no logic of its own.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Core;
using QuasaRo.Core.DataAccess.Data;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class AdminModel
{
    public IList<MetadataDefinitionModel> MetadataDefinitions { get; set; }

    public List<MetadataSymbol> MetadataSymbols { get; set; }
}
