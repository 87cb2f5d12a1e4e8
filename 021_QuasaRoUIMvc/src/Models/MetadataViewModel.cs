/*
 * Editable view of one metadata value. A single object Value is read and written through typed
 * string, bool, int, decimal and DateTime accessors, so form fields of any type bind to the same
 * slot. Identity and descriptive fields come from a Metadata through CopyNonEditableValues, which
 * can be reapplied after binding. Validate checks string length and mandatory values and prefixes
 * member names for nested forms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Resources;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.UI.Mvc.Models;

[Serializable]
public class MetadataViewModel
{
    public MetadataViewModel()
    {
    }

    public MetadataViewModel(Metadata m)
    {
        MetadataDefinitionId = m.MetadataDefinitionId;
        Value = m.Value;
        CopyNonEditableValues(m);
        SymbolKey = m.SymbolKey;
        MetadataDescription = m.Description;
    }

    public string Type { get; set; }

    public string Name { get; set; }

    public bool IsMandantory { get; set; }

    public int MetadataDefinitionId { get; set; }

    public MetadataDefinitionTypes MetadataDefinitionType { get; set; }

    public object Value { get; set; }

    [AllowHtml]
    public string StringValue
    {
        // Each typed getter returns null when Value holds another type, so only the accessor that
        // matches the stored type yields a value.
        get => Value as string;
        set => Value = value;
    }

    public bool BooleanValue
    {
        get
        {
            return NullableBoolValue ?? false;
        }
        set => NullableBoolValue = value;
    }

    public bool? NullableBoolValue
    {
        get
        {
            // A null Value reads as false rather than null. A Value of another type still reads as
            // null, which BooleanValue then turns into false.
            if (Value == null)
            {
                return false;
            }
            return Value as bool?;
        }
        set => Value = value;
    }

    public int? IntegerValue
    {
        get => Value as int?;
        set => Value = value;
    }

    public decimal? DecimalValue
    {
        get => Value as decimal?;
        set => Value = value;
    }

    public DateTime? DateTimeValue
    {
        get => Value as DateTime?;
        set => Value = value;
    }
    public string MetadataDescription { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext, string prefix)
    {
        var results = new List<ValidationResult>();
        if (Type == "MetadataString")
        {
            if (StringValue != null &&
                StringValue.Length > 255)
            {
                // A MetadataString longer than 255 characters fails, so 256 characters is an
                // error. The error is keyed to the prefix plus StringValue.
                results.Add(new ValidationResult(string.Format(CustomModelBinder.String_ValueExceedsMaximumLength, 255), new[] { prefix + nameof(StringValue) }));
            }
        }
        if (IsMandantory)
        {
            // A mandatory value fails when it is null or a whitespace-only string. A false bool or
            // a zero number counts as present.
            if (Value == null ||
                Value is string s && string.IsNullOrWhiteSpace(s))
            {
                results.Add(new ValidationResult(CustomModelBinder.ValueIsMandatory, new[] { prefix + nameof(Value) }));
            }
        }

        return results;
    }

    public void CopyNonEditableValues(Metadata m)
    {
        IsMandantory = m.IsMandantory;
        Name = m.Name;
        // Type is the runtime class name, such as MetadataString, and Validate and
        // OrganizeItemViewModel.CreateMetadata switch on it.
        Type = m.GetType().Name;
        SymbolKey = m.SymbolKey;
        MetadataDefinitionType = m.DefinitionType;
    }

    public string SymbolKey { get; set; }

    public bool HasSymbolKey => !string.IsNullOrWhiteSpace(SymbolKey);
}
