// Working replacement for the AF SDK UI (OSIsoft.AF.UI): shared layout and search helpers of the dialogs here and in FoundationAFControls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF.UI
{
    internal static class UIHelp
    {
        /// <summary>A list entry: the object and the text shown for it.</summary>
        internal class Item
        {
            internal object Obj;
            internal string Text;
            internal Item(object obj, string text) { Obj = obj; Text = text; }
            public override string ToString() { return Text; }
        }

        /// <summary>Lays out a dialog: the filling control, an optional top row, OK/Cancel at the bottom.</summary>
        internal static void Dialog(Form f, string text, Control fill, Control top, out Button ok, out Button cancel)
        {
            f.Text = text;
            f.Size = new Size(460, 420);
            f.StartPosition = FormStartPosition.CenterParent;
            f.MinimizeBox = f.MaximizeBox = false;
            f.ShowInTaskbar = false;
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK };
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(ok);
            fill.Dock = DockStyle.Fill;
            f.Controls.Add(fill);
            if (top != null)
            {
                top.Dock = DockStyle.Top;
                f.Controls.Add(top);
            }
            f.Controls.Add(bottom);
            f.AcceptButton = ok;
            f.CancelButton = cancel;
        }

        /// <summary>A top row holding the given controls left to right.</summary>
        internal static FlowLayoutPanel Row(int height, params Control[] controls)
        {
            FlowLayoutPanel p = new FlowLayoutPanel { Height = height };
            foreach (Control c in controls)
            {
                if (c is Label || c is CheckBox) c.AutoSize = true;
                if (c is Label) c.Padding = new Padding(0, 5, 0, 0);
                p.Controls.Add(c);
            }
            return p;
        }

        /// <summary>The name filter row of the search dialogs.</summary>
        internal static Control SearchRow(out TextBox filter, out Button search)
        {
            filter = new TextBox { Name = "txtFilter", Text = "*", Width = 250 };
            search = new Button { Name = "btnSearch", Text = "Search" };
            return Row(32, new Label { Text = "Name:" }, filter, search);
        }

        /// <summary>True if name matches the filter, where * stands for any text and ? for one character.</summary>
        internal static bool Like(string name, string filter)
        {
            if (string.IsNullOrEmpty(filter)) filter = "*";
            string re = "^" + Regex.Escape(filter.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(name ?? string.Empty, re, RegexOptions.IgnoreCase);
        }

        /// <summary>The given elements and all their sub-elements, depth first.</summary>
        internal static IEnumerable<AFElement> All(IEnumerable<AFElement> roots)
        {
            foreach (AFElement e in roots)
            {
                yield return e;
                foreach (AFElement c in All(e.Elements)) yield return c;
            }
        }

        /// <summary>The selected entries' objects of a list box.</summary>
        internal static List<T> Selected<T>(ListBox list) where T : class
        {
            List<T> r = new List<T>();
            foreach (object o in list.SelectedItems)
            {
                Item i = o as Item;
                if (i != null && i.Obj is T) r.Add((T)i.Obj);
            }
            return r;
        }
    }
}
