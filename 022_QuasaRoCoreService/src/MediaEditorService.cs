using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Editors;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Lists the registered media editors, highest priority first, and finds the editor for a
    /// content reference.
    /// </summary>
    internal class MediaEditorService : ServiceBase, IInnerMediaEditorService
    {
        private IList<CorePluginInfo<IMediaEditor>> _activeMediaEditors;
        private IList<DbMediaEditorType> _editorTypes;

        public MediaEditorService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        private IList<DbMediaEditorType> EditorTypes
        {
            get { return _editorTypes ?? (_editorTypes = RepositoryFactory.GetRepository<IMediaEditorRepository>().GetAllMediaEditorTypes()); }
        }

        public virtual IList<CorePluginInfo<IMediaEditor>> ActiveMediaEditors
        {
            get
            {
                if (_activeMediaEditors == null)
                {
                    var editors = new List<CorePluginInfo<IMediaEditor>>();
                    foreach (var editorType in EditorTypes)
                    {
                        var plugin = new CorePluginInfo<IMediaEditor>(editorType.MediaEditorTypeId, editorType.Type, null, editorType.Priority);
                        plugin.Instance.ServiceFactory = ServiceFactory;
                        editors.Add(plugin);
                    }
                    _activeMediaEditors = editors;
                }
                return _activeMediaEditors;
            }
        }

        public virtual DbMediaEditorType FindEditor(DbMediaContentReference reference)
        {
            // Editors are in priority order, so the first that can edit the content wins.
            var editor = ActiveMediaEditors.FirstOrDefault(e => e.Instance != null && e.Instance.CanEdit(reference));
            return editor == null ? null : EditorTypes.FirstOrDefault(t => t.MediaEditorTypeId == editor.Id);
        }
    }
}
