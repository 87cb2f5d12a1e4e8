/*
 * Base class for setup steps whose work runs synchronously and receives the controller and the
 * posted setup model.
 */
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public abstract class SetupStep : SetupStepBase
    {
        public abstract void PerformStep(Controller controller, SetupModel model);
    }
}
