/*
 * Media storage contract for storing one item at a location or listing a location's items, with an
 * exception passed back by reference.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.ContentTransfer.Common.Storage
{
	public interface IMediaStorage : IBasicStorage
	{
		void Store(IMedia media, string location);
		IEnumerable<IMedia> GetMedia(string location, ref Exception lastException);
	}
}
