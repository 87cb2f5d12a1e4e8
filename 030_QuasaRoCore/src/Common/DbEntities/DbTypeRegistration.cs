/*
 * Persisted type name with its configuration text, keyed by an integer Id.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbTypeRegistration : IItem<int>
{
    public int Id { get; set; }

    public string Type { get; set; }

    public string Configuration { get; set; }

    /// <summary>
    /// Overwrites all three fields, including Id.
    /// </summary>
    public void CopyFrom(DbTypeRegistration typeRegistration)
    {
        Id = typeRegistration.Id;
        Type = typeRegistration.Type;
        Configuration = typeRegistration.Configuration;
    }
}
