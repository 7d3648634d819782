using System;
using System.Data;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using OSIsoft.AF.Modeling;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// Summary description for frmAFObjectSelectionDlg.
    /// </summary>
    public class frmAFObjectSelectionDlg : System.Windows.Forms.Form
    {
        /// <summary>
        /// Decides which collection the tree shows and which selected object type enables OK. It is
        /// set only in InitializeAFObjectSelectionDlg.
        /// </summary>
        private AFIdentity mIdentity;
        private AFIdentity mElementType;
        internal System.Windows.Forms.TextBox txtName;
        internal System.Windows.Forms.CheckBox chkDBSync;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        /// <summary>
        /// InitializeAFObjectSelectionDlg sets this true for every identity it accepts.
        /// </summary>
        private bool mSelectionForm;
        private bool mConnected;
        private bool mDatabaseReadOnly;

        private string AFDatabaseName;

        /// <summary>
        /// Strings that make up the caption of the form
        /// </summary>
        string mCaption = "";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.CheckBox chkResyncTemplates;
        private OSIsoft.AF.UI.AFTreeView afTreeView;
        private OSIsoft.AF.UI.AFDatabasePicker afDatabasePicker;
        private OSIsoft.AF.UI.PISystemPicker afSystemPicker;
        private System.Windows.Forms.Label lblPISystem;
        private System.Windows.Forms.Label lblDatabase;
        private System.Windows.Forms.Label lblAFObject;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.HelpProvider helpProvider1;

        /// <summary>
        /// Constructor
        /// </summary>
        public frmAFObjectSelectionDlg(AFIdentity identity)
        {
            // Paired with the removal in Dispose(true).
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);
            InitializeComponent();

            // InitializeComponent must run first because initialization reads the pickers and
            // labels. Afterwards the resync checkbox takes the place of the hidden DB sync
            // checkbox, which only this constructor does.
            InitializeAFObjectSelectionDlg(identity, false);

            // move the resync template checkbox into the chkSynch checkbox
            chkResyncTemplates.Location = chkDBSync.Location;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public frmAFObjectSelectionDlg(AFIdentity identity, bool bDatabaseReadonly)
        {
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);

            InitializeComponent();

            InitializeAFObjectSelectionDlg(identity, bDatabaseReadonly);
        }

        /// <summary>
        /// Returns the PI system from the AFSystemPicker. This method is used by advanced symbols.
        /// </summary>
        public PISystem GetPISystem()
        {
            return afSystemPicker.PISystem;
        }

        /// <summary>
        /// Sets the PI system to this name. This method is used by graph symbols and AdvFore symbols when assigning this dialog
        /// from a configuration file. This method is used by advanced symbols.
        /// </summary>
        public void SetPISystemName(string name)
        {
            // Only set PI System if it has changed
            //
            if (afSystemPicker.PISystem == null ||
                afSystemPicker.PISystem.Name != name)
            {
                // The name comparison is ordinal and case-sensitive.
                afSystemPicker.PISystem = afSystemPicker.PISystems[name];
            }
        }

        /// <summary>
        /// Returns the AF database object from the afDatabasePicker in order to assign a value to the AFDatabase property of afDatabasePicker.
        /// This method is used by advanced symbols.
        /// </summary>
        public AFDatabase GetAFDatabase()
        {
            return afDatabasePicker.AFDatabase;
        }

        /// <summary>
        /// Database
        /// </summary>
        public AFDatabase Database
        {
            // Get the database
            //
            get
            {
                return afDatabasePicker.AFDatabase;
            }

            // Set the database
            //
            set
            {
                // A null value is ignored, so this setter cannot clear the picker.
                if (value != null)
                {
                    afDatabasePicker.AFDatabase = value;
                }
            }
        }

        /// <summary>
        /// Returns the PI system from the AFSystemPicker.
        /// </summary>
        public OSIsoft.AF.PISystem PISystem
        {
            // Get the PI system
            //
            get
            {
                return afSystemPicker.PISystem;
            }

            // Set the PI system
            //
            set
            {
                if (value != null)
                {
                    // Setting both pickers keeps the database list tied to the chosen system. A
                    // null value is ignored.
                    afSystemPicker.PISystem = value;
                    afDatabasePicker.PISystem = value;
                }
            }
        }

        /// <summary>
        /// Sets the database to the database with this name. This method is used when assigning this dialog
        /// from a graph symbol and advanced symbol.
        /// </summary>
        public void SetAFDatabaseName(string name)
        {
            // Only set database if it has changed
            //
            if (AFDatabaseName != name)
            {
                // Requires a PI system to be selected. The tree is rebuilt for the newly found
                // database.
                afDatabasePicker.AFDatabase = afSystemPicker.PISystem.Databases[name];

                UpdateDatabase();
            }
        }

        /// <summary>
        /// Used to initially highlight an item in the tree.  Meant to be called once before being displayed
        /// </summary>
        public void SetInitialSelection(String selection)
        {
            // An empty selection, no database, or a name that FindObject cannot resolve all leave
            // the current selection unchanged.
            if (String.IsNullOrEmpty(selection))
                return;

            // first need to see if the database has an element with the specified name
            if (afDatabasePicker.AFDatabase == null)
                return;

            AFObject target = AFObject.FindObject(selection, afDatabasePicker.AFDatabase);
            if (target != null)
                this.Selection = target;
        }

        /// <summary>
        /// Sets the current selection in this dialog.
        /// </summary>
        public AFObject Selection
        {
            get
            {
                return afTreeView.AFSelection as AFObject;
            }

            set
            {
                afTreeView.AFSelect(value, null, string.Empty);
            }
        }

        /// <summary>
        /// Get and set the connected state.
        /// </summary>
        public bool Connected
        {
            // Get the connection state
            //
            get
            {
                return mConnected;
            }

            // Set the connection state
            //
            set
            {
                mConnected = value;
            }
        }

        /// <summary>
        /// Set the element type used by the Database class.
        /// This property is used when a Database object's CreateObject method is assigned to the ElementType property.
        /// A Database object needs an ElementTeype to create an AF object properly.
        /// </summary>
        public AFIdentity ElementType
        {
            get
            {
                return mElementType;
            }

            set
            {
                // Setting this rebuilds the tree, which also disables OK until the selection is
                // rechecked.
                mElementType = value;
                UpdateDatabase();
            }
        }

        /// <summary>
        /// Set and Get whether the Resync Template CheckBox should be visible.
        /// </summary>
        internal bool ShowReSyncTemplateCheckBox
        {
            get
            {
                return chkResyncTemplates.Visible;
            }
            set
            {
                chkResyncTemplates.Visible = value;
            }
        }

        /// <summary>
        /// Get and Set whether the Resync Template CheckBox is checked.
        /// </summary>
        internal bool ReSyncTemplateCheckBox
        {
            get
            {
                return chkResyncTemplates.Checked;
            }
            set
            {
                chkResyncTemplates.Checked = value;
            }
        }

        internal string Caption
        {
            get
            {
                return mCaption;
            }
            set
            {
                mCaption = value;

                // A null or empty caption is stored but leaves the form text unchanged.
                if (mCaption != null &&
                    0 < mCaption.Length)
                {
                    this.Text = mCaption;
                }
            }
        }

        /// <summary>
        /// Initialize the AF object selection dialog box.
        /// </summary>
        public void InitializeAFObjectSelectionDlg(AFIdentity identity, bool bDatabaseReadonly)
        {
            mIdentity = identity;

            // Assign the AFSystemPicker object to the AFDatabasePicker object in order
            // to synchronize them with each other.
            //
            if (afDatabasePicker.SystemPicker == null)
                afDatabasePicker.SystemPicker = afSystemPicker;

            // Determine if the selection form is for elements or element templates
            // and update the appropriate fields.
            switch (mIdentity)
            {
                case AFIdentity.Element:
                    Text = Resources.ASSIGN_ELEMENT_SYMBOL;
                    lblAFObject.Text = Resources.ELEMENT_COLON;
                    chkDBSync.Visible = false;
                    mSelectionForm = true;
                    break;

                case AFIdentity.ElementTemplate:
                    Text = Resources.ASSIGN_SYMBOL_TEMPLATE;
                    lblAFObject.Text = Resources.TEMPLATE_COLON;
                    chkDBSync.Visible = false;
                    mSelectionForm = true;
                    break;

                default:
                    throw new ArgumentException(string.Format("AFIdentity {0} not supported.", identity));
            }

            // A caption set before initialization overrides the title chosen for the identity.
            if (mCaption != null &&
                0 < mCaption.Length)
            {
                this.Text = mCaption;
            }

            // UpdateForm depends on mSelectionForm set above. UpdateAFSystem points the database
            // picker at the system before UpdateDatabase fills the tree.
            UpdateForm();
            UpdateAFSystem();
            UpdateDatabase();

            mDatabaseReadOnly = bDatabaseReadonly;
        }

        private void afTreeView_DoubleClick(object sender, EventArgs e)
        {
            // OK is recomputed first, so double-clicking a node of the wrong type does not close
            // the dialog.
            OKButtonHelper();

            // If submitted, then set the return value to OK and exit the form.
            //
            if (btnOK.Enabled)
            {
                this.DialogResult = DialogResult.OK;
            }
        }

        private void afTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            OKButtonHelper();
        }

        private void lstAFObjects_SelectedIndexChanged(object sender, EventArgs e)
        {
            OKButtonHelper();
        }

        private void txtName_Enter(object sender, EventArgs e)
        {
            // Select all the text
            //
            txtName.SelectAll();
        }

        private void txtName_TextChanged(object sender, EventArgs e)
        {
            OKButtonHelper();
        }


        //
        // Allows the OKButton to be enabled/disabled based on events such as: key press, mouse click, controls gain/lose focus, selection is changed.
        //
        private void OKButtonHelper()
        {
            // OK requires the selected object's Identity to equal mIdentity. For example, an
            // element selected while choosing a template keeps OK disabled.
            if (mSelectionForm == true)
            {
                AFObject currSelObj;
                currSelObj = afTreeView.AFSelection as AFObject;
                if (currSelObj != null)
                {
                    btnOK.Enabled = currSelObj.Identity == this.mIdentity;
                }
                else
                {
                    btnOK.Enabled = false;
                }
            }
            else
            {
                // Model selection requires only a name in the settings
                if (this.mIdentity == AFIdentity.Model)
                {
                    // Model selection only needs a non-empty name.
                    btnOK.Enabled = txtName.Text.Length > 0;
                }
                else
                {
                    btnOK.Enabled = (afTreeView.AFSelection != null) && (txtName.Text.Length > 0);
                }
            }
        }

        //
        // Updates the form given the selected identity.
        //
        private void UpdateForm()
        {
            if (mSelectionForm == true)
            {
                lblName.Visible = false;
                txtName.Visible = false;
            }
        }

        /// \brief
        ///		Makes the name field the control with the focus and highlights it.  Typically called at time
        ///		of the dialogs creation when it would be nice to enter the name without having to press
        ///		tab key to get to the control.
        internal void FocusNameField()
        {
            txtName.Focus();
            // this appears to need to come after the mouse click pops up on the control
            txtName.SelectAll();
        }
        /// <summary>
        /// Gets the currently selected AFObject
        /// </summary>
        public AFObject GetSelection()
        {
            if(afTreeView.AFSelection != null)
            {
                // The as cast yields null when the selection is not an AFObject.
                return afTreeView.AFSelection as AFObject;
            }
            return null;
        }

        /// <summary>
        /// Tell the AF Tree view to show the tree
        /// </summary>
        private void UpdateDatabase()
        {
            // Saves the selection, rebuilds the tree root for the current database, then tries to
            // reselect. OK is disabled even when there is no database, and only OKButtonHelper
            // enables it again.
            AFObject selectedObject = null;

            // Save off any selection we have
            if (afTreeView.AFSelection != null)
            {
                selectedObject = afTreeView.AFSelection as AFObject;
            }

            // Disable the OK button until a selection is
            // made or a name is entered.
            btnOK.Enabled = false;

            // Get the AF Database
            AFDatabase database = afDatabasePicker.AFDatabase;

            // If the database is null, return.
            if (database == null)
                return;

            try
            {
                // The finally block restores the cursor even if loading the tree throws.
                Cursor = Cursors.WaitCursor;

                // Determine which set of AF objects to show based on the form's identity.
                switch (mIdentity)
                {
                    case AFIdentity.Element:
                        // Display elements
                        afTreeView.AFRoot = afDatabasePicker.AFDatabase.Elements;
                        break;

                    case AFIdentity.ElementTemplate:
                        // Display templates
                        afTreeView.AFRoot = afDatabasePicker.AFDatabase.ElementTemplates;
                        break;

                    case AFIdentity.Model:
                        // Display Models
                        afTreeView.AFRoot = AFModel.FindModels(afDatabasePicker.AFDatabase, (AFElement)null, (string)null,
                            AFSearchField.Name, false, AFSortField.Name, AFSortOrder.Ascending, 1000);
                        break;
                }

                // See if we need to restore the selection
                if (selectedObject != null)
                {
                    // The old object may not exist under the new root. A failure is ignored and
                    // the tree is left without a selection.
                    try
                    {
                        afTreeView.AFSelect(selectedObject, null, string.Empty);
                    }
                    catch
                    {
                        // Do nothing here because if it fails we don't need
                        // to re-select we just go on.
                    }
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Sync the database picker with the connected PI System
        /// </summary>
        private void UpdateAFSystem()
        {
            // If the PI System is null, return.
            //
            PISystem afSystem = afSystemPicker.PISystem;
            // With no connected system the database picker is left as it is and no error is shown.
            if (afSystem == null || !afSystem.ConnectionInfo.IsConnected)
            {
                return;
            }

            try
            {
                // Clears any earlier error so only the outcome of this attempt is shown.
                errorProvider1.SetError(afSystemPicker, String.Empty);

                // Sync the database picker with the system picker
                afDatabasePicker.PISystem = afSystemPicker.PISystem;
            }
            catch (Exception ex)
            {
                errorProvider1.SetError(afSystemPicker, ex.Message);
            }
        }

        /// <summary>
        /// Override the ShowDialog method.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            // Default to Cancel
            DialogResult dr = DialogResult.Cancel;

            try
            {
                // Get the PI System before the user changes it
                PISystem originalSelectedSystem = afSystemPicker.PISystem;

                // Run the dialog
                dr = base.ShowDialog();

                // Connected reflects the system selected when the dialog opened, not one the user
                // picked while it was open.
                mConnected = originalSelectedSystem != null && originalSelectedSystem.ConnectionInfo.IsConnected;
            }
            catch (Exception ex)
            {
                // On an exception the result stays Cancel.
                MessageBox.Show(ex.Message, "AF Display Builder Add-in");
            }

            return dr;
        }
        /// <summary>
        /// Show help for the dialog
        /// </summary>
        private void AFObjectSelectionDlg_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            OSIsoft.PB.Utilities.Help.ShowHelp(this, helpProvider1, true, true, false);
            // Marks the event handled so it does not bubble up to the parent form.
            hlpevent.Handled = true;
        }

        private void afDatabasePicker_SelectionChange(object sender, SelectionChangeEventArgs e)
        {
            // Database has changed
            UpdateDatabase();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tracking count is removed only on explicit disposal, matching the
                // constructor's add.
                AFUtilities.TrackMemoryRemoveInstance(this.GetType().Name);
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmAFObjectSelectionDlg));

            this.lblDatabase = new System.Windows.Forms.Label();
            this.lblAFObject = new System.Windows.Forms.Label();
            this.lblPISystem = new System.Windows.Forms.Label();
            this.chkDBSync = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.lblName = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.chkResyncTemplates = new System.Windows.Forms.CheckBox();
            this.afTreeView = new OSIsoft.AF.UI.AFTreeView();
            this.afSystemPicker = new OSIsoft.AF.UI.PISystemPicker();
            this.afDatabasePicker = new OSIsoft.AF.UI.AFDatabasePicker();
            this.panel1 = new System.Windows.Forms.Panel();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblDatabase
            // 
            resources.ApplyResources(this.lblDatabase, "lblDatabase");
            this.lblDatabase.Name = "lblDatabase";
            // 
            // lblAFObject
            // 
            resources.ApplyResources(this.lblAFObject, "lblAFObject");
            this.lblAFObject.Name = "lblAFObject";
            // 
            // lblPISystem
            // 
            resources.ApplyResources(this.lblPISystem, "lblPISystem");
            this.lblPISystem.Name = "lblPISystem";
            // 
            // chkDBSync
            // 
            resources.ApplyResources(this.chkDBSync, "chkDBSync");
            this.chkDBSync.Checked = true;
            this.chkDBSync.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDBSync.Name = "chkDBSync";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseMnemonic = false;
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.UseMnemonic = false;
            // 
            // lblName
            // 
            resources.ApplyResources(this.lblName, "lblName");
            this.lblName.Name = "lblName";
            // 
            // txtName
            // 
            resources.ApplyResources(this.txtName, "txtName");
            this.txtName.Name = "txtName";
            this.txtName.TextChanged += new System.EventHandler(this.txtName_TextChanged);
            this.txtName.Enter += new System.EventHandler(this.txtName_Enter);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // chkResyncTemplates
            // 
            resources.ApplyResources(this.chkResyncTemplates, "chkResyncTemplates");
            this.chkResyncTemplates.Name = "chkResyncTemplates";
            // 
            // afTreeView
            // 
            this.afTreeView.HideSelection = false;
            resources.ApplyResources(this.afTreeView, "afTreeView");
            this.afTreeView.Name = "afTreeView";
            this.afTreeView.PathSeparator = "";
            this.afTreeView.ShowNodeToolTips = true;
            this.afTreeView.DoubleClick += new System.EventHandler(this.afTreeView_DoubleClick);
            this.afTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.afTreeView_AfterSelect);
            // 
            // afSystemPicker
            // 
            resources.ApplyResources(this.afSystemPicker, "afSystemPicker");
            this.afSystemPicker.Cursor = System.Windows.Forms.Cursors.Default;
            this.afSystemPicker.EnableDelete = false;
            this.afSystemPicker.EnableEnd = false;
            this.afSystemPicker.EnableNavigation = false;
            this.afSystemPicker.EnableNew = false;
            this.afSystemPicker.EnableNext = false;
            this.afSystemPicker.EnablePrevious = false;
            this.afSystemPicker.EnableProperties = false;
            this.afSystemPicker.Name = "afSystemPicker";
            this.afSystemPicker.ShowBegin = false;
            this.afSystemPicker.ShowDelete = false;
            this.afSystemPicker.ShowEnd = false;
            this.afSystemPicker.ShowFind = false;
            this.afSystemPicker.ShowNavigation = false;
            this.afSystemPicker.ShowNew = false;
            this.afSystemPicker.ShowNext = false;
            this.afSystemPicker.ShowPrevious = false;
            // 
            // afDatabasePicker
            // 
            resources.ApplyResources(this.afDatabasePicker, "afDatabasePicker");
            this.afDatabasePicker.Name = "afDatabasePicker";
            this.afDatabasePicker.ShowBegin = false;
            this.afDatabasePicker.ShowDelete = false;
            this.afDatabasePicker.ShowEnd = false;
            this.afDatabasePicker.ShowFind = false;
            this.afDatabasePicker.ShowNavigation = false;
            this.afDatabasePicker.ShowNew = false;
            this.afDatabasePicker.ShowNext = false;
            this.afDatabasePicker.ShowPrevious = false;
            this.afDatabasePicker.SelectionChange += new OSIsoft.AF.UI.SelectionChangeEventHandler(this.afDatabasePicker_SelectionChange);
            // 
            // panel1
            // 
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.btnOK);
            this.panel1.Name = "panel1";
            // 
            // frmAFObjectSelectionDlg
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.afDatabasePicker);
            this.Controls.Add(this.afSystemPicker);
            this.Controls.Add(this.afTreeView);
            this.Controls.Add(this.chkResyncTemplates);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblPISystem);
            this.Controls.Add(this.lblAFObject);
            this.Controls.Add(this.lblDatabase);
            this.Controls.Add(this.chkDBSync);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.helpProvider1.SetHelpKeyword(this, resources.GetString("$this.HelpKeyword"));
            this.helpProvider1.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmAFObjectSelectionDlg";
            this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.AFObjectSelectionDlg_HelpRequested);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
