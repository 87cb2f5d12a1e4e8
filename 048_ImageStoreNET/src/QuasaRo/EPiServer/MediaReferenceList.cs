using System.Collections.Generic;
using EPiServer.Core;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer
{
  /// <summary>
  /// List of QuasaRo media references.
  /// Only used to be able to type the extended property, it does not add any new functionality.
  /// </summary>
  /// <typeparam name="T">type of MediaReference</typeparam>
  public class MediaReferenceList<T> : MediaReferenceListBase<T>, IReadOnly<MediaReferenceList<T>> where T : MediaReference, new()
  {
    /// <summary>The default constructor required for serialization.</summary>
    public MediaReferenceList()
    { }
    /// <summary>Initializes an instance of the class from a strongly typed collection.</summary>
    /// <param name="items">The items to add to the list.</param>
    public MediaReferenceList( IEnumerable<T> items )
      : base( items )
    { }
    /// <summary>Initializes an instance of the class from a xml string.</summary>
    /// <param name="value">The xml string to initialize the list from.</param>
    public MediaReferenceList( string value )
      : base( value, false )
    { }

    /// <summary>Creates an new writeable clone of the item.</summary>
    /// <returns>The writable clone.</returns>
    public new MediaReferenceList<T> CreateWritableClone ()
    {
      // Casting to the base read-only interface calls the base clone, not this method again; the
      // result is cast back, so the base clone must return the derived type.
      return (MediaReferenceList<T>) ((IReadOnlyItem <MediaReferenceListBase<T>>) this).CreateWritableClone();
    }
  }
}
