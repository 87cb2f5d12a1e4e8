/*
 * Internal media editor contract adding the list of active editor plugins and a lookup from a
 * content reference to its editor type.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Editors;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service 
{
    internal interface IInnerMediaEditorService : IMediaEditorService
    {
        IList<CorePluginInfo<IMediaEditor>> ActiveMediaEditors { get; }

        /// <summary>
        /// Returns the editor type stored for the given media content reference.
        /// </summary>
        DbMediaEditorType FindEditor(DbMediaContentReference reference);
    }
}
