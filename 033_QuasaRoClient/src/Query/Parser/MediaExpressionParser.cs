/*
 * Turns a LINQ query over media into a MediaQuery, then either builds a cache key for it or
 * fetches the matching conversions from the media service. The constructor registers one handler
 * per query mapping. Each handler reads a constant from the expression, stores it on Query and
 * returns null. ConstructCacheKey and GetNotCachedResultFromServer both read that same Query state
 * and prefer Filter.Items over Filter.Id, so they depend on the handlers having filled Query
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Query.Parser
{
	public class MediaExpressionParser<TMedia, TMediaFormat> : CachedIvExpressionParser<TMedia, MediaQuery<TMediaFormat>, MediaFilter<TMediaFormat>>
		where TMedia : Media
		where TMediaFormat : MediaFormatBase, new()
	{
		public MediaExpressionParser( QuasaRoClientOptions options, IObjectCache objectCache )
			: base( options, ClientCacheTypes.Media, objectCache )
		{
			// Equals and Contains on Id both append to Filter.Id, so several id conditions add up
			// rather than replace one another.
			AddMapping(IvQueryMapping.Equals, x => x.Id, ParseIdEquals);
			AddMapping(IvQueryMapping.Contains, x => x.Id, ParseIdsIn);
			// The handlers from here down read their value from args[1], the second argument of
			// the mapped call.
			AddMapping(IvQueryMapping.UseFormat, x => x.Id, ParseFormatEquals);
			AddMapping(IvQueryMapping.SetItems, x => x.Id, ParseItems);
			AddMapping(IvQueryMapping.IgnoreClientCache, x => x.Id, ParseIgnoreClientCache);


			AddMapping( IvQueryMapping.UsedOn, x => x.Id, ParsePublishDetailsData );
			AddMapping( IvQueryMapping.DisableHtml, x => x.Id, ParseDisableHtml );
		}

		protected override string ConstructCacheKey( Type type )
		{
			MediaQuery<TMediaFormat> q = Query;

			var pi = new PublishInfo( Client.PublishIdentifier, q.PublishDetailsData );
			// Joining the publish identifier and details with '#' gives different keys to the same
			// media under different publish contexts.
			string publishIdHash = pi.PublishIdentifier + "#" + pi.PublishDetails;

			StringBuilder sb = new StringBuilder();
			sb.Append( "MEP_" );
			AddFormatCacheKey( sb, q.Filter.Format );

			// For example, Skip 0, Take 10 and DisableHtml true append "_<publishIdHash>_0_10_1".
			sb.Append( string.Format( "_{0}_{1}_{2}_{3}", 
				publishIdHash, q.Filter.Skip, q.Filter.Take, q.DisableHtml ? 1 : 0 ) );

			// When Items is non-empty, Filter.Id is left out of the key. Each reference appends
			// ",id", then "E" plus its editorial effects as JSON and "S" plus its settings
			// effects, so the same id with different effects gives a different key.
			if( q.Filter.Items != null && q.Filter.Items.Count > 0 )
			{
				foreach( MediaItemReference mir in q.Filter.Items )
				{
					sb.Append( string.Format( ",{0}", mir.Id ) );
					if( mir.EditorialEffects != null && mir.EditorialEffects.Count > 0 )
					{
						sb.Append( "E" + JsonConverter.Default.Serialize( mir.EditorialEffects ) );
					}
					if( mir.SettingsEffects != null && mir.SettingsEffects.Count > 0 )
					{
						sb.Append( "S" + JsonConverter.Default.Serialize( mir.SettingsEffects ) );
					}
				}
			}
			else
			{
				// Ids are appended in list order, so [1,2] and [2,1] give different keys.
				foreach( int id in q.Filter.Id )
				{
					sb.Append( string.Format( ",{0}", id ) );
				}
			}

			return sb.ToString();
		}


		/// <summary>
		/// Fetches the media items with the requested format as their only conversion and returns
		/// those conversions. With Items, each reference gets the format with its own effects put
		/// ahead of the format's effects; equal formats are asked for once.
		/// </summary>
		protected internal override IQueryable GetNotCachedResultFromServer( Type type )
		{
			var q = Query;
			var query = new Common.Data.Query.MediaItemQuery();
			query.Filter.Skip = q.Filter.Skip;
			query.Filter.Take = q.Filter.Take;
			query.Populate.DisableHtml = q.DisableHtml;
			query.Populate.PublishInfo = new PublishInfo( Client.PublishIdentifier, q.PublishDetailsData );

			var formatIndexes = new List<int>();
			if( q.Filter.Items != null && q.Filter.Items.Count > 0 )
			{
				foreach( MediaItemReference mir in q.Filter.Items )
				{
					// Each reference starts from its own clone of the filter format before its
					// effects are added.
					MediaFormatBase format = q.Filter.Format.Clone();
					if( format is TransformableFormat tf )
					{
						// Editorial effects come first and settings effects second, both ahead of
						// the format's own effects; a null list counts as empty.
						tf.Effects.InsertRange( 0, ( mir.EditorialEffects ?? new List<Effect>() ).Concat( mir.SettingsEffects ?? new List<Effect>() ) );
					}
					// Formats that compare equal share one entry. For example, references A and B
					// without effects both map to index 0, and C with effects maps to index 1;
					// formatIndexes keeps this per-reference position.
					int index = query.Populate.MediaFormats.IndexOf( format );
					if( index < 0 )
					{
						index = query.Populate.MediaFormats.Count;
						query.Populate.MediaFormats.Add( format );
					}
					formatIndexes.Add( index );
					query.Filter.Id.Add( mir.Id );
				}
			}
			else
			{
				// Without Items, only the filter format is requested, so each item's wanted
				// conversion sits at position 0.
				query.Filter.Id = new List<int>( q.Filter.Id );
				query.Populate.MediaFormats.Add( q.Filter.Format );
			}

			List<MediaItem> mediaItems = Client.CreateChannel<IMediaService>().Find( query ) ?? new List<MediaItem>();

			IEnumerable<Media> media;
			if( formatIndexes.Count > 0 )
			{
				// Output follows the order of Items, not the server's order. Each reference takes
				// the first returned item with its id, then that item's conversion at the
				// reference's format index; a missing item or index yields null.
				media = q.Filter.Items.Select( ( mir, i ) => mediaItems.FirstOrDefault( m => m.Id == mir.Id )?.MediaConversions?.ElementAtOrDefault( formatIndexes[ i ] ) );
			}
			else
			{
				media = mediaItems.Select( m => m.MediaConversions?.FirstOrDefault() );
			}
			// A conversion of another media kind (or none) is left out.
			return media.OfType<TMedia>().ToList().AsQueryable();
		}

		private static void AddFormatCacheKey( StringBuilder sb, MediaFormatBase format )
		{
			// A null format adds nothing to the key.
			if( format == null )
			{
				return;
			}

			// An OriginalFormat and an empty plain MediaFormatBase get the same key part.
			if( format is OriginalFormat || ( format.GetType() == typeof( MediaFormatBase ) && format.IsEmpty ) )
			{
				sb.Append( "OriginalFormat" );
				return;
			}

			// After the type name, only the first of Id, Name or SystemFormat == false is
			// appended. For example, type X with Id 12 gives "X:12", and X with Id 0 and Name
			// "thumb" gives "X::thumb".
			sb.Append( format.GetType().Name );

			if( format.Id > 0 )
			{
				sb.Append( string.Format( ":{0}", format.Id ) );
				return;
			}
			else if( !string.IsNullOrEmpty( format.Name ) )
			{
				sb.Append( "::" + format.Name );
				return;
			}
			else if( format.SystemFormat == false )
			{
				sb.Append( ":false" );
				return;
			}

			// Effect hash codes are reached only when none of the above applied; a format that is
			// not transformable adds just its type name.
			TransformableFormat tf = format as TransformableFormat;

			if( tf == null )
			{
				return;
			}

			// Append the hash codes of the effects
			foreach( Effect e in tf.Effects )
			{
				sb.Append( string.Format( "_{0}", e.GetHashCode() ) );
			}
		}

		private Expression ParseIdEquals( Expression xp, IList<Expression> args )
		{
			int val = ExpressionTreeHelpers.GetValueFromEqualsExpression( (BinaryExpression)xp, ( IItem<int> x ) => x.Id );
			Query.Filter.Id.Add( val );
			return null;
		}

		private Expression ParseIdsIn( Expression xp, IList<Expression> args )
		{
			// A null id list adds nothing.
			IEnumerable<int> ids = ExpressionTreeHelpers.GetValueFromExpression<IEnumerable<int>>( xp );

			if( ids != null )
			{
				Query.Filter.Id.AddRange( ids.ToArray() );
			}
			return null;
		}

		private Expression ParseFormatEquals(Expression xp, IList<Expression> args)
		{
			MediaFormatBase mf = ExpressionTreeHelpers.GetValueFromExpression<MediaFormatBase>(args[1]);

			MediaFilter<TMediaFormat> filter = Query.Filter;

			// A value that is not a TMediaFormat is replaced by a new TMediaFormat that keeps only
			// its Id.
			filter.Format = mf as TMediaFormat ?? new TMediaFormat {Id = mf.Id};

			return null;
		}

		private Expression ParseItems( Expression xp, IList<Expression> args )
		{
			IList<MediaItemReference> items = ExpressionTreeHelpers.GetValueFromExpression<IList<MediaItemReference>>( args[ 1 ] );

			// This replaces any earlier list; a null or empty list makes both the key and the
			// fetch use Filter.Id instead.
			Query.Filter.Items = items;

			return null;
		}
		private Expression ParseIgnoreClientCache( Expression xp, IList<Expression> args )
		{
			bool ignoreClientCache = ExpressionTreeHelpers.GetValueFromExpression<bool>( args[ 1 ] );
			
			Query.IgnoreClientCache = ignoreClientCache;

			return null;
		}
		private Expression ParsePublishDetailsData( Expression xp, IList<Expression> args )
		{
			var detailsData = ExpressionTreeHelpers.GetValueFromExpression<IUserPublishDetailsData>( args[ 1 ] );

			Query.PublishDetailsData = detailsData;

			return null;
		}
		private Expression ParseDisableHtml( Expression xp, IList<Expression> args )
		{
			bool disableHtml = ExpressionTreeHelpers.GetValueFromExpression<bool>( args[ 1 ] );

			Query.DisableHtml = disableHtml;

			return null;
		}
	}
}
