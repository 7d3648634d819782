// Working replacement for the AF SDK UI (OSIsoft.AF.UI): pickers, tree view, menu, property/list dialogs, settings paths and helpers.
using System;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF.UI
{
    public delegate void SelectionChangeEventHandler(object sender, SelectionChangeEventArgs e);

    public class SelectionChangeEventArgs : EventArgs
    {
    }

    /// <summary>Base of the pickers: a drop-down list raising SelectionChange when its choice changes.</summary>
    public abstract class AFPicker : UserControl
    {
        public ComboBox cboItems = new ComboBox { Name = "cboItems", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

        public event SelectionChangeEventHandler SelectionChange;

        protected AFPicker()
        {
            Height = cboItems.Height;
            Controls.Add(cboItems);
            cboItems.SelectedIndexChanged += (s, e) =>
            {
                SelectionChangeEventHandler h = SelectionChange;
                if (h == null) return;
                foreach (SelectionChangeEventHandler d in h.GetInvocationList())
                {
                    try { d(this, new SelectionChangeEventArgs()); }
                    catch (Exception ex) { Trace.WriteLine(ex); }
                }
            };
        }

        protected void Fill(IEnumerable items)
        {
            cboItems.Items.Clear();
            if (items != null)
                foreach (object o in items) cboItems.Items.Add(o);
        }

        /// <summary>
        /// These flags are only stored here and change nothing on screen, since the picker is a
        /// bare drop-down; the AF UI pickers use them to show or enable their toolbar buttons.
        /// </summary>
        public bool EnableDelete { get; set; }
        public bool EnableEnd { get; set; }
        public bool EnableNavigation { get; set; }
        public bool EnableNew { get; set; }
        public bool EnableNext { get; set; }
        public bool EnablePrevious { get; set; }
        public bool EnableProperties { get; set; }
        public bool ShowBegin { get; set; }
        public bool ShowDelete { get; set; }
        public bool ShowEnd { get; set; }
        public bool ShowFind { get; set; }
        public bool ShowNavigation { get; set; }
        public bool ShowNew { get; set; }
        public bool ShowNext { get; set; }
        public bool ShowPrevious { get; set; }
    }

    /// <summary>Lists the known PI Systems; starts on the default one.</summary>
    public class PISystemPicker : AFPicker
    {
        public PISystemPicker()
        {
            PISystems = new PISystems();
            Fill(PISystems);
            PISystem = PISystems.DefaultPISystem;
        }

        public PISystems PISystems { get; private set; }

        public PISystem PISystem
        {
            get { return cboItems.SelectedItem as PISystem; }
            set { cboItems.SelectedItem = value; }
        }
    }

    /// <summary>Lists a PI System's databases; follows its SystemPicker and starts on the default database.</summary>
    public class AFDatabasePicker : AFPicker
    {
        private PISystem mSystem;
        private PISystemPicker mSystemPicker;

        public PISystemPicker SystemPicker
        {
            get { return mSystemPicker; }
            set
            {
                if (mSystemPicker != null) mSystemPicker.SelectionChange -= OnSystemChange;
                mSystemPicker = value;
                if (value == null) return;
                value.SelectionChange += OnSystemChange;
                PISystem = value.PISystem;
            }
        }

        private void OnSystemChange(object sender, SelectionChangeEventArgs e)
        {
            PISystem = mSystemPicker.PISystem;
        }

        public PISystem PISystem
        {
            get { return mSystem; }
            set
            {
                if (value == mSystem) return;
                mSystem = value;
                Fill(value == null ? null : value.Databases);
                AFDatabase = value == null ? null : value.Databases.DefaultDatabase;
            }
        }

        public AFDatabase AFDatabase
        {
            get { return cboItems.SelectedItem as AFDatabase; }
            set
            {
                if (value != null) PISystem = value.PISystem;
                cboItems.SelectedItem = value;
            }
        }
    }

    /// <summary>A tree of AF objects: the items of AFRoot, elements with their sub-elements.</summary>
    public class AFTreeView : TreeView
    {
        private object mRoot;
        private object mSelection;

        public object AFRoot
        {
            get { return mRoot; }
            set
            {
                mRoot = value;
                mSelection = null;
                BeginUpdate();
                Nodes.Clear();
                IEnumerable items = value as IEnumerable ?? (value == null ? new object[0] : new[] { value });
                foreach (object o in items) Add(Nodes, o);
                EndUpdate();
            }
        }

        private static void Add(TreeNodeCollection nodes, object o)
        {
            TreeNode n = nodes.Add(o.ToString());
            n.Tag = o;
            AFObject afo = o as AFObject;
            if (afo != null) n.ToolTipText = afo.Description;
            AFElement e = o as AFElement;
            if (e != null)
                foreach (AFElement c in e.Elements) Add(n.Nodes, c);
        }

        /// <summary>The object of the node last selected; Mono's TreeView loses SelectedNode when its dialog closes.</summary>
        public object AFSelection
        {
            get { return mSelection; }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            mSelection = e.Node == null ? null : e.Node.Tag;
            base.OnAfterSelect(e);
        }

        /// <summary>Selects and shows the node of obj; null if obj is not in the tree.</summary>
        public TreeNode AFSelect(object obj, object parentObj, string path)
        {
            TreeNode n = Find(Nodes, obj);
            if (n != null)
            {
                SelectedNode = n;
                n.EnsureVisible();
            }
            return n;
        }

        private static TreeNode Find(TreeNodeCollection nodes, object obj)
        {
            foreach (TreeNode n in nodes)
            {
                TreeNode r = Equals(n.Tag, obj) ? n : Find(n.Nodes, obj);
                if (r != null) return r;
            }
            return null;
        }
    }

    /// <summary>Context menu of the AF controls.</summary>
    public class AFMenu : ContextMenuStrip
    {
        public enum MenuCommand { None }
    }

    /// <summary>Registry paths (under HKCU, or HKLM for the install) of the AF and PI client settings.</summary>
    public static class UserSettings
    {
        public const string AFCommonRegPath = @"Software\PISystem\AF Client";
        public const string PICommonRegPath = @"Software\PISystem\PI-SDK";
    }

    public static class AFHelper
    {
        /// <summary>True for an AF object that is not deleted.</summary>
        public static bool AFValid(object obj)
        {
            AFObject o = obj as AFObject;
            return o != null && !o.IsDeleted;
        }

        /// <summary>The database the object is (in).</summary>
        public static AFDatabase GetDatabase(AFObject obj)
        {
            return obj as AFDatabase ?? (obj == null ? null : obj.Database);
        }
    }

    public static class AFOperations
    {
        /// <summary>Modal dialog with a property grid on obj.</summary>
        public static DialogResult ShowProperties(IWin32Window owner, object obj, object context, string pageName, object page, bool readOnly, AFIdentity identity)
        {
            // Unlike the AF property dialog, this stub shows a plain PropertyGrid and ignores
            // context, pageName, page, readOnly and identity, so the grid stays editable even when
            // readOnly is true.
            using (Form f = new Form())
            {
                Button ok, cancel;
                PropertyGrid grid = new PropertyGrid { Name = "propertyGrid", SelectedObject = obj };
                UIHelp.Dialog(f, obj + " Properties", grid, null, out ok, out cancel);
                return f.ShowDialog(owner);
            }
        }

        /// <summary>Modal list of obj's items (or obj itself); OK puts the picked one in selection.</summary>
        public static DialogResult ShowList(IWin32Window owner, string title, object obj, object context, string pageName, object page, bool readOnly, ref object selection)
        {
            using (Form f = new Form())
            {
                Button ok, cancel;
                ListBox list = new ListBox { Name = "lstItems", IntegralHeight = false };
                IEnumerable items = obj as IEnumerable;
                if (items == null || obj is string) items = obj == null ? new object[0] : new[] { obj };
                foreach (object o in items) list.Items.Add(o);
                if (selection != null) list.SelectedItem = selection;
                UIHelp.Dialog(f, title, list, null, out ok, out cancel);
                DialogResult r = f.ShowDialog(owner);
                if (r == DialogResult.OK) selection = list.SelectedItem;
                return r;
            }
        }
    }
}
