// Working replacement for the AF SDK UI (OSIsoft.AF.UI): element and attribute search dialogs (name filter with * wildcards).
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF.UI
{
    /// <summary>Searches the database's elements (all levels, or those below RootElement) by name.</summary>
    public class ElementSearchDialog : Form
    {
        public TextBox txtFilter;
        public Button btnSearch, btnOK, btnCancel;
        public ListBox lstResults = new ListBox { Name = "lstResults", IntegralHeight = false };

        public ElementSearchDialog()
        {
            UIHelp.Dialog(this, "Element Search", lstResults, UIHelp.SearchRow(out txtFilter, out btnSearch), out btnOK, out btnCancel);
            MultiSelect = false;
            btnSearch.Click += (s, e) => Search();
            btnOK.Click += (s, e) => { Elements.Clear(); Elements.AddRange(UIHelp.Selected<AFElement>(lstResults)); };
            lstResults.DoubleClick += (s, e) => btnOK.PerformClick();
        }

        private AFDatabase mDatabase;
        public AFElement RootElement { get; set; }
        public AFNamedCollectionList<AFElement> Elements { get; } = new AFNamedCollectionList<AFElement>();

        public bool MultiSelect
        {
            get { return lstResults.SelectionMode == SelectionMode.MultiExtended; }
            set { lstResults.SelectionMode = value ? SelectionMode.MultiExtended : SelectionMode.One; }
        }

        public DialogResult ShowDialog(AFDatabase database)
        {
            mDatabase = database;
            return ShowDialog();
        }

        private void Search()
        {
            lstResults.Items.Clear();
            IEnumerable<AFElement> roots = RootElement != null ? RootElement.Elements : mDatabase != null ? mDatabase.Elements : null;
            if (roots == null) return;
            foreach (AFElement e in UIHelp.All(roots))
                if (UIHelp.Like(e.Name, txtFilter.Text)) lstResults.Items.Add(new UIHelp.Item(e, e.GetPath()));
        }
    }

    /// <summary>Searches the attributes of every element of the database by name.</summary>
    public class AttributeSearchDialog : Form
    {
        public TextBox txtFilter;
        public Button btnSearch, btnOK, btnCancel;
        public ListBox lstResults = new ListBox { Name = "lstResults", IntegralHeight = false };

        public AttributeSearchDialog()
        {
            UIHelp.Dialog(this, "Attribute Search", lstResults, UIHelp.SearchRow(out txtFilter, out btnSearch), out btnOK, out btnCancel);
            MultiSelect = false;
            btnSearch.Click += (s, e) => Search();
            btnOK.Click += (s, e) => { Attributes.Clear(); Attributes.AddRange(UIHelp.Selected<AFAttribute>(lstResults)); };
            lstResults.DoubleClick += (s, e) => btnOK.PerformClick();
        }

        public AFDatabase Database { get; set; }
        public AFNamedCollectionList<AFAttribute> Attributes { get; } = new AFNamedCollectionList<AFAttribute>();

        public bool MultiSelect
        {
            get { return lstResults.SelectionMode == SelectionMode.MultiExtended; }
            set { lstResults.SelectionMode = value ? SelectionMode.MultiExtended : SelectionMode.One; }
        }

        private void Search()
        {
            lstResults.Items.Clear();
            if (Database == null) return;
            foreach (AFElement e in UIHelp.All(Database.Elements))
                foreach (AFAttribute a in e.Attributes)
                    if (UIHelp.Like(a.Name, txtFilter.Text)) lstResults.Items.Add(new UIHelp.Item(a, a.GetPath()));
        }
    }
}
