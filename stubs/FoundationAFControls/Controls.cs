// Working replacement for ProcessBook's FoundationAFControls: the AF Browser element tree, the AF Property attribute list, their event types and IAFDBConnect.
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using OSIsoft.PB.FoundationAFControls.ActiveXBaseControl;

namespace OSIsoft.PB.FoundationAFControls.ActiveXBaseControl
{
    /// <summary>Events of ctlBrowserView (src names it through this namespace).</summary>
    public delegate void AFCtlEventHandler(object sender, AFCtlEventArgs e);
}

namespace ActiveXBaseControl
{
    /// <summary>Event of ctlPropertyView (src writes ActiveXBaseControl.AFCtlEventHandler where only the types of
    /// OSIsoft.PB.FoundationAFControls are in scope, which only a top-level ActiveXBaseControl resolves).</summary>
    public delegate void AFCtlEventHandler(object sender, OSIsoft.PB.FoundationAFControls.AFCtlEventArgs e);
}

namespace OSIsoft.PB.FoundationAFControls
{
    public class AFCtlEventArgs : EventArgs
    {
        public AFCtlEventArgs(AFObject obj) { afObject = obj; }
        public AFObject afObject { get; private set; }

        /// <summary>Calls each handler; an exception in one does not escape.</summary>
        internal static void Raise(Delegate h, object sender, AFObject obj)
        {
            if (h == null) return;
            foreach (Delegate d in h.GetInvocationList())
            {
                try { d.DynamicInvoke(sender, new AFCtlEventArgs(obj)); }
                catch (Exception ex) { Trace.WriteLine(ex.InnerException ?? ex); }
            }
        }
    }

    /// <summary>What the AF controls ask of the add-in that hosts them.</summary>
    public interface IAFDBConnect
    {
        object FindAndSelectObject(AFObject afObject);
        void ShowElement(object element, bool bShowMessageBox);
        PISystem GetPISystem();
        void SetPISystem(PISystem sys);
        AFDatabase GetAFDatabase();
        void SetAFDatabase(AFDatabase db);
    }

    /// <summary>Element tree of a database, with a status line and a Reconnect button.</summary>
    [ProgId("FoundationAFControls.ctlBrowserView")]
    public class ctlBrowserView : UserControl
    {
        public AFTreeView tvElements = new AFTreeView { Name = "tvElements", Dock = DockStyle.Fill, HideSelection = false };
        public Label lblStatus = new Label { Name = "lblStatus", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        public Button btnReconnect = new Button { Name = "btnReconnect", Text = "Reconnect", Dock = DockStyle.Right, Width = 80 };
        private AFDatabase mDatabase;
        private bool mConnected = true, mUpgraded, mDisplayActive = true;

        public event AFCtlEventHandler ElementSelected, ElementDoubleClick, Reconnect;
        public event CancelEventHandler MenuOpening;

        public ctlBrowserView()
        {
            Panel top = new Panel { Dock = DockStyle.Top, Height = 26 };
            top.Controls.Add(lblStatus);
            top.Controls.Add(btnReconnect);
            Controls.Add(tvElements);
            Controls.Add(top);
            tvElements.ContextMenuStrip = new AFMenu();
            tvElements.ContextMenuStrip.Items.Add("Reconnect", null, (s, e) => AFCtlEventArgs.Raise(Reconnect, this, null));
            tvElements.ContextMenuStrip.Opening += (s, e) => { if (MenuOpening != null) MenuOpening(this, e); };
            tvElements.AfterSelect += (s, e) => AFCtlEventArgs.Raise(ElementSelected, this, e.Node.Tag as AFObject);
            tvElements.DoubleClick += (s, e) =>
            {
                if (tvElements.SelectedNode != null) AFCtlEventArgs.Raise(ElementDoubleClick, this, tvElements.SelectedNode.Tag as AFObject);
            };
            btnReconnect.Click += (s, e) => AFCtlEventArgs.Raise(Reconnect, this, null);
            UpdateStatus();
        }

        /// <summary>The add-in; asked for its PI System and database when the control is shown without one.</summary>
        public IAFDBConnect Connect { get; set; }

        public PISystem afSystem
        {
            get { return mDatabase != null ? mDatabase.PISystem : Connect != null ? Connect.GetPISystem() : null; }
        }

        public AFDatabase Database
        {
            get { return mDatabase; }
            set
            {
                mDatabase = value;
                tvElements.AFRoot = value == null ? null : value.Elements;
                UpdateStatus();
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && mDatabase == null && Connect != null && Connect.GetPISystem() != null)
                Database = Connect.GetAFDatabase();
        }

        public void SetUpgraded(bool upgraded) { mUpgraded = upgraded; UpdateStatus(); }
        public void SetDisplayActive(bool active) { mDisplayActive = active; UpdateStatus(); }
        public void ConnectStatus(bool status) { mConnected = status; UpdateStatus(); }

        private void UpdateStatus()
        {
            lblStatus.Text = !mConnected || mDatabase == null ? "Not connected" :
                mDatabase.GetPath() + (mUpgraded ? " (display upgraded)" : "") + (mDisplayActive ? "" : " (no active display)");
        }
    }

    /// <summary>List of the attributes set in afObject with their values.</summary>
    [ProgId("FoundationAFControls.ctlPropertyView")]
    public class ctlPropertyView : UserControl
    {
        public ListView lvAttributes = new ListView { Name = "lvAttributes", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private object mObject;

        public event global::ActiveXBaseControl.AFCtlEventHandler ItemDoubleClick;

        public ctlPropertyView()
        {
            lvAttributes.Columns.Add("Name", 140);
            lvAttributes.Columns.Add("Value", 140);
            lvAttributes.Columns.Add("Description", 200);
            Controls.Add(lvAttributes);
            lvAttributes.DoubleClick += (s, e) =>
            {
                if (lvAttributes.SelectedItems.Count > 0) AFCtlEventArgs.Raise(ItemDoubleClick, this, lvAttributes.SelectedItems[0].Tag as AFObject);
            };
        }

        /// <summary>The attributes to list (a collection of AFAttribute).</summary>
        public object afObject
        {
            get { return mObject; }
            set
            {
                mObject = value;
                lvAttributes.BeginUpdate();
                lvAttributes.Items.Clear();
                IEnumerable items = value as IEnumerable;
                if (items != null)
                    foreach (AFAttribute a in items)
                    {
                        string v;
                        try { AFValue av = a.GetValue(); v = av + (av.UOM != null ? " " + av.UOM : ""); }
                        catch (Exception ex) { v = ex.Message; }
                        lvAttributes.Items.Add(new ListViewItem(new[] { a.Name, v, a.Description }) { Tag = a });
                    }
                lvAttributes.EndUpdate();
            }
        }

        public void SetViewFocus()
        {
            lvAttributes.Focus();
        }
    }
}
