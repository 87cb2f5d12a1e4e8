/*
 * Contract for storing media editor types: register a type with a priority, list the stored types,
 * and (obsolete) build editor plugin wrappers bound to a service factory.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Editors;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IMediaEditorRepository:IRepository
    {
        [Obsolete("Use IInnerMediaEditorSerive.ActiveMediaEditors instead.")]
        IList<CorePluginInfo<IMediaEditor>> GetActiveMediaEditors(QuasaRo.Common.Services.IServiceFactory serviceFactory);
        void RegisterMediaEditor(Type type, int priority);
        IList<DbMediaEditorType> GetAllMediaEditorTypes();
    }
}
