/*
 * Keeps a combo box of VersionedItem entries and shows, in a coloured label, whether the chosen
 * entry means an install, an upgrade or no action against CurrentVersion. Each selection change
 * recomputes Action and the label, then re-raises SelectedValueChanged to outside listeners.
 * ValidateSelectedItem reads the Action left by that handler, and OverrideSelectedItemAction can
 * replace it afterwards. Entries go in only through AddItem and AddItemRange, so the list holds
 * only VersionedItem objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace QuasaRo.Installation.Common
{
    public partial class VersionedItemSelector : UserControl
    {
        /// <summary>
        /// Works on the wrapped payload, not the VersionedItem: the getter unwraps the current
        /// entry, and the setter finds the entry whose Item equals the value.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                if (SelectedVersionedItem != null)
                    return SelectedVersionedItem.Item;

                return null;
            }
            set
            {
                var found = cbItems.Items.Cast<VersionedItem>().FirstOrDefault(item => { return item.Item.Equals(value); });

                // When no entry matches, the current selection is left as it was.
                if (found != null)
                {
                    cbItems.SelectedItem = found;
                }
            }
        }

        public VersionedItem SelectedVersionedItem
        {
            get
            {                
                return cbItems.SelectedItem as VersionedItem;                
            }                
        }

        /// <summary>
        /// The getter returns the cached index, which the SelectedIndexChanged handler keeps in
        /// step with the combo box.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return this._selectedIndex;
            }
            set
            {
                // With an empty list, the combo box is cleared to -1 and the cached index is left
                // unchanged.
                if (this.Count == 0)
                {
                    cbItems.SelectedIndex = -1;
                    return;
                }

                this.cbItems.SelectedIndex = this._selectedIndex = value;
            }
        }

        public int Count
        {
            get { return cbItems.Items.Count; }
        }

        /// <summary>
        /// Must be set before an entry with a non-null Version is selected, because the selection
        /// handler calls CompareTo on it.
        /// </summary>
        public Version CurrentVersion { get; set; }
        public ActionType Action { get; private set; }

        /// <summary>
        /// Starts at -1, meaning no selection, until the combo box reports a change.
        /// </summary>
        private int _selectedIndex = -1;

        public event EventHandler SelectedValueChanged;

        public VersionedItemSelector()
        {
            InitializeComponent();

            // The designer wires SelectedIndexChanged, and this handler is added here, so both run
            // on each selection change.
            cbItems.SelectedValueChanged += cbItems_SelectedValueChanged;
                        
            labAction.ForeColor = System.Drawing.Color.RoyalBlue;
            labAction.Font = new System.Drawing.Font(labAction.Font, System.Drawing.FontStyle.Italic);            

            this.Action = ActionType.None;
        }
                                

        /// <summary>
        /// Returns the combo box position of the new entry, which can be passed to SelectedIndex.
        /// </summary>
        public int AddItem(object item, string name, Version version)
        {
            VersionedItem itm = new VersionedItem();

            itm.Name = name;
            itm.Version = version;
            itm.Item = item;

            return cbItems.Items.Add(itm);
        }

        public void AddItemRange(List<VersionedItem> items)
        {
            cbItems.Items.AddRange(items.Cast<object>().ToArray());
        }

        private void cbItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            this._selectedIndex = cbItems.SelectedIndex;
        }

        private void cbItems_SelectedValueChanged(object sender, EventArgs e)
        {
            VersionedItem itm;

            if(cbItems.SelectedItem != null && cbItems.SelectedItem is VersionedItem )
            {
                itm = cbItems.SelectedItem as VersionedItem;

                // An entry without a version gets Install; only the version comparison below can
                // give Upgrade or None.
                if (itm.Version == null)
                {
                    labAction.ForeColor = System.Drawing.Color.RoyalBlue;                    
                    this.Action = ActionType.Install;
                }
                else if (this.CurrentVersion.CompareTo(itm.Version) >= 0)
                {
                    // Reached when CurrentVersion is greater than or equal to the entry's version;
                    // for example, 2.0 against 1.5 gives a positive CompareTo and therefore
                    // Upgrade. An entry at 3.0 falls through to None in red.
                    labAction.ForeColor = System.Drawing.Color.Purple ;
                    this.Action = ActionType.Upgrade;
                }
                else
                {
                    labAction.ForeColor = System.Drawing.Color.Red ;
                    this.Action = ActionType.None;
                }

                // Label text follows the Action just chosen; Install shows CurrentVersion, and
                // Upgrade shows the entry's version and then CurrentVersion.
                if (this.Action == ActionType.None)
                    labAction.Text = Resources.VersionedItemSelectorActionNoneFeedback;

                if (this.Action == ActionType.Install)
                    labAction.Text = string.Format(Resources.VersionedItemSelectorActionInstallFeedback, this.CurrentVersion);

                if (this.Action == ActionType.Upgrade)
                    labAction.Text = string.Format(Resources.VersionedItemSelectorActionUpgradeFeedback, itm.Version, this.CurrentVersion);
            }

            //Important - Do this to make other code aware
            var handler = this.SelectedValueChanged;

            // Raised even when the selection was cleared, after Action and the label are updated,
            // so listeners read the new state.
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Returns the number of errors set on the provider, either 0 or 1.
        /// </summary>
        public int ValidateSelectedItem(ErrorProvider errProvider)
        {
            int errcounter = 0;

            if (this.Action == ActionType.None)
            {
                VersionedItem itm = cbItems.SelectedItem as VersionedItem;

                // Only a None action whose entry is newer than CurrentVersion is an error; for
                // example, entry 3.0 with CurrentVersion 2.0 gives CompareTo > 0.
                if (itm != null && itm.Version != null  && itm.Version.CompareTo(this.CurrentVersion) > 0)
                {
                    errProvider.SetError(this, "Downgrading is not supported!");
                    errcounter++;
                }
            }

            return errcounter;
        }

        /// <summary>
        /// Does nothing when no entry is selected, and the next selection change recomputes Action
        /// and discards the override.
        /// </summary>
        public void OverrideSelectedItemAction(ActionType type)
        {
            if(cbItems.SelectedItem != null && cbItems.SelectedItem is VersionedItem )
            {                
                var itm = cbItems.SelectedItem as VersionedItem;
                
                if (type == ActionType.Install)
                {
                    labAction.ForeColor = System.Drawing.Color.RoyalBlue;
                    this.Action = ActionType.Install;
                }
                else if (type == ActionType.Upgrade )
                {
                    labAction.ForeColor = System.Drawing.Color.Purple;
                    this.Action = ActionType.Upgrade;
                }
                else
                {
                    labAction.ForeColor = System.Drawing.Color.Red;
                    this.Action = ActionType.None;
                }

                if (this.Action == ActionType.None)
                    labAction.Text = Resources.VersionedItemSelectorActionNoneFeedback;

                if (this.Action == ActionType.Install)
                    labAction.Text = string.Format(Resources.VersionedItemSelectorActionInstallFeedback, this.CurrentVersion);

                if (this.Action == ActionType.Upgrade)
                    labAction.Text = string.Format(Resources.VersionedItemSelectorActionUpgradeFeedback, itm.Version, this.CurrentVersion);
            }
        }
    }
}
