using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using QuasaRo.UI.Mvc.Areas.Setup.Steps;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Areas.Setup.Controllers
{
    /// <summary>
    /// The setup wizard: shows the first step that is still needed, performs the posted step and
    /// moves on; when no step is needed, setup is marked completed and the site opens.
    /// </summary>
    [SetupMvcAuthorize]
    public class InstallController : Controller
    {
        /// <summary>
        /// The steps in the order the wizard takes them.
        /// </summary>
        internal static IList<SetupStepBase> CreateSteps()
        {
            return new List<SetupStepBase>
            {
                new PerformDatabaseUpgradeStep(),
                new ConfigureObjectCacheStep(),
                new ConfigureFormsAuthenticationStep(),
                new ConfigureFormsAdminUserStep(),
                new SetupSdkIdentityStep(),
                new SetupMakeSdkIdentityGlobalAdminStep(),
                new ConfigureStorageStep()
            };
        }

        private readonly IList<SetupStepBase> _steps = CreateSteps();

        /// <summary>
        /// Shows the given step, or the first needed one; steps without a view are performed on
        /// the way.
        /// </summary>
        public async Task<ActionResult> Index(string id)
        {
            var step = id == null ? null : FindStep(id);
            if (step == null || (!step.IsReConfigurable && !step.IsNeeded()))
            {
                step = await NextNeededStepAsync(null);
            }
            if (step == null)
            {
                return Completed();
            }
            return View(step.Id, step.CreateModel());
        }

        /// <summary>
        /// Performs the posted step (model.CurrentStep) and goes to the next needed one; on errors
        /// the step is shown again.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Index(SetupModel model, bool skip = false)
        {
            var step = FindStep(model.CurrentStep);
            if (step == null)
            {
                return RedirectToAction("Index", new { id = (string)null });
            }

            if (!skip)
            {
                await PerformAsync(step, model);
                if (!ModelState.IsValid)
                {
                    return View(step.Id, model);
                }
            }

            var next = await NextNeededStepAsync(step);
            if (next == null)
            {
                return Completed();
            }
            return RedirectToAction("Index", new { id = next.Id });
        }

        /// <summary>
        /// A step's own query (e.g. a lookup from its page).
        /// </summary>
        public async Task<ActionResult> Query(string id, string operation, string arg)
        {
            if (FindStep(id) is SetupStepAsync step)
            {
                return await step.QueryAsync(operation, arg);
            }
            return HttpNotFound("Step " + id + " was not found");
        }

        private SetupStepBase FindStep(string id)
        {
            return _steps.FirstOrDefault(s => string.Equals(s.Id, id, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first needed step after <paramref name="current"/> (from the start when null).
        /// </summary>
        private async Task<SetupStepBase> NextNeededStepAsync(SetupStepBase current)
        {
            int start = current == null ? 0 : _steps.IndexOf(current) + 1;
            foreach (var step in _steps.Skip(start))
            {
                if (!step.Enabled || !step.IsNeeded())
                {
                    continue;
                }
                if (step.HasView)
                {
                    return step;
                }
                await PerformAsync(step, step.CreateModel());
            }
            return null;
        }

        private async Task PerformAsync(SetupStepBase step, SetupModel model)
        {
            if (step is SetupStep syncStep)
            {
                syncStep.PerformStep(this, model);
            }
            else if (step is SetupStepAsync asyncStep)
            {
                await asyncStep.PerformStepAsync(this, model);
            }
        }

        private ActionResult Completed()
        {
            IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>().SetupCompleted = true;
            return Redirect("~/");
        }
    }
}
