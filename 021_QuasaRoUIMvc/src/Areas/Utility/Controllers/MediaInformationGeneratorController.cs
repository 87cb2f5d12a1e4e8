/*
 * Lists every IMediaInformationGenerator2 instance supplied by the type registration service. Each
 * instance becomes a row holding its runtime type's full name and the interface name, and the rows
 * are rendered by the Index view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class MediaInformationGeneratorController : UtilityController {
        public ActionResult Index() {
            var model = new MediaInformationGeneratorsModel();
            var typeRegistrationService = IVObjectFactory.GetInstance<ITypeRegistrationService>();

            var generators = new List<MediaInformationGeneratorModel>();

            // InterfaceTypeName is the same for every row; only TypeName tells the generators
            // apart, and an empty registration gives an empty list.
            generators.AddRange(
                typeRegistrationService.GetInstances<IMediaInformationGenerator2>().Select((g) =>
                    new MediaInformationGeneratorModel {
                        TypeName = g.GetType().FullName,
                        InterfaceTypeName = typeof(IMediaInformationGenerator2).FullName
                    })
                );

            model.Generators = generators;

            return View(model);
        }
    }

    public class MediaInformationGeneratorsModel {
        public IList<MediaInformationGeneratorModel> Generators { get; set; }
    }

    public class MediaInformationGeneratorModel
    {
        public string TypeName { get; set; }

        public string InterfaceTypeName { get; set; }
    }
}
