/*
 * Shows a dialog that lets the user choose a new type for a ProcessBook symbol from twelve radio
 * buttons, with a preview bitmap for the current choice. The constructor builds the controls and
 * then calls DefaultForm, which checks the button and loads the image for the symbol's current
 * type. Only after that does EstablishEvents attach the CheckedChanged handlers, so the initial
 * selection does not trigger a preview update. After that, each newly checked button calls
 * UpdatePreview, which swaps the preview image and writes the chosen type into newSymType. The
 * caller reads that value through SymType.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;

using PBTrend = PBObjLib.Trend;
using OSIsoft.AF.Time;
using OSIsoft.AF.PI;

namespace OSIsoft.AFModeler
{
    //****************************************************************
    // Form to change symbol type
    //****************************************************************
    internal class DefineElementSymbol : BaseForm
	{
        /// <summary>
        /// The symbol passed in by the caller. Its current Type seeds the initial selection and is
        /// the fallback type in UpdatePreview.
        /// </summary>
        PBObjLib.Symbol mSym = null;
        /// <summary>
        /// The type the user has chosen so far, returned by SymType. UpdatePreview writes to it
        /// directly, because the field is passed as its out argument.
        /// </summary>
        PBObjLib.pbSYMBOLTYPE newSymType;

		//--------------------------------------------------------
		public DefineElementSymbol(Connect connect, PBObjLib.Symbol sym, OSIsoft.AF.Asset.AFElement element) : base(connect)
		{
            // Registers this instance by type name; Dispose makes the matching
            // TrackMemoryRemoveInstance call.
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            mConnect = connect;
            mSym = sym;

            // Runs before EstablishEvents, so the Checked assignments inside DefaultForm do not
            // fire CheckedChanged.
            DefaultForm(sym, element);

            EstablishEvents();

		}

        /// <summary>
        /// Guards EstablishEvents so each radio button gets exactly one handler, even if the method
        /// is called again.
        /// </summary>
        bool mbEventsEstablished = false;
        private void EstablishEvents()
        {
            if (mbEventsEstablished == false)
            {
                mbEventsEstablished = true;
                // All twelve buttons share one handler, which uses the sender to tell which button
                // changed.
                this.polygonRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.arcRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.barRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.connectorRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.bitmapRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.ellipseRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.lineRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.compositeRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.polylineRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.rectangleRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.textRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
                this.toolboxRadioButton.CheckedChanged += new EventHandler(CheckedChanged);
            }
        }
        /// <summary>
        /// When sym is null nothing is changed: the designer default (rectangle checked) stays, no
        /// preview image is loaded, and newSymType keeps its default enum value.
        /// </summary>
        private void DefaultForm(PBObjLib.Symbol sym, OSIsoft.AF.Asset.AFElement element)
        {
            if (sym != null)
            {
                // Sets the chosen type to the current type first, so pressing OK without touching
                // anything returns the symbol's existing type.
                newSymType = ((PBObjLib.pbSYMBOLTYPE)sym.Type);
                switch (((PBObjLib.pbSYMBOLTYPE)sym.Type))
                {
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolARC):
                        arcRadioButton.Checked = true;
                        // Each case loads an embedded bitmap resource scoped to this form's type
                        // namespace, using the file name shown.
                        anImage = new System.Drawing.Bitmap(this.GetType(), "arc.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolBAR):
                        barRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "bar.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolBITMAP):
                        bitmapRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "bitmap.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolCONNECTOR):
                        connectorRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "connector.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolELLIPSE):
                        ellipseRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "ellipse.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolLINE):
                        lineRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "line.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolPOLYGON):
                        polygonRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "polygon.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolPOLYLINE):
                        polylineRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "polyline.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolRECTANGLE):
                        rectangleRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "rectangle.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolTOOLBOX):
                        toolboxRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "toolbox.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolTEXT):
                        textRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "text.bmp");
                        break;
                    case (PBObjLib.pbSYMBOLTYPE.pbSymbolCOMPOSITE):
                        compositeRadioButton.Checked = true;
                        anImage = new System.Drawing.Bitmap(this.GetType(), "composite.bmp");
                        break;
                }
                // If the type matched no case, anImage is still null and the picture box is left
                // empty.
                pictureBox1.Image = anImage;
            }
        }

		//--------------------------------------------------------
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed cleanup, including the tracking removal, runs only on an explicit Dispose
			// call and not from a finalizer.
			if( disposing )
			{
                AFUtilities.TrackMemoryRemoveInstance(this.GetType().Name);

                if (components != null) 
				{
					components.Dispose();
				}
                // The preview image is normally the same object shown in pictureBox1, so disposing
                // it here also releases what the picture box displays.
                if (anImage != null)
                    anImage.Dispose();
			}

            base.Dispose(disposing);

            System.GC.SuppressFinalize(this);
		}

		//--------------------------------------------------------
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		//--------------------------------------------------------
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DefineElementSymbol));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.compositeRadioButton = new System.Windows.Forms.RadioButton();
			this.toolboxRadioButton = new System.Windows.Forms.RadioButton();
			this.textRadioButton = new System.Windows.Forms.RadioButton();
			this.rectangleRadioButton = new System.Windows.Forms.RadioButton();
			this.polylineRadioButton = new System.Windows.Forms.RadioButton();
			this.polygonRadioButton = new System.Windows.Forms.RadioButton();
			this.lineRadioButton = new System.Windows.Forms.RadioButton();
			this.ellipseRadioButton = new System.Windows.Forms.RadioButton();
			this.connectorRadioButton = new System.Windows.Forms.RadioButton();
			this.bitmapRadioButton = new System.Windows.Forms.RadioButton();
			this.barRadioButton = new System.Windows.Forms.RadioButton();
			this.arcRadioButton = new System.Windows.Forms.RadioButton();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label1 = new System.Windows.Forms.Label();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
			this.groupBox1.SuspendLayout();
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
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.compositeRadioButton);
			this.groupBox1.Controls.Add(this.toolboxRadioButton);
			this.groupBox1.Controls.Add(this.textRadioButton);
			this.groupBox1.Controls.Add(this.rectangleRadioButton);
			this.groupBox1.Controls.Add(this.polylineRadioButton);
			this.groupBox1.Controls.Add(this.polygonRadioButton);
			this.groupBox1.Controls.Add(this.lineRadioButton);
			this.groupBox1.Controls.Add(this.ellipseRadioButton);
			this.groupBox1.Controls.Add(this.connectorRadioButton);
			this.groupBox1.Controls.Add(this.bitmapRadioButton);
			this.groupBox1.Controls.Add(this.barRadioButton);
			this.groupBox1.Controls.Add(this.arcRadioButton);
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// compositeRadioButton
			// 
			resources.ApplyResources(this.compositeRadioButton, "compositeRadioButton");
			this.compositeRadioButton.Name = "compositeRadioButton";
			// 
			// toolboxRadioButton
			// 
			resources.ApplyResources(this.toolboxRadioButton, "toolboxRadioButton");
			this.toolboxRadioButton.Name = "toolboxRadioButton";
			// 
			// textRadioButton
			// 
			resources.ApplyResources(this.textRadioButton, "textRadioButton");
			this.textRadioButton.Name = "textRadioButton";
			// 
			// rectangleRadioButton
			// 
			this.rectangleRadioButton.Checked = true;
			resources.ApplyResources(this.rectangleRadioButton, "rectangleRadioButton");
			this.rectangleRadioButton.Name = "rectangleRadioButton";
			this.rectangleRadioButton.TabStop = true;
			// 
			// polylineRadioButton
			// 
			resources.ApplyResources(this.polylineRadioButton, "polylineRadioButton");
			this.polylineRadioButton.Name = "polylineRadioButton";
			// 
			// polygonRadioButton
			// 
			resources.ApplyResources(this.polygonRadioButton, "polygonRadioButton");
			this.polygonRadioButton.Name = "polygonRadioButton";
			// 
			// lineRadioButton
			// 
			resources.ApplyResources(this.lineRadioButton, "lineRadioButton");
			this.lineRadioButton.Name = "lineRadioButton";
			// 
			// ellipseRadioButton
			// 
			resources.ApplyResources(this.ellipseRadioButton, "ellipseRadioButton");
			this.ellipseRadioButton.Name = "ellipseRadioButton";
			// 
			// connectorRadioButton
			// 
			resources.ApplyResources(this.connectorRadioButton, "connectorRadioButton");
			this.connectorRadioButton.Name = "connectorRadioButton";
			// 
			// bitmapRadioButton
			// 
			resources.ApplyResources(this.bitmapRadioButton, "bitmapRadioButton");
			this.bitmapRadioButton.Name = "bitmapRadioButton";
			// 
			// barRadioButton
			// 
			resources.ApplyResources(this.barRadioButton, "barRadioButton");
			this.barRadioButton.Name = "barRadioButton";
			// 
			// arcRadioButton
			// 
			resources.ApplyResources(this.arcRadioButton, "arcRadioButton");
			this.arcRadioButton.Name = "arcRadioButton";
			// 
			// pictureBox1
			// 
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// DefineElementSymbol
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.HelpButton = true;
			this.helpProvider1.SetHelpKeyword(this, resources.GetString("$this.HelpKeyword"));
			this.helpProvider1.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
			this.Name = "DefineElementSymbol";
			this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.DefineElementSymbol_HelpRequested);
			this.Controls.SetChildIndex(this.btnOK, 0);
			this.Controls.SetChildIndex(this.btnCancel, 0);
			this.Controls.SetChildIndex(this.groupBox1, 0);
			this.Controls.SetChildIndex(this.pictureBox1, 0);
			this.Controls.SetChildIndex(this.btnHelp, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
			this.groupBox1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
        /// <summary>
        /// Maps the button's Name, as set in InitializeComponent, to a bitmap and a symbol type.
        /// Renaming a button without updating this switch leaves both the image and the type
        /// unchanged.
        /// </summary>
        private void UpdatePreview(RadioButton rb, out PBObjLib.pbSYMBOLTYPE newSymType)
        {
            // Resets the result to the symbol's original type before the switch. Because the
            // bitmap is loaded before the type is assigned in every case, a failed load leaves the
            // result at the original type. For example, if the symbol is a bar and loading
            // "arc.bmp" throws, SymType reports bar.
            newSymType = ((PBObjLib.pbSYMBOLTYPE)mSym.Type);
            try
            {
                switch (rb.Name)
                {
                    case "arcRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "arc.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolARC;
                        break;
                    case "barRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "bar.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolBAR;
                        break;
                    case "bitmapRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "bitmap.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolBITMAP;
                        break;
                    case "connectorRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "connector.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolCONNECTOR;
                        break;
                    case "ellipseRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "ellipse.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolELLIPSE;
                        break;
                    case "lineRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "line.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolLINE;
                        break;
                    case "polygonRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "polygon.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolPOLYGON;
                        break;
                    case "polylineRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "polyline.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolPOLYLINE;
                        break;
                    case "rectangleRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "rectangle.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolRECTANGLE;
                        break;
                    case "textRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "text.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolTEXT;
                        break;
                    case "toolboxRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "toolbox.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolTOOLBOX;
                        break;
                    case "compositeRadioButton":
                        anImage = new System.Drawing.Bitmap(this.GetType(), "composite.bmp");
                        newSymType = PBObjLib.pbSYMBOLTYPE.pbSymbolCOMPOSITE;
                        break;
                }
                // anImage now holds the new bitmap, so the image still in the picture box is the
                // old one and is disposed. When no case matched, anImage is unchanged and equal to
                // the displayed image, so nothing is disposed.
                if (pictureBox1.Image != null && pictureBox1.Image != anImage)
                    pictureBox1.Image.Dispose();
                pictureBox1.Image = anImage;
            }
            catch (Exception ex)
            {
                //ignore
                String msg = ex.Message;
            }
        }

        /// <summary>
        /// CheckedChanged fires for both the button being unchecked and the one being checked. The
        /// Checked test ensures the preview and type update only once per selection.
        /// </summary>
        private void CheckedChanged(object sender, EventArgs e)
        {
            RadioButton radioButton = (RadioButton)sender;
            if (radioButton.Checked)
            {
                // Passes the field itself as the out target, so SymType reflects the new choice
                // immediately.
                this.UpdatePreview(radioButton, out newSymType);
            }
        }

        //--------------------------------------------------------
        private void btnOK_Click(object sender, EventArgs e)
        {
       }
        /// <summary>
        /// The type the caller should apply: the initial symbol type unless the user picked another
        /// button.
        /// </summary>
        public PBObjLib.pbSYMBOLTYPE SymType
        {
            get { return newSymType; }
        }
        //--------------------------------------------------------
        internal bool EnableConnector
        {
            // Lets the caller disable the connector choice. Disabling it after the form is built
            // does not uncheck it if it is already selected.
            get { return this.connectorRadioButton.Enabled; }
            set { this.connectorRadioButton.Enabled = value; }
        }

        internal bool EnableLine
        {
            // Same pattern as EnableConnector, but for the line choice.
            get { return this.lineRadioButton.Enabled; }
            set { this.lineRadioButton.Enabled = value; }
        }
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton bitmapRadioButton;
        private System.Windows.Forms.RadioButton barRadioButton;
        private System.Windows.Forms.RadioButton arcRadioButton;
        private System.Windows.Forms.RadioButton connectorRadioButton;
        private System.Windows.Forms.RadioButton toolboxRadioButton;
        private System.Windows.Forms.RadioButton textRadioButton;
        private System.Windows.Forms.RadioButton rectangleRadioButton;
        private System.Windows.Forms.RadioButton polylineRadioButton;
        private System.Windows.Forms.RadioButton polygonRadioButton;
        private RadioButton lineRadioButton;
        /// <summary>
        /// The most recently loaded preview bitmap, shared by DefaultForm, UpdatePreview and
        /// Dispose.
        /// </summary>
        private System.Drawing.Bitmap anImage;
        private Connect mConnect = null;
        private System.Windows.Forms.RadioButton ellipseRadioButton;
        private System.Windows.Forms.RadioButton compositeRadioButton;
        private System.Windows.Forms.HelpProvider helpProvider1;
        private IContainer components;
        private void btnHelp_Click(object sender, EventArgs e)
        {
            // The Help button and the F1 or title-bar help request both go through the same helper
            // with the same helpProvider1.
            OSIsoft.PB.Utilities.Help.ShowHelp(this, helpProvider1, true, true, false);
        }
        private void DefineElementSymbol_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            OSIsoft.PB.Utilities.Help.ShowHelp(this, helpProvider1, true, true, false);
            // Marks the request handled so it is not passed on to the parent control's help
            // handling.
            hlpevent.Handled = true;
        }
    }



}
