using System.Collections.Generic;
using System.Linq;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;

namespace QuasaRo.EPiServer
{
  /// <summary>
  /// Extension method class for QuasaRo.Client</summary>
  public static class ClientExtensionMethods
  {
    /// <summary>
    /// Create a query for loading an item resolved from the specified media reference.
    /// </summary>
    /// <typeparam name="T">Type to load.</typeparam>
    /// <param name="client">Context.</param>
    /// <param name="propertyMedia">Media property with a reference to an item.</param>
    /// <returns> A queryable object for fetching data. If an asynchronous call, fetching
    ///   data is started as part of this call.</returns>
    public static IIVQueryable<T> Load<T>(this Client.Client client, PropertyMedia propertyMedia) where T : IItem<int>
    {
      // A null property throws NullReferenceException here, before the client is called.
      return Load<T>(client, propertyMedia.MediaReference);
    }
    /// <summary>
    /// Create a query for loading an item resolved from the specified media reference.
    /// </summary>
    /// <typeparam name="T">Type to load.</typeparam>
    /// <param name="client">Context.</param>
    /// <param name="mediaReference">Reference to an item.</param>
    /// <returns> A queryable object for fetching data. If an asynchronous call, fetching
    ///   data is started as part of this call.</returns>
    public static IIVQueryable<T> Load<T>(this Client.Client client, MediaReference mediaReference) where T : IItem<int>
    {
      // Only the Id is passed on, so any other data on the reference plays no part in what is
      // loaded.
      return client.Load<T>(mediaReference.Id);
    }
    /// <summary>
    /// Create a query for loading an item resolved from the specified media reference.
    /// </summary>
    /// <typeparam name="T">Type to load.</typeparam>
    /// <param name="client">Context.</param>
    /// <param name="propertyMediaList">Media property with a reference to an item.</param>
    /// <returns> A queryable object for fetching data. If an asynchronous call, fetching
    ///   data is started as part of this call.</returns>
    public static IIVQueryable<T> Load<T>(this Client.Client client, PropertyMediaList propertyMediaList) where T : IItem<int>
    {
      // Forwards to the enumerable overload, so the list is projected lazily to ids and a null
      // list fails at enumeration.
      return Load<T>(client, propertyMediaList.MediaReferenceList);
    }
    /// <summary>
    /// Create a query for loading an item resolved from the specified media reference.
    /// </summary>
    /// <typeparam name="T">Type to load.</typeparam>
    /// <param name="client">Context.</param>
    ///  <param name="mediaReferenceList">Reference to an item.</param>
    /// <returns> A queryable object for fetching data. If an asynchronous call, fetching
    ///   data is started as part of this call.</returns>
    public static IIVQueryable<T> Load<T>( this Client.Client client, IEnumerable<MediaReference> mediaReferenceList ) where T : IItem<int>
    {
      // Ids keep the order and duplicates of the reference list; Select runs deferred, so the
      // client decides when the list is enumerated.
      return client.Load<T>( mediaReferenceList.Select(x=>x.Id) );
    }
  }
}
