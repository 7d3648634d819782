// Working replacement for the AF SDK UI (OSIsoft.AF.UI): element and attribute search dialogs (name filter with * wildcards).
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF.UI
{
    /// <summary>A search dialog: a name filter, a Search button filling the result list, OK taking what is picked.</summary>
    public abstract class AFSearchDialog<T> : Form where T : AFObject
    {
        public TextBox txtFilter;
        public Button btnSearch, btnOK, btnCancel;
        public ListBox lstResults = new ListBox { Name = "lstResults", IntegralHeight = false };
        private readonly AFNamedCollectionList<T> mPicked = new AFNamedCollectionList<T>();

        protected AFSearchDialog(string caption)
        {
            UIHelp.Dialog(this, caption, lstResults, UIHelp.SearchRow(out txtFilter, out btnSearch), out btnOK, out btnCancel);
            MultiSelect = false;
            btnSearch.Click += (s, e) =>
            {
                lstResults.Items.Clear();
                foreach (T found in Search())
                    if (UIHelp.Like(found.Name, txtFilter.Text)) lstResults.Items.Add(new UIHelp.Item(found, found.GetPath()));
            };
            btnOK.Click += (s, e) => { mPicked.Clear(); mPicked.AddRange(UIHelp.Selected<T>(lstResults)); };
            lstResults.DoubleClick += (s, e) => btnOK.PerformClick();
        }

        protected AFNamedCollectionList<T> Picked => mPicked;

        public bool MultiSelect
        {
            get { return lstResults.SelectionMode == SelectionMode.MultiExtended; }
            set { lstResults.SelectionMode = value ? SelectionMode.MultiExtended : SelectionMode.One; }
        }

        /// <summary>The objects the filter is applied to.</summary>
        protected abstract IEnumerable<T> Search();
    }

    /// <summary>Searches the database's elements (all levels, or those below RootElement) by name.</summary>
    public class ElementSearchDialog : AFSearchDialog<AFElement>
    {
        private AFDatabase mDatabase;

        public ElementSearchDialog() : base("Element Search") { }

        public AFElement RootElement { get; set; }
        public AFNamedCollectionList<AFElement> Elements => Picked;

        public DialogResult ShowDialog(AFDatabase database)
        {
            mDatabase = database;
            return ShowDialog();
        }

        protected override IEnumerable<AFElement> Search()
        {
            IEnumerable<AFElement> roots = RootElement != null ? RootElement.Elements : mDatabase != null ? mDatabase.Elements : null;
            return roots == null ? new AFElement[0] : UIHelp.All(roots);
        }
    }

    /// <summary>Searches the attributes of every element of the database by name.</summary>
    public class AttributeSearchDialog : AFSearchDialog<AFAttribute>
    {
        public AttributeSearchDialog() : base("Attribute Search") { }

        public AFDatabase Database { get; set; }
        public AFNamedCollectionList<AFAttribute> Attributes => Picked;

        protected override IEnumerable<AFAttribute> Search()
        {
            if (Database == null) yield break;
            foreach (AFElement e in UIHelp.All(Database.Elements))
                foreach (AFAttribute a in e.Attributes)
                    yield return a;
        }
    }
}
