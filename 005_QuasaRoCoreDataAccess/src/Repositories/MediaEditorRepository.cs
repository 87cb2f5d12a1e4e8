/*
 * Reads and writes media editor type rows, opening a fresh IVContext for each call. Types come
 * back in descending priority, and the obsolete plugin builder wraps each stored row in that same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Editors;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public class MediaEditorRepository : IvRepositoryBase,IMediaEditorRepository
    {
        public IList<DbMediaEditorType> GetAllMediaEditorTypes()
        {
            using (IVContext context = CreateContext())
            {
                // ToList runs the query before the context is disposed; priorities 1, 10, 5 come
                // back as 10, 5, 1.
                return context.MediaEditorTypes.OrderByDescending(x => x.Priority).ToList();
            }
        }

        [Obsolete("Use IInnerMediaEditorSerive.ActiveMediaEditors instead.")]
        public IList<CorePluginInfo<IMediaEditor>> GetActiveMediaEditors(IServiceFactory serviceFactory)
        {
            var plugins = new List<CorePluginInfo<IMediaEditor>>();
            var types = GetAllMediaEditorTypes();
            foreach (var type in types)
            {
                // Each wrapper is built from the stored id and type name; an empty table yields an
                // empty list.
                var plugin = new CorePluginInfo<IMediaEditor>(type.MediaEditorTypeId, type.Type, null);
                plugin.Instance.ServiceFactory = serviceFactory;
                plugins.Add(plugin);
            }
            return plugins;
        }

        public void RegisterMediaEditor(Type type, int priority)
        {
            // Null and non-IMediaEditor types are rejected before anything touches the database.
            if (type == null)
                throw new ArgumentNullException("type");
            if (!typeof (IMediaEditor).IsAssignableFrom(type))
                throw new ArgumentException("The supplied type is not a IMediaEditor", "type");

            DbMediaEditorType t = new DbMediaEditorType
                                      {
                                          Priority = priority,
                                          Type = type.AssemblyQualifiedName
                                      };

            // There is no duplicate check, so registering the same type twice adds a second row.
            using (IVContext context=CreateContext())
            {
                context.MediaEditorTypes.Add(t);
                context.SaveChanges();
            }
        }
    }
}
