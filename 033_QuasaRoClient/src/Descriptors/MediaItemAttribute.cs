/*
 * Class-level attribute whose PopulateFields flags choose which optional sections a population
 * query turns on for the marked type.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Descriptors
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class MediaItemAttribute : Attribute 
  {
    public PopulateFields Populate { get; set; }

    public MediaItemAttribute()
    {
    }

    public MediaItemAttribute(PopulateFields populate)
    {
      Populate = populate;
    }
  }
}
