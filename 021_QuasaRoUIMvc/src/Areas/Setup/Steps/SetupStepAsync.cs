/*
 * Base class for setup steps whose work is asynchronous. QueryAsync lets such a step answer extra
 * actions, and by default it answers every action with a not-found result.
 */
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public abstract class SetupStepAsync : SetupStepBase
    {
        public abstract Task PerformStepAsync(Controller controller, SetupModel model);

        public virtual Task<ActionResult> QueryAsync(string action, string arg)
        {
            return Task.FromResult<ActionResult>(new HttpNotFoundResult("Action " + action + " was not found"));
        }
    }
}
