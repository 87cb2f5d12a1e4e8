/*
 * Turns a LINQ query over media formats into a MediaFormatQuery whose filter holds one format
 * instance, then asks the media format service for matches. The constructor registers equality
 * handlers for Id, Name, SystemFormat and IsInUse, then places a new T in the filter. The Id, Name
 * and SystemFormat handlers write their values into that instance through Format; the IsInUse
 * handler sets a populate flag instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Query.Parser
{
	public class MediaFormatBaseExpressionParser : MediaFormatBaseExpressionParser<MediaFormatBase>
	{
	}

	public abstract class MediaFormatBaseExpressionParser<T> : IvExpressionParser<T, MediaFormatQuery, MediaFormatFilter> where T : MediaFormatBase, new()
	{
		/// <summary>
		/// This is null if the filter's format was replaced by one that is not a T.
		/// </summary>
		protected T Format => Query.Filter.Format as T;

		protected MediaFormatBaseExpressionParser()
		{
			AddMapping( IvQueryMapping.Equals, x => x.Id, ParseIdEquals );
			AddMapping( IvQueryMapping.Equals, x => x.Name, ParseNameEquals );

			AddMapping(IvQueryMapping.Equals, x => x.SystemFormat, ParseSystemFormatEquals);
			AddMapping(IvQueryMapping.Equals, x => x.IsInUse, ParseIsInUse);

			// The Id, Name and SystemFormat handlers write through Format, so this instance has to
			// be in place before any of them runs.
			Query.Filter.Format = new T();
		}

		public override IQueryable GetResultFromServer( System.Type type )
		{
			IMediaFormatService mediaFormatService = Client.CreateChannel<IMediaFormatService>();

			// Cast<T> throws if the service returns a format that is not a T.
			return mediaFormatService.Find( Query ).Cast<T>().AsQueryable();
		}

		private Expression ParseIdEquals( Expression xp, IList<Expression> args )
		{
			int id = ExpressionTreeHelpers.GetValueFromEqualsExpression( (BinaryExpression)xp, ( MediaFormatBase x ) => x.Id );

			Format.Id = id;

			return null;
		}

		private Expression ParseNameEquals( Expression xp, IList<Expression> args)
		{
			string name = ExpressionTreeHelpers.GetValueFromEqualsExpression( (BinaryExpression)xp, ( MediaFormatBase x ) => x.Name );

			Format.Name = name;

			return null;
		}

		private Expression ParseSystemFormatEquals( Expression xp, IList<Expression> args )
		{
			bool? systemFormat = ExpressionTreeHelpers.GetValueFromEqualsExpression((BinaryExpression)xp, ( MediaFormatBase x ) => x.SystemFormat );

			Format.SystemFormat = systemFormat;

			return null;
		}

		private Expression ParseIsInUse( Expression xp, IList<Expression> args )
		{
			// The compared value is not read; any equality on IsInUse sets the populate flag to
			// true.
			Query.Populate.IsInUse = true;

			return null;
		}
	}
}
