/*
 * Shared defaults for every setup step: the view and reconfiguration are on unless a subclass
 * turns them off, and Enabled is true unless overridden.
 */
using QuasaRo.UI.Mvc.Areas.Setup.Models;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public abstract class SetupStepBase
    {
        protected SetupStepBase()
        {
            this.HasView = true;
            this.IsReConfigurable = true;
        }

        public bool HasView { get; set; }

        public virtual bool Enabled
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// The id is the runtime class name, for example "SetupSdkIdentityStep", so each subclass
        /// gets its own id; CreateModel stores it as CurrentStep.
        /// </summary>
        public string Id { get { return this.GetType().Name; } }

        public bool IsReConfigurable { get; set; }

        public abstract bool IsNeeded();

        public virtual SetupModel CreateModel()
        {
            return new SetupModel
            {
                CurrentStep = this.Id,
                InitializationErrors = ApplicationBootstrapper.Instance.InitializationErrors
            };
        }
    }
}
