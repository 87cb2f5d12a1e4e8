/*
 * Empty base type that the typed Get, Put, Post and Delete overloads require through their
 * constraint.
 */
using QuasaRo.Vidispine.Common.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    public class DocumentBase
    {
    }
}
