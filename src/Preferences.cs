/*
 * Shows and edits the add-in's display-generation settings held in the Connect object's AppSet,
 * and shows product, company and version details on an About tab. The constructor only stores the
 * Connect. The Load handler first fills the four position combo boxes and then selects the saved
 * values; the order matters because a selection can only match items already in a list. Stored
 * position strings are shown through GetTranslatedPosString and read back through GetPosString
 * when OK is clicked, after which the seven settings are written and SaveSettings persists them.
 * The Help button and the HelpRequested event share one help call.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.Reflection;

using OSIsoft.PB.Utilities;

namespace OSIsoft.AFModeler
{
	/// <summary>
	/// A Dialog Box that allows the User of the addin to specify preferences for the way the displays will be generated
	/// </summary>
	internal class Preferences : BaseForm
	{
		private System.Windows.Forms.ColorDialog colorDialog1;
		#region Component Designer generated code
		
		private System.Windows.Forms.ComboBox cbAttributePos;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.CheckBox cbGenerateLabelForSubElements;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ComboBox cbSubElementsPosition;
		private System.Windows.Forms.CheckBox chkGenerateSubElements;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.ComboBox cbSubElementsLabelPosition;
		private System.Windows.Forms.CheckBox chkGenerateAttributeLabel;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.ComboBox cbAttributesLabelPosition;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabSubElements;
		private System.Windows.Forms.TabPage tabAttributes;
		private System.Windows.Forms.TabPage tabAbout;
		private System.Windows.Forms.Label txtCopyright;
		private System.Windows.Forms.Label txtCompany;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		/// <summary>
		/// The three version labels keep their resource text as a prefix, and Preferences_Load
		/// appends the version numbers to it.
		/// </summary>
		private System.Windows.Forms.Label txtPIAFVersion;
		private System.Windows.Forms.Label txtPISDKVersion;
		private System.Windows.Forms.Label txtModelerVersion;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.HelpProvider helpProvider1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#endregion

       /// <summary>
       /// Supplies the settings, resource strings and combo-box loading used throughout; it is
       /// assigned in the constructor, so it is set before Load runs.
       /// </summary>
       private Connect mConnect;
		/// <summary>
		/// Create an instance of the DialogBox
		/// </summary>
		public Preferences(Connect connect)
		{
            // Paired with TrackMemoryRemoveInstance in Dispose, both keyed by the runtime type
            // name.
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            mConnect = connect;
		}

		/// <summary>
		/// Load the Position ComboBoxes with the appropriate strings
		/// </summary>
		private void LoadPosComboBoxes()
		{
			// Load all the ComboBoxes
			mConnect.LoadComboBox(cbAttributePos, false);
			// Only the sub-element label combo passes true to LoadComboBox, so its item list can
			// differ from the other three.
			mConnect.LoadComboBox(cbSubElementsLabelPosition, true);
			mConnect.LoadComboBox(cbSubElementsPosition, false);
		    mConnect.LoadComboBox(cbAttributesLabelPosition, false);
		}

		/// <summary>
		/// Initialie the dialog control with the saved Application Settings
		/// </summary>
		private void SetDialogPreferences()
		{
			// Any exception silently ends the remaining steps, leaving the later controls in their
			// designer state.
			try
			{
				// Retrieve the currently saved properties
                cbAttributePos.SelectedItem = mConnect.GetTranslatedPosString(mConnect.AppSet.AttributePosition);
                // A saved value that matches no loaded item leaves nothing selected, so each combo
                // falls back to a default, which is the bottom position here.
                if (cbAttributePos.SelectedIndex < 0)
                {
                    cbAttributePos.SelectedItem = mConnect.ResourceStr("BOTTOM_POS");
                }
                
                cbSubElementsPosition.SelectedItem = mConnect.GetTranslatedPosString(mConnect.AppSet.SubElementPosition);
                if (cbSubElementsPosition.SelectedIndex < 0)
                {
                    cbSubElementsPosition.SelectedItem = mConnect.ResourceStr("BOTTOM_POS");
                }

                cbSubElementsLabelPosition.SelectedItem = mConnect.GetTranslatedPosString(mConnect.AppSet.SubElementLabelPosition);
                if (cbSubElementsLabelPosition.SelectedIndex < 0)
                {
                    // The sub-element label is the one combo whose fallback is the center
                    // position.
                    cbSubElementsLabelPosition.SelectedItem = mConnect.ResourceStr("CENTER_POS");
                }

                cbAttributesLabelPosition.SelectedItem = mConnect.GetTranslatedPosString(mConnect.AppSet.AttributeLabelPosition);
                if (cbAttributesLabelPosition.SelectedIndex < 0)
                {
                    cbAttributesLabelPosition.SelectedItem = mConnect.ResourceStr("BOTTOM_POS");
                }

				// The check boxes take the saved booleans directly, with no fallback.
				chkGenerateSubElements.Checked = mConnect.AppSet.GenerateSubElements;
				cbGenerateLabelForSubElements.Checked = mConnect.AppSet.LabelForSubElements;
				chkGenerateAttributeLabel.Checked = mConnect.AppSet.LabelForAttributes;
			}
			catch (Exception)
			{}
		}
		// Clean up any resources being used.
		protected override void Dispose(bool disposing)
		{
			// Managed cleanup runs only when disposing is true; base.Dispose is called either way.
			if (disposing)
			{
                AFUtilities.TrackMemoryRemoveInstance(this.GetType().Name);

				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose (disposing);
            GC.SuppressFinalize(this);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Preferences));
            this.chkGenerateSubElements = new System.Windows.Forms.CheckBox();
            this.cbSubElementsPosition = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.cbAttributePos = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.colorDialog1 = new System.Windows.Forms.ColorDialog();
            this.cbSubElementsLabelPosition = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.cbGenerateLabelForSubElements = new System.Windows.Forms.CheckBox();
            this.cbAttributesLabelPosition = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.chkGenerateAttributeLabel = new System.Windows.Forms.CheckBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabSubElements = new System.Windows.Forms.TabPage();
            this.tabAttributes = new System.Windows.Forms.TabPage();
            this.tabAbout = new System.Windows.Forms.TabPage();
            this.txtModelerVersion = new System.Windows.Forms.Label();
            this.txtCopyright = new System.Windows.Forms.Label();
            this.txtCompany = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.txtPIAFVersion = new System.Windows.Forms.Label();
            this.txtPISDKVersion = new System.Windows.Forms.Label();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabSubElements.SuspendLayout();
            this.tabAttributes.SuspendLayout();
            this.tabAbout.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            //
            resources.ApplyResources(this.btnCancel, "btnCancel");
            // 
            // btnHelp
            // 
            resources.ApplyResources(this.btnHelp, "btnHelp");
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // chkGenerateSubElements
            // 
            resources.ApplyResources(this.chkGenerateSubElements, "chkGenerateSubElements");
            this.chkGenerateSubElements.Name = "chkGenerateSubElements";
            // 
            // cbSubElementsPosition
            // 
            this.cbSubElementsPosition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbSubElementsPosition, "cbSubElementsPosition");
            this.cbSubElementsPosition.Name = "cbSubElementsPosition";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // cbAttributePos
            // 
            this.cbAttributePos.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbAttributePos, "cbAttributePos");
            this.cbAttributePos.Name = "cbAttributePos";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // colorDialog1
            // 
            this.colorDialog1.AnyColor = true;
            this.colorDialog1.Color = System.Drawing.Color.Green;
            // 
            // cbSubElementsLabelPosition
            // 
            this.cbSubElementsLabelPosition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbSubElementsLabelPosition, "cbSubElementsLabelPosition");
            this.cbSubElementsLabelPosition.Name = "cbSubElementsLabelPosition";
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // cbGenerateLabelForSubElements
            // 
            resources.ApplyResources(this.cbGenerateLabelForSubElements, "cbGenerateLabelForSubElements");
            this.cbGenerateLabelForSubElements.Name = "cbGenerateLabelForSubElements";
            // 
            // cbAttributesLabelPosition
            // 
            this.cbAttributesLabelPosition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbAttributesLabelPosition, "cbAttributesLabelPosition");
            this.cbAttributesLabelPosition.Name = "cbAttributesLabelPosition";
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // chkGenerateAttributeLabel
            // 
            resources.ApplyResources(this.chkGenerateAttributeLabel, "chkGenerateAttributeLabel");
            this.chkGenerateAttributeLabel.Name = "chkGenerateAttributeLabel";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabSubElements);
            this.tabControl1.Controls.Add(this.tabAttributes);
            this.tabControl1.Controls.Add(this.tabAbout);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabSubElements
            // 
            this.tabSubElements.Controls.Add(this.cbGenerateLabelForSubElements);
            this.tabSubElements.Controls.Add(this.chkGenerateSubElements);
            this.tabSubElements.Controls.Add(this.cbSubElementsPosition);
            this.tabSubElements.Controls.Add(this.label8);
            this.tabSubElements.Controls.Add(this.cbSubElementsLabelPosition);
            this.tabSubElements.Controls.Add(this.label9);
            resources.ApplyResources(this.tabSubElements, "tabSubElements");
            this.tabSubElements.Name = "tabSubElements";
            this.tabSubElements.UseVisualStyleBackColor = true;
            // 
            // tabAttributes
            // 
            this.tabAttributes.Controls.Add(this.label7);
            this.tabAttributes.Controls.Add(this.label11);
            this.tabAttributes.Controls.Add(this.cbAttributesLabelPosition);
            this.tabAttributes.Controls.Add(this.chkGenerateAttributeLabel);
            this.tabAttributes.Controls.Add(this.cbAttributePos);
            resources.ApplyResources(this.tabAttributes, "tabAttributes");
            this.tabAttributes.Name = "tabAttributes";
            this.tabAttributes.UseVisualStyleBackColor = true;
            // 
            // tabAbout
            // 
            this.tabAbout.Controls.Add(this.txtModelerVersion);
            this.tabAbout.Controls.Add(this.txtCopyright);
            this.tabAbout.Controls.Add(this.txtCompany);
            this.tabAbout.Controls.Add(this.label13);
            this.tabAbout.Controls.Add(this.panel3);
            this.tabAbout.Controls.Add(this.panel1);
            this.tabAbout.Controls.Add(this.pictureBox1);
            this.tabAbout.Controls.Add(this.txtPIAFVersion);
            this.tabAbout.Controls.Add(this.txtPISDKVersion);
            resources.ApplyResources(this.tabAbout, "tabAbout");
            this.tabAbout.Name = "tabAbout";
            this.tabAbout.UseVisualStyleBackColor = true;
            // 
            // txtModelerVersion
            // 
            resources.ApplyResources(this.txtModelerVersion, "txtModelerVersion");
            this.txtModelerVersion.Name = "txtModelerVersion";
            // 
            // txtCopyright
            // 
            resources.ApplyResources(this.txtCopyright, "txtCopyright");
            this.txtCopyright.Name = "txtCopyright";
            // 
            // txtCompany
            // 
            resources.ApplyResources(this.txtCompany, "txtCompany");
            this.txtCompany.Name = "txtCompany";
            // 
            // label13
            // 
            resources.ApplyResources(this.label13, "label13");
            this.label13.Name = "label13";
            // 
            // panel3
            // 
            this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Name = "panel3";
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.panel2);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // txtPIAFVersion
            // 
            resources.ApplyResources(this.txtPIAFVersion, "txtPIAFVersion");
            this.txtPIAFVersion.Name = "txtPIAFVersion";
            // 
            // txtPISDKVersion
            // 
            resources.ApplyResources(this.txtPISDKVersion, "txtPISDKVersion");
            this.txtPISDKVersion.Name = "txtPISDKVersion";
            // 
            // Preferences
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.helpProvider1.SetHelpKeyword(this, resources.GetString("$this.HelpKeyword"));
            this.helpProvider1.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
            this.Name = "Preferences";
            this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.Preferences_Load);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.Preferences_HelpRequested);
            this.Controls.SetChildIndex(this.btnOK, 0);
            this.Controls.SetChildIndex(this.btnHelp, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.tabControl1, 0);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabSubElements.ResumeLayout(false);
            this.tabSubElements.PerformLayout();
            this.tabAttributes.ResumeLayout(false);
            this.tabAttributes.PerformLayout();
            this.tabAbout.ResumeLayout(false);
            this.tabAbout.PerformLayout();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Executed when the user clicks the OK button
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
            // Each combo's displayed text is turned back into its stored form by GetPosString, the
            // reverse of the translation used when loading.
            mConnect.AppSet.AttributePosition = mConnect.GetPosString(cbAttributePos.SelectedItem.ToString());
            mConnect.AppSet.AttributeLabelPosition = mConnect.GetPosString(cbAttributesLabelPosition.SelectedItem.ToString());
            mConnect.AppSet.GenerateSubElements = chkGenerateSubElements.Checked;
            mConnect.AppSet.LabelForSubElements = cbGenerateLabelForSubElements.Checked;
            mConnect.AppSet.SubElementPosition = mConnect.GetPosString(cbSubElementsPosition.SelectedItem.ToString());
            mConnect.AppSet.SubElementLabelPosition = mConnect.GetPosString(cbSubElementsLabelPosition.SelectedItem.ToString());
            mConnect.AppSet.LabelForAttributes = chkGenerateAttributeLabel.Checked;
            // Persists only after all seven values are assigned, so an exception in an earlier
            // line skips saving.
            mConnect.AppSet.SaveSettings();			
		}

		/// <summary>
		/// Executed when the dialog is loaded
		/// </summary>
		private void Preferences_Load(object sender, EventArgs e)
		{
			// Must run before SetDialogPreferences, because selecting a saved value needs the
			// items already loaded.
			LoadPosComboBoxes();
			SetDialogPreferences();

            Assembly thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The += keeps the label's resource text as a prefix, so a label text T becomes T, a
            // space, and the four-part version such as 2.1.0.5.
            txtModelerVersion.Text += " " + thisAssembly.GetName().Version.ToString();

            AssemblyCompanyAttribute attribCom = (AssemblyCompanyAttribute)thisAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true)[0];
            txtCompany.Text = attribCom.Company;
            AssemblyCopyrightAttribute attribCopy =
                (AssemblyCopyrightAttribute)thisAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true)[0];
            txtCopyright.Text = attribCopy.Copyright;

            // The AF SDK version comes from AFModelerMenu and is appended in the same way.
            this.txtPIAFVersion.Text += " " + AFModelerMenu.AFSDKVersion();

            // Creates a PI SDK COM object only to read its version; the label gets the version
            // followed by a dot and the build ID.
            PISDK.PISDK piSDK = new PISDK.PISDKClass();
            this.txtPISDKVersion.Text += " " + piSDK.PISDKVersion.Version.ToString() + "." + piSDK.PISDKVersion.BuildID;

		}

        /// <summary>
        /// The Help button and the form's HelpRequested event call ShowHelp with identical
        /// arguments, so both open the same help through helpProvider1.
        /// </summary>
        private void btnHelp_Click(object sender, EventArgs e)
        {
            OSIsoft.PB.Utilities.Help.ShowHelp(this, this.helpProvider1, true, true, false);
        }

        private void Preferences_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            OSIsoft.PB.Utilities.Help.ShowHelp(this, this.helpProvider1, true, true, false);
        }

		private void txtCopyright_Click(object sender, EventArgs e)
		{
		
		}

	}
}
