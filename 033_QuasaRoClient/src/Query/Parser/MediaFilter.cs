/*
 * Holds the state the media parser fills in. Id and Format are created on first read, so handlers
 * can add to them without checking for null. Items stays null until it is set.
 */
using System.Collections.Generic;
using QuasaRo.Client.Descriptors;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Query.Parser
{
	public class MediaFilter<TFormat> : IVFilter where TFormat : MediaFormatBase, new()
	{
		private List<int> _id;
		public List<int> Id
		{
			get
			{
				return _id ?? (_id = new List<int>());
			}
		}

		private TFormat _format;
		public TFormat Format
		{
			get
			{
				// Reading after Format was set to null creates a fresh default format.
				return _format ?? ( _format = new TFormat() );
			}
			set { _format = value; }
		}

		public IList<MediaItemReference> Items { get; set; }

		public MediaFilter()
		{ }

		/// <summary>
		/// Only the ids are copied, into this filter's own list; Format and Items start unset in
		/// the copy.
		/// </summary>
		public MediaFilter( MediaFilter<TFormat> filter )
		{
			CopyFrom( filter );
		}

		private void CopyFrom( MediaFilter<TFormat> filter )
		{
			Id.AddRange( filter.Id );
		}

		public override object Clone()
		{
			return new MediaFilter<TFormat>( this );
		}
	}
}
