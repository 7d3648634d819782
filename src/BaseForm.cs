using System.Windows.Forms;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// Base of the add-in's dialogs: OK, Cancel and Help buttons and an error provider,
    /// made before the subclass's InitializeComponent lays them out.
    /// </summary>
    internal class BaseForm : Form
    {
        protected Button btnOK;
        protected Button btnCancel;
        protected Button btnHelp;
        protected ErrorProvider errorProvider1;

        /// <summary>
        /// The buttons are created and added here so a subclass's InitializeComponent can position
        /// them. AcceptButton and CancelButton let Enter close the form with OK and Escape close it
        /// with Cancel.
        /// </summary>
        public BaseForm()
        {
            btnOK = new Button();
            btnCancel = new Button();
            btnHelp = new Button();
            errorProvider1 = new ErrorProvider();
            // ContainerControl ties the error provider to this form, so its icons show next to
            // this form's controls.
            errorProvider1.ContainerControl = this;
            btnOK.Name = "btnOK";
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnHelp.Name = "btnHelp";
            btnHelp.Text = "Help";
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            Controls.Add(btnHelp);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        public BaseForm(Connect connect) : this()
        {
        }
    }
}
