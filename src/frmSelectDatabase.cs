/*
 * Modal dialog for picking a PI System and one of its databases with the AF UI pickers; the
 * database picker follows the system picker. The caller passes the current choice in and calls
 * ShowDialog. It then reads afSystem and afDatabase, which change only when the dialog ends with
 * OK. OK stays disabled while no database is picked.
 */
using System.Drawing;
using System.Windows.Forms;

using OSIsoft.AF;
using OSIsoft.AF.UI;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// AF login dialog: the PI System and database to connect to.
    /// </summary>
    internal class frmSelectDatabase : System.Windows.Forms.Form
    {
        public PISystem afSystem;
        public AFDatabase afDatabase;
        private OSIsoft.AF.UI.PISystemPicker afSystemPicker;
        private OSIsoft.AF.UI.AFDatabasePicker afDatabasePicker;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Constructor: the pickers start on the given system and database.
        /// </summary>
        public frmSelectDatabase(PISystem system, AFDatabase database)
        {
            InitializeComponent();
            afSystem = system;
            afDatabase = database;
            if (system != null)
            {
                afSystemPicker.PISystem = system;
                afDatabasePicker.PISystem = system;
            }
            if (database != null)
            {
                afDatabasePicker.AFDatabase = database;
            }
            // Set after the presets, so a dialog opened with a database can be confirmed at once;
            // afterwards afDatabasePicker_SelectionChange keeps the button current.
            btnOK.Enabled = afDatabasePicker.AFDatabase != null;
        }

        /// <summary>
        /// Shows the dialog; OK takes the picked system and database.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            // ShowDialog is hidden with new, not overridden, so this copying of the picks runs
            // only when the caller holds the dialog as frmSelectDatabase.
            DialogResult dr = base.ShowDialog();
            if (dr == DialogResult.OK)
            {
                afSystem = afSystemPicker.PISystem;
                afDatabase = afDatabasePicker.AFDatabase;
            }
            return dr;
        }

        private void afDatabasePicker_SelectionChange(object sender, SelectionChangeEventArgs e)
        {
            btnOK.Enabled = afDatabasePicker.AFDatabase != null;
        }

        private void InitializeComponent()
        {
            Label lblPISystem = new Label();
            Label lblDatabase = new Label();
            this.afSystemPicker = new OSIsoft.AF.UI.PISystemPicker();
            this.afDatabasePicker = new OSIsoft.AF.UI.AFDatabasePicker();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            lblPISystem.Text = "PI System:";
            lblPISystem.SetBounds(12, 15, 75, 20);
            lblDatabase.Text = "Database:";
            lblDatabase.SetBounds(12, 45, 75, 20);
            this.afSystemPicker.Name = "afSystemPicker";
            this.afSystemPicker.SetBounds(90, 12, 250, 24);
            this.afDatabasePicker.Name = "afDatabasePicker";
            this.afDatabasePicker.SetBounds(90, 42, 250, 24);
            this.afDatabasePicker.SystemPicker = this.afSystemPicker;
            this.afDatabasePicker.SelectionChange += new OSIsoft.AF.UI.SelectionChangeEventHandler(this.afDatabasePicker_SelectionChange);
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.SetBounds(184, 80, 75, 23);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.SetBounds(265, 80, 75, 23);
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(352, 115);
            this.Controls.AddRange(new Control[] { lblPISystem, lblDatabase, this.afSystemPicker, this.afDatabasePicker, this.btnOK, this.btnCancel });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "frmSelectDatabase";
            this.Text = "AF Display Builder Add-in";
            this.ResumeLayout(false);
        }
    }
}
