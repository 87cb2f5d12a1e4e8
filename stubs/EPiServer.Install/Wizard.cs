// Stand-in for EPiServer.Install.UI (EPiServer Deployment Center's WinForms wizard framework), which no registry serves.
// A wizard form that shows its pages in order with Back/Next/Cancel, raises ValidatingStep before leaving a page and,
// when ShowSummaryPage is set, ends with a page listing the [WizardSummaryItem] properties.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace EPiServer.Install.UI
{
    public class StepValidationEventArgs : EventArgs
    {
        public StepValidationEventArgs(UserControl currentPage)
        {
            CurrentPage = currentPage;
        }

        public UserControl CurrentPage { get; private set; }
        public bool Error { get; set; }
    }

    /// <summary>
    /// Marks empty input fields on an error provider.
    /// </summary>
    public class InputValidator
    {
        private readonly ErrorProvider _errorProvider;

        public InputValidator(ErrorProvider errorProvider)
        {
            _errorProvider = errorProvider;
        }

        /// <summary>Returns 1 and sets an error when the control's text is empty or blank, else clears it and returns 0.</summary>
        public int ValidateNotEmpty(Control control)
        {
            if (string.IsNullOrEmpty(control.Text) || control.Text.Trim().Length == 0)
            {
                _errorProvider.SetError(control, "A value is required");
                return 1;
            }
            _errorProvider.SetError(control, string.Empty);
            return 0;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class WizardSummaryAttribute : Attribute
    {
        public Type ResourcesClass { get; set; }
        public string TitleResourceId { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class WizardSummaryItemAttribute : Attribute
    {
        public string CategoryResourceId { get; set; }
        public string DescriptionResourceId { get; set; }
        public bool MaskInput { get; set; }
    }

    /// <summary>Marks a property whose value carries summary items of its own.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WizardSummaryExtensionAttribute : Attribute
    {
    }

    public class WizardBase : Form
    {
        // same order as the installer's ActionType (Install, Uninstall, Upgrade), which wizards cast to it
        public enum WizardType
        {
            Installation,
            Uninstallation,
            Upgrade
        }

        protected bool _wizardResultOK = true;
        private readonly List<UserControl> _pages = new List<UserControl>();
        private readonly Panel _pagePanel = new Panel { Dock = DockStyle.Fill };
        private readonly Button _back = new Button { Text = "< Back" };
        private readonly Button _next = new Button { Text = "Next >" };
        private readonly Button _cancel = new Button { Text = "Cancel" };
        private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
        private UserControl _summaryPage;
        private int _current;

        public event EventHandler<StepValidationEventArgs> ValidatingStep;

        public WizardBase()
        {
            Width = 640;
            Height = 500;
            _buttons.Controls.Add(_cancel);
            _buttons.Controls.Add(_next);
            _buttons.Controls.Add(_back);
            Controls.Add(_pagePanel);
            Controls.Add(_buttons);
            _back.Click += (s, e) => GoTo(_current - 1, false);
            _next.Click += (s, e) => Next();
            _cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        }

        public List<UserControl> Pages
        {
            get { return _pages; }
        }

        public string Title
        {
            get { return Text; }
            set { Text = value; }
        }

        public WizardType TypeOfWizard { get; set; }
        public bool ShowSummaryPage { get; set; }

        public int CurrentStepIndex
        {
            get { return _current; }
        }

        protected virtual void PreShow()
        {
        }

        protected virtual void PostShow()
        {
        }

        public virtual void OnStepChanging(UserControl currentStep, int currentStepIndex, UserControl nextStep,
                                           int nextStepIndex, ref bool skipNextStep)
        {
        }

        public virtual void OnStepChanged(int previousStepIndex, int currentStepIndex)
        {
        }

        /// <summary>
        /// Runs PreShow, shows the pages modally and, when the user finishes, PostShow.
        /// True when the wizard was finished and PostShow left the result OK.
        /// </summary>
        public new bool Show()
        {
            PreShow();
            if (ShowSummaryPage)
            {
                _summaryPage = new UserControl { Dock = DockStyle.Fill };
                _pages.Add(_summaryPage);
            }
            if (_pages.Count == 0)
            {
                return false;
            }
            GoTo(0, false);
            if (ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            PostShow();
            return _wizardResultOK;
        }

        /// <summary>
        /// Validates the current page and moves on; on the last page the wizard closes with OK.
        /// </summary>
        public bool Next()
        {
            var current = _pages[_current];
            var args = new StepValidationEventArgs(current);
            var handler = ValidatingStep;
            if (handler != null)
            {
                handler(this, args);
            }
            if (args.Error)
            {
                return false;
            }
            if (_current == _pages.Count - 1)
            {
                DialogResult = DialogResult.OK;
                Close();
                return true;
            }
            GoTo(_current + 1, true);
            return true;
        }

        private void GoTo(int index, bool forward)
        {
            if (index < 0 || index >= _pages.Count)
            {
                return;
            }
            int previous = _current;
            if (forward)
            {
                bool skip = false;
                OnStepChanging(_pages[_current], _current, _pages[index], index, ref skip);
                if (skip && index < _pages.Count - 1)
                {
                    index++;
                }
            }
            _current = index;
            if (_pages[_current] == _summaryPage)
            {
                FillSummary();
            }
            _pagePanel.Controls.Clear();
            var page = _pages[_current];
            if (page.Dock != DockStyle.Fill)
            {
                // the window takes the size the page needs: its designed size, scaled to the font (it only grows)
                ClientSize = new Size(Math.Max(ClientSize.Width, page.Width), Math.Max(ClientSize.Height, page.Height + _buttons.Height));
            }
            page.Dock = DockStyle.Fill;
            _pagePanel.Controls.Add(page);
            _back.Enabled = _current > 0;
            _next.Text = _current == _pages.Count - 1 ? "Finish" : "Next >";
            if (previous != _current)
            {
                OnStepChanged(previous, _current);
            }
        }

        private void FillSummary()
        {
            var list = new ListBox { Dock = DockStyle.Fill };
            var summary = (WizardSummaryAttribute)Attribute.GetCustomAttribute(GetType(), typeof(WizardSummaryAttribute));
            ResourceManager resources = null;
            if (summary != null && summary.ResourcesClass != null)
            {
                var property = summary.ResourcesClass.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                resources = property != null ? property.GetValue(null, null) as ResourceManager : null;
                if (resources != null && summary.TitleResourceId != null)
                {
                    list.Items.Add(resources.GetString(summary.TitleResourceId) ?? summary.TitleResourceId);
                }
            }
            AddSummaryItems(list, this, resources);
            _summaryPage.Controls.Clear();
            _summaryPage.Controls.Add(list);
        }

        private static void AddSummaryItems(ListBox list, object source, ResourceManager resources)
        {
            foreach (var property in source.GetType().GetProperties())
            {
                if (Attribute.IsDefined(property, typeof(WizardSummaryExtensionAttribute)))
                {
                    var extension = property.GetValue(source, null);
                    if (extension != null)
                    {
                        AddSummaryItems(list, extension, resources);
                    }
                    continue;
                }
                var item = (WizardSummaryItemAttribute)Attribute.GetCustomAttribute(property, typeof(WizardSummaryItemAttribute));
                if (item == null)
                {
                    continue;
                }
                string description = (resources != null ? resources.GetString(item.DescriptionResourceId) : null) ?? item.DescriptionResourceId;
                object value;
                try
                {
                    value = property.GetValue(source, null);
                }
                catch (TargetInvocationException)
                {
                    value = null;
                }
                list.Items.Add(description + " " + (item.MaskInput ? "********" : Convert.ToString(value)));
            }
        }
    }
}
