using System;

namespace QuasaRo.Common.Data.Query
{
    [Serializable]
    public class MediaFormatFilter : IVFilter
    {
        private MediaFormatBase _format;

        /// <summary>
        /// Example format: the formats found match its set fields. Never returns null.
        /// </summary>
        public MediaFormatBase Format { get { return _format ?? (_format = new MediaFormatBase()); } set { _format = value; } }

        public MediaFormatFilter()
        {
        }

        /// <summary>
        /// The format is cloned, so the copy does not share it.
        /// </summary>
        protected MediaFormatFilter(MediaFormatFilter filter)
            : base(filter)
        {
            _format = filter._format?.Clone();
        }

        public override object Clone()
        {
            return new MediaFormatFilter(this);
        }
    }

    [Serializable]
    public class MediaFormatPopulationQuery
    {
        /// <summary>
        /// When true, MediaFormatBase.IsInUse is populated.
        /// </summary>
        public bool IsInUse { get; set; }
    }

    /// <summary>
    /// Constructs a query and returns a collection of media formats.
    /// </summary>
    [Serializable]
    public class MediaFormatQuery : IVQuery<MediaFormatFilter>
    {
        private MediaFormatPopulationQuery _populate;

        /// <summary>
        /// Never returns null.
        /// </summary>
        public MediaFormatPopulationQuery Populate { get { return _populate ?? (_populate = new MediaFormatPopulationQuery()); } set { _populate = value; } }
    }
}
