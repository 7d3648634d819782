// Stand-in for ProcessBook's command bars (menus, toolbars, the display context menu) and docked windows.
// The built-in bars carry the ids the add-in looks for; a docked window shows its views' controls in a plain Form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PBObjLib
{
    internal class CommandBarsList : PBList<CommandBarClass>, PBCommandBars
    {
        CommandBarsList(List<CommandBarClass> l) : base(l, b => b.Name) { }
        public PBCommandBar Item(object Index) => At(Index);

        // Bar 1 is the menu bar (File/Edit/Tools popups with the display-state ids and the insert markers
        // 57606, 57642/57857 and 32801), bars 2-11 toolbars, bar 12 the display context menu.
        internal static CommandBarsList BuiltIn()
        {
            PBCommandBarControlClass I(string caption, int id) => new PBCommandBarButtonClass { Caption = caption, Id = id, BuiltIn = true };
            PBCommandBarControlClass P(string caption, int id, params PBCommandBarControlClass[] items) =>
                new CommandBarPopupClass(items) { Caption = caption, Id = id, BuiltIn = true };
            var bars = new List<CommandBarClass>
            {
                new CommandBarClass("Menu Bar", pbBarType.pbBarTypeMenuBar,
                    P("&File", -2147483615, I("&New", 57600), I("&Open...", 57601), I("&Close", 57602), I("&Save", 57603),
                        I("Print Set&up...", 57606), I("&Print...", 57607), I("E&xit", 57665)),
                    P("&Edit", -2147483613, I("&Undo", 57643), I("Cu&t", 57635), I("&Copy", 57634), I("&Paste", 57637),
                        I("Select &All", 57642), I("Lin&ks...", 57857)),
                    P("&View", 1, I("&Toolbars...", 59392)),
                    P("&Tools", -2147483608, I("&Options...", 32801)),
                    P("&Help", 2, I("&About ProcessBook...", 57664)))
            };
            foreach (string name in new[] { "Standard", "Drawing", "Format", "Run", "Arrange", "Symbols", "Layers", "Macros", "Web", "Trend" })
                bars.Add(new CommandBarClass(name, pbBarType.pbBarTypeNormal));
            bars.Add(new CommandBarClass("Display Context", pbBarType.pbBarTypePopup, I("Cu&t", 57635), I("&Copy", 57634), I("&Paste", 57637),
                I("&Delete", 57632), I("P&roperties...", 32840)));
            return new CommandBarsList(bars);
        }
    }
    internal class CommandBarClass : PBCommandBar
    {
        internal readonly ControlsList mControls;
        internal CommandBarClass(string name, pbBarType type, params PBCommandBarControlClass[] controls)
        {
            Name = name;
            Type = type;
            mControls = new ControlsList(controls) { mBar = this };
        }
        public string Name { get; }
        public pbBarType Type { get; }
        public bool BuiltIn => true;
        public PBCommandBarControls Controls => mControls;
    }
    internal class ControlsList : PBList<PBCommandBarControlClass>, PBCommandBarControls
    {
        internal PBCommandBar mBar;
        internal ControlsList(PBCommandBarControlClass[] controls) : base(new List<PBCommandBarControlClass>(), c => c.Caption)
        {
            foreach (var c in controls) Insert(c, L.Count);
        }
        public PBCommandBarControl Item(object Index) => At(Index);
        // Before: the 1-based index of the control to insert before (none: at the end)
        public PBCommandBarControl Add(pbControlType Type, object Id, object Parameter, object Before, object Temporary) =>
            Insert(new PBCommandBarButtonClass { Id = Convert.ToInt32(Id ?? 1) }, Before == null ? L.Count : Convert.ToInt32(Before) - 1);
        PBCommandBarControlClass Insert(PBCommandBarControlClass c, int at)
        {
            c.mOwner = this;
            L.Insert(Math.Max(0, Math.Min(at, L.Count)), c);
            return c;
        }
        internal static IEnumerable<PBCommandBarControlClass> Flatten(IEnumerable<PBCommandBarControlClass> controls) =>
            controls.SelectMany(c => c is CommandBarPopupClass p ? Flatten(p.mControls.L) : new[] { c });
    }

    /// <summary>A command-bar control (menu item).</summary>
    public class PBCommandBarControlClass : PBCommandBarControl
    {
        internal ControlsList mOwner;
        internal PBCommandBarControlClass() { }
        public int Id { get; internal set; }
        public int Index => mOwner.L.IndexOf(this) + 1;
        public bool BuiltIn { get; internal set; }
        public string Caption { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public bool BeginGroup { get; set; }
        public string DescriptionText { get; set; }
        public string ToolTipText { get; set; }
        public string HelpFile { get; set; }
        public int HelpContextId { get; set; }
        public void Delete() => mOwner.L.Remove(this);

        // host side
        /// <summary>The command bar (or popup menu) holding the control.</summary>
        public PBCommandBar Parent => mOwner.mBar;
    }
    /// <summary>A command-bar button; Execute() is the user's click.</summary>
    public class PBCommandBarButtonClass : PBCommandBarControlClass, PBCommandBarButton
    {
        internal PBCommandBarButtonClass() { }
        public pbButtonStyle Style { get; set; }
        /// <summary>
        /// The file is ignored here, so an added button gets no image; ProcessBook loads the button
        /// face from it.
        /// </summary>
        public void LoadFace(string FileName) { }
        public event ECommandBarButtonEvents_ClickEventHandler Click;

        // host side: the user's part
        /// <summary>The user clicks the button (raises Click); returns the handlers' CancelDefault.</summary>
        public bool Execute()
        {
            bool cancel = false;
            Ev.Each(Click, h => h(this, ref cancel));
            return cancel;
        }
    }
    // a popup menu also is the command bar of its items (their Parent)
    internal class CommandBarPopupClass : PBCommandBarControlClass, PBCommandBarPopup, PBCommandBar
    {
        internal readonly ControlsList mControls;
        internal CommandBarPopupClass(PBCommandBarControlClass[] items) { mControls = new ControlsList(items) { mBar = this }; }
        public PBCommandBarControls Controls => mControls;
        public string Name => Caption.Replace("&", "");
        public pbBarType Type => pbBarType.pbBarTypePopup;
    }

    internal class DockWindowList : PBList<DockWindowClass>, PBDockWindows
    {
        internal DockWindowList(ApplicationClass app) : base(app.mDocks, d => d.Title) { }
        public PBDockWindow Item(object Index) => At(Index);
        public PBDockWindow Add(pbDockWindowType Type, string Title, pbDockPosition Position, bool Visible)
        {
            var d = new DockWindowClass(Title) { Position = Position };
            L.Add(d);
            d.Visible = Visible;
            return d;
        }
        public void Remove(object Index)
        {
            var d = At(Index);
            if (d == null)
                return;
            L.Remove(d);
            d.mForm?.Dispose();
            d.mForm = null;
        }
    }
    /// <summary>A docked window: while visible a plain Form holds its views' controls; its EPBDockWindow sinks hear Show.</summary>
    internal class DockWindowClass : PBDockWindow, ISinkSource
    {
        readonly List<object> mSinks = new List<object>();
        internal readonly List<Control> mControls = new List<Control>();
        internal readonly List<ControlViewClass> mViews = new List<ControlViewClass>();
        internal Form mForm;
        bool mVisible;
        internal DockWindowClass(string title) { Title = title; }
        public string Title { get; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; } = 250;
        public int Height { get; set; } = 400;
        public pbDockPosition Position { get; set; }
        public PBViews Views => new ViewList(this);
        public bool Visible
        {
            get => mVisible;
            set
            {
                if (value == mVisible)
                    return;
                mVisible = value;
                if (value && mForm == null)
                {
                    mForm = new Form { Text = Title, Width = Width, Height = Height };
                    mForm.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Visible = false; } };
                    mControls.ForEach(Place);
                }
                if (mForm != null)
                    mForm.Visible = value;
                Ev.Sinks<EPBDockWindow>(mSinks, s => s.Show(value, false));
            }
        }
        internal void Place(Control c)
        {
            c.Dock = DockStyle.Fill;
            mForm?.Controls.Add(c);
        }
        void ISinkSource.Advise(object sink) => mSinks.Add(sink);
        void ISinkSource.Unadvise(object sink) => mSinks.Remove(sink);
    }
    internal class ViewList : PBList<ControlViewClass>, PBViews
    {
        readonly DockWindowClass mDock;
        internal ViewList(DockWindowClass dock) : base(dock.mViews, v => v.Name) { mDock = dock; }
        public object Add(pbViewType Type, string Name)
        {
            var v = new ControlViewClass(mDock, Name);
            L.Add(v);
            return v;
        }
        public void Clear()
        {
            foreach (var c in mDock.mControls) mDock.mForm?.Controls.Remove(c);
            mDock.mControls.Clear();
            L.Clear();
        }
    }
    internal class ControlViewClass : IDualControlView
    {
        readonly DockWindowClass mDock;
        internal ControlViewClass(DockWindowClass dock, string name) { mDock = dock; Name = name; }
        public string Name { get; }
        public bool Enabled { get; set; }
        // creates the loaded type marked [ProgId(progId)]; a control is shown in the docked window
        public object CreateControl(string ProgId)
        {
            // Unlike ProcessBook, which creates the COM control registered under the ProgID, this
            // stub only searches the assemblies already loaded for a .NET type marked with that
            // ProgId. It throws COMException when none is found.
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                catch { return new Type[0]; }
            }).FirstOrDefault(t =>
            {
                try { return (Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute), false) as ProgIdAttribute)?.Value == ProgId; }
                catch { return false; }
            });
            if (type == null)
                throw new COMException("Class not registered: " + ProgId);
            object o = Activator.CreateInstance(type);
            if (o is Control c)
            {
                mDock.mControls.Add(c);
                mDock.Place(c);
            }
            return o;
        }
    }
}
