// Working replacement for ProcessBook's FoundationAFControls (AFEditor): the element and attribute pickers of the display context menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using OSIsoft.AF.UnitsOfMeasure;
using OSIsoft.PB.FoundationAFControls;

namespace FoundationAFControls.AFEditor
{
    /// <summary>Picks an element of the database, leaving out the excluded ones when asked.</summary>
    public class frmElementsDlg : Form
    {
        public CheckBox chkUnassignedOnly = new CheckBox { Name = "chkUnassignedOnly", Text = "Show unassigned elements only" };
        public CheckBox chkHideSubElements = new CheckBox { Name = "chkHideSubElements", Text = "Hide sub-elements" };
        public ListBox lstElements = new ListBox { Name = "lstElements", IntegralHeight = false };
        public Button btnOK, btnCancel;
        private readonly IAFDBConnect mConnect;
        private IDictionary mExcluded;

        public frmElementsDlg(IAFDBConnect connect)
        {
            mConnect = connect;
            UIHelp.Dialog(this, "Elements", lstElements, UIHelp.Row(30, chkUnassignedOnly, chkHideSubElements), out btnOK, out btnCancel);
            chkUnassignedOnly.CheckedChanged += (s, e) => { if (Visible) Fill(); };
            chkHideSubElements.CheckedChanged += (s, e) => { if (Visible) Fill(); };
            lstElements.DoubleClick += (s, e) => btnOK.PerformClick();
            Load += (s, e) => Fill();
        }

        public AFDatabase Database { get; set; }

        public bool ShowUnassignedElementsOnly
        {
            get { return chkUnassignedOnly.Checked; }
            set { chkUnassignedOnly.Checked = value; }
        }

        public bool HideSubElements
        {
            get { return chkHideSubElements.Checked; }
            set { chkHideSubElements.Checked = value; }
        }

        /// <summary>Elements (the keys) left out when ShowUnassignedElementsOnly is on.</summary>
        public void SetExcludedElementsList(IDictionary excluded)
        {
            mExcluded = excluded;
        }

        public DialogResult ShowDialog(string caption)
        {
            Text = caption;
            return ShowDialog();
        }

        /// <summary>The picked AFElement, or null.</summary>
        public object GetSelection()
        {
            UIHelp.Item i = lstElements.SelectedItem as UIHelp.Item;
            return i == null ? null : i.Obj;
        }

        private void Fill()
        {
            lstElements.Items.Clear();
            if (Database == null && mConnect != null) Database = mConnect.GetAFDatabase();
            if (Database == null) return;
            int skip = Database.GetPath().Length + 1;
            foreach (AFElement e in HideSubElements ? Database.Elements : UIHelp.All(Database.Elements))
                if (!ShowUnassignedElementsOnly || mExcluded == null || !mExcluded.Contains(e))
                    lstElements.Items.Add(new UIHelp.Item(e, e.GetPath().Substring(skip)));
        }
    }

    /// <summary>Picks an attribute (by name) of the listed elements, what to add for it, its unit and position.</summary>
    public class frmAddAttributeValue : Form
    {
        public CheckBox chkAttribute = new CheckBox { Name = "chkAttribute", Text = "Attribute value" };
        public CheckBox chkAttributeNameLabel = new CheckBox { Name = "chkAttributeNameLabel", Text = "With name label" };
        public CheckBox chkNameLabel = new CheckBox { Name = "chkNameLabel", Text = "Element name label" };
        public CheckBox chkDescriptionLabel = new CheckBox { Name = "chkDescriptionLabel", Text = "Element description label" };
        public ComboBox cboUOM = new ComboBox { Name = "cboUOM", DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox cboPosition = new ComboBox { Name = "cboPosition", DropDownStyle = ComboBoxStyle.DropDownList };
        public ListBox lstAttributes = new ListBox { Name = "lstAttributes", IntegralHeight = false, Sorted = true };
        public Button btnOK, btnCancel;
        private IDictionary mElements;

        public frmAddAttributeValue(IAFDBConnect connect)
        {
            FlowLayoutPanel top = UIHelp.Row(96, chkAttribute, chkAttributeNameLabel, new Label { Text = "Unit:" }, cboUOM,
                chkNameLabel, chkDescriptionLabel, new Label { Text = "Position:" }, cboPosition);
            top.SetFlowBreak(cboUOM, true);
            top.SetFlowBreak(chkDescriptionLabel, true);
            UIHelp.Dialog(this, "Add Attribute", lstAttributes, top, out btnOK, out btnCancel);
            chkAttribute.CheckedChanged += (s, e) =>
            {
                lstAttributes.Enabled = cboUOM.Enabled = chkAttributeNameLabel.Enabled = chkAttribute.Checked;
                chkNameLabel.Enabled = chkDescriptionLabel.Enabled = !chkAttribute.Checked;
            };
            lstAttributes.SelectedIndexChanged += (s, e) => FillUOMs();
        }

        /// <summary>Elements (the keys) whose attributes are offered.</summary>
        public IDictionary ElementList
        {
            get { return mElements; }
            set
            {
                mElements = value;
                lstAttributes.Items.Clear();
                if (value == null) return;
                foreach (string n in Elements().SelectMany(e => e.Attributes).Select(a => a.Name).Distinct(StringComparer.OrdinalIgnoreCase))
                    lstAttributes.Items.Add(n);
            }
        }

        private IEnumerable<AFElement> Elements()
        {
            return mElements == null ? Enumerable.Empty<AFElement>() : mElements.Keys.OfType<AFElement>();
        }

        public bool AttributeChecked { get { return chkAttribute.Checked; } set { chkAttribute.Checked = value; } }
        public bool AttributeNameLabel { get { return chkAttributeNameLabel.Checked; } set { chkAttributeNameLabel.Checked = value; } }
        public bool NameLabelChecked { get { return chkNameLabel.Checked; } set { chkNameLabel.Checked = value; } }
        public bool DescriptionLabelChecked { get { return chkDescriptionLabel.Checked; } set { chkDescriptionLabel.Checked = value; } }

        public ComboBox PositionComboBox { get { return cboPosition; } }

        public string Position
        {
            get { return cboPosition.SelectedItem as string ?? string.Empty; }
            set { cboPosition.SelectedItem = value; }
        }

        /// <summary>Name of the picked attribute.</summary>
        public string SelectionText
        {
            get { return lstAttributes.SelectedItem as string ?? string.Empty; }
        }

        /// <summary>The unit picked for the attribute of that name; null for its own unit.</summary>
        public UOM GetSelectedUOM(string attributeName)
        {
            return string.Equals(attributeName, SelectionText, StringComparison.OrdinalIgnoreCase) ? cboUOM.SelectedItem as UOM : null;
        }

        private void FillUOMs()
        {
            cboUOM.Items.Clear();
            cboUOM.Items.Add("(default)");
            AFAttribute a = Elements().Select(e => e.Attributes[SelectionText]).FirstOrDefault(x => x != null);
            if (a != null && a.SourceUOM != null) cboUOM.Items.Add(a.SourceUOM);
            cboUOM.SelectedIndex = 0;
        }
    }
}
