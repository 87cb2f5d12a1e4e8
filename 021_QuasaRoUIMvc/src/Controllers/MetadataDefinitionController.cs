/*
 * Serves the admin screen for custom metadata definitions. It renders the list as a partial view,
 * returns single definitions and mapping candidates as JSON, and saves or deletes definitions.
 * Reads go through Client.Query, while writes and usage checks go through
 * MetadataDefinitionService. Every definition saved here is stamped as Custom before it is stored.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.Common;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.Common.Services;
using QuasaRo.Common.Data;
using QuasaRo.Client.Query;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.DataAccess.Data;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize]
    public class MetadataDefinitionController : ControllerBase
    {
        public MetadataDefinitionController(IServiceFactory serviceFactory) : base(serviceFactory)
        {
        }
        
        public MetadataDefinitionController()
        {
        }
        
        public ActionResult Index()
        {
            AdminModel model = CreateModel();
            return PartialView(model);
        }

        public ActionResult Create(MetadataDefinitionModel metadataDefinitionModel)
        {
            var mdd = metadataDefinitionModel.ToMetadataDefinition();
            // The client cannot choose the definition type. The Id returned by Save is copied
            // back, so the JSON reply carries the stored Id, including for a new definition.
            mdd.MetadataDefinitionType = MetadataDefinitionTypes.Custom;
            mdd.Id = MetadataDefinitionService.Save(mdd);
            metadataDefinitionModel = new MetadataDefinitionModel(mdd);
            return Json(metadataDefinitionModel, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Save(MetadataDefinitionModel metadataDefinitionModel)
        {
            var mdd = metadataDefinitionModel.ToMetadataDefinition();
            // Same flow as Create: the definition is forced to Custom and the reply is rebuilt
            // from the stored definition and its Id.
            mdd.MetadataDefinitionType = MetadataDefinitionTypes.Custom;
            mdd.Id = MetadataDefinitionService.Save(mdd);
            metadataDefinitionModel = new MetadataDefinitionModel(mdd);
            return Json(metadataDefinitionModel, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetDefinition(int id)
        {
            // SourceMetadataDefinitions is loaded eagerly so the model built from it has its
            // sources. An unknown id gives a JSON null.
            var mdd = Client.Query<MetadataDefinition>().Where(x => x.Id == id).Include(x => x.SourceMetadataDefinitions).FirstOrDefault();
            if (mdd != null)
                mdd = new MetadataDefinitionModel(mdd);
            return Json(mdd);
        }

        public ActionResult GetAvailableMappingDefinitions(string datatype)
        {
            // Enum.Parse is case-sensitive here and throws on null or on a name that is not a
            // MetadataTypes member.
            var type = (MetadataTypes)Enum.Parse(typeof(MetadataTypes), datatype);
            var mmds = Client.Query<MetadataDefinition>().Where(x => MetadataMappingConfiguration.IsValidMapping(x.MetadataType, type));
            var list = mmds.ToList();
            // The mapping check runs in the query. The exclusions of custom definitions, type
            // value 2000 and the Tags and AzureImageAnalysis definitions run in memory after
            // ToList.
            list = list.Where(x => x.MetadataDefinitionType != MetadataDefinitionTypes.Custom && (int)x.MetadataDefinitionType != 2000 && x.Id != MetadataDefinitionCache.Tags.MetadataDefinitionId && x.Id != MetadataDefinitionCache.AzureImageAnalysis.MetadataDefinitionId).ToList();
            list.Sort(CompareMdd);
            // With no matches, an empty list is still returned, so the client gets an empty JSON
            // array.
            var model = list.Count > 0 ? list.Select(x => new MetadataDefinitionModel(x)).ToList() : new List<MetadataDefinitionModel>();
            return Json(model);
        }

        /// <summary>
        /// Sort key: definition type name, then metadata type name, then Name. Comparison is
        /// ordinal, so enums sort by member name rather than numeric value, and "B" sorts before
        /// "a".
        /// </summary>
        private int CompareMdd(MetadataDefinition x, MetadataDefinition y)
        {
            int result = string.Compare(x.MetadataDefinitionType.ToString(), y.MetadataDefinitionType.ToString(), StringComparison.Ordinal);
            if (result != 0)
                return result;
            result = string.Compare(x.MetadataType.ToString(), y.MetadataType.ToString(), StringComparison.Ordinal);
            if (result != 0)
                return result;
            return string.Compare(x.Name, y.Name, StringComparison.Ordinal);
        }

        public ActionResult Delete(int id)
        {
            MetadataDefinitionService.Delete(id);
            return new EmptyResult();
        }

        public ActionResult GetDeleteMessage(int id)
        {
            string message = global::Resources.Metadata.DeleteQuestion;
            // The usage question is appended after a space only when the definition is in use.
            // Otherwise the plain delete question is returned.
            if (MetadataDefinitionService.IsInUse(id))
                message = message + " " + global::Resources.Metadata.DeleteUsageQuestion;
            return Json(message);
        }

        public virtual AdminModel CreateModel()
        {
            // ToList runs the query with sources included before the models are built, so the
            // MetadataDefinitionModel constructor runs in memory.
            var list = Client.Query<MetadataDefinition>().Where(x => x.MetadataDefinitionType == MetadataDefinitionTypes.Custom)
                .Include(x => x.SourceMetadataDefinitions).ToList().Select(x => new MetadataDefinitionModel(x)).ToList();
            return new AdminModel
            {
                MetadataDefinitions = list,
                MetadataSymbols = MetadataSymbolsSettings.CurrentMetadataSymbols.MetadataSymbols
            };
        }
    }
}
