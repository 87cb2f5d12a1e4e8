/*
 * Gives MediaReferenceBase a concrete type with copy and default constructors, and a typed
 * CreateWritableClone for IReadOnly<MediaReference>.
 */
using EPiServer.Core;
using QuasaRo.EPiServer.Common;
using QuasaRo.Common.Data;
using QuasaRo.Client;
using QuasaRo.Common.Services;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.EPiServer
{
    public class MediaReference : MediaReferenceBase, IReadOnly<MediaReference>
    {
        public MediaReference()
            : base()
        {
        }

        public MediaReference(MediaReference mediaReference)
            : base(mediaReference)
        {
        }

        #region IReadOnly<MediaReference> Members

        public MediaReference CreateWritableClone()
        {
            // Casting this to IReadOnlyItem<MediaReferenceBase> calls the base class's clone
            // explicitly, and the result is cast back to MediaReference.
            return (MediaReference)((IReadOnlyItem<MediaReferenceBase>)this).CreateWritableClone();
        }
        #endregion
    }
}
