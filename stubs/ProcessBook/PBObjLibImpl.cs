// Stand-in for ProcessBook's PBObjLib: the in-memory application, displays, symbols (all kinds the add-in uses,
// including the PBSymLib, XYPlot, SQC and BatchView symbols) and their collections. It draws nothing.
// The public members under "host side" play the user's part (open a display, drop text, select, switch mode, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.ProcessBook.BatchView;

namespace PBObjLib
{
    /// <summary>A source that keeps connection-point sinks (see OSIsoft.PB.Utilities.Events.ConnectionPoint).</summary>
    internal interface ISinkSource { void Advise(object sink); void Unadvise(object sink); }

    internal static class Ev
    {
        // Calls each handler in turn; an exception in one does not escape (COM ignores a sink's failure).
        internal static void Each<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers != null)
                foreach (T h in handlers.GetInvocationList())
                    try { call(h); } catch { }
        }
        internal static void Sinks<T>(List<object> sinks, Action<T> call)
        {
            foreach (T s in sinks.OfType<T>().ToArray())
                try { call(s); } catch { }
        }
        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        // COM collections count from 1 and also take a name; an unknown name or index gives null.
        internal static T At<T>(IList<T> list, object index, Func<T, string> name) where T : class
        {
            if (index is string s) return list.FirstOrDefault(x => Same(name(x), s));
            if (index is T t) return list.Contains(t) ? t : null;
            int i = Convert.ToInt32(index);
            return i >= 1 && i <= list.Count ? list[i - 1] : null;
        }
    }

    internal class PBList<T> : IEnumerable where T : class
    {
        internal readonly List<T> L;
        readonly Func<T, string> mName;
        internal PBList(List<T> list, Func<T, string> name) { L = list; mName = name; }
        public int Count => L.Count;
        internal T At(object index) => Ev.At(L, index, mName);
        public IEnumerator GetEnumerator() => L.ToArray().GetEnumerator();
    }

    /// <summary>The ProcessBook application (create it with new ApplicationClass()).</summary>
    public class ApplicationClass : Application, ISinkSource
    {
        internal readonly List<DisplayClass> mDisplays = new List<DisplayClass>();
        internal readonly List<DockWindowClass> mDocks = new List<DockWindowClass>();
        readonly List<DatasetClass> mDatasets = new List<DatasetClass>();
        readonly List<object> mSinks = new List<object>();
        readonly CommandBarsList mBars = CommandBarsList.BuiltIn();
        DisplayClass mActive;

        public string Name => "ProcBook";
        public Application Application => this;
        public string Version { get; set; } = "3.7";
        public Displays Displays => new DisplayList(this);
        public Display ActiveDisplay => mActive;
        public bool RunMode { get; private set; }
        public bool Redraw { get; set; } = true;
        public PBCommandBars CommandBars => mBars;
        public PBDockWindows DockWindows => new DockWindowList(this);
        public Datasets Datasets => new DatasetList(mDatasets);
        public void Refresh() { }
        public event EApplication_NewDisplayEventHandler NewDisplay;
        public event EApplication_OpenDisplayEventHandler OpenDisplay;
        public event EApplication_OnIdleEventHandler OnIdle;
        public event EApplication_DisplayActivateEventHandler DisplayActivate;
        public event EApplication_DisplayDeactivateEventHandler DisplayDeactivate;
        public event EApplication_AfterModeChangeEventHandler AfterModeChange;
        public event EApplication_BeforeModeChangeEventHandler BeforeModeChange;
        public event EApplication_ProcbookActivateEventHandler ProcbookActivate;
        public event EApplication_ProcbookDeactivateEventHandler ProcbookDeactivate;
        void ISinkSource.Advise(object sink) => mSinks.Add(sink);
        void ISinkSource.Unadvise(object sink) => mSinks.Remove(sink);
        void Sinks(Action<EApplication> call) => Ev.Sinks(mSinks, call);

        // host side: the user's part
        /// <summary>Registers a dataset (e.g. "AF2" with its provider object).</summary>
        public Dataset AddDataset(string name, object provider)
        {
            var ds = new DatasetClass { Name = name, DatasetProvider = provider };
            mDatasets.Add(ds);
            return ds;
        }
        /// <summary>File > New: a new empty display, raises NewDisplay, then activates it.</summary>
        public DisplayClass CreateDisplay(string name)
        {
            var d = new DisplayClass(this, name);
            mDisplays.Add(d);
            Ev.Each(NewDisplay, h => h(d));
            Sinks(s => s.NewDisplay(d));
            ActivateDisplay(d);
            return d;
        }
        /// <summary>File > Open of a display built with new DisplayClass(app, name): raises OpenDisplay and the display's Open, then activates it.</summary>
        public DisplayClass Open(DisplayClass d)
        {
            mDisplays.Add(d);
            Ev.Each(OpenDisplay, h => h(d));
            Sinks(s => s.OpenDisplay(d));
            d.RaiseOpen();
            ActivateDisplay(d);
            return d;
        }
        public DisplayClass Open(string fileName) => Open(new DisplayClass(this, fileName.Split('\\', '/').Last()));
        /// <summary>Makes the display the active one, raising the deactivate/activate events.</summary>
        public void ActivateDisplay(Display display)
        {
            var d = (DisplayClass)display;
            if (d == mActive)
                return;
            var old = mActive;
            if (old != null)
            {
                old.RaiseActivate(false);
                Ev.Each(DisplayDeactivate, h => h(old));
                Sinks(s => s.DisplayDeactivate(old));
            }
            mActive = d;
            if (d == null)
                return;
            Ev.Each(DisplayActivate, h => h(d));
            Sinks(s => s.DisplayActivate(d));
            d.RaiseActivate(true);
        }
        /// <summary>Closes the display: deactivate, its Terminate and TerminateDisplay, then the last other display becomes active.</summary>
        public void CloseDisplay(Display display)
        {
            var d = (DisplayClass)display;
            if (!mDisplays.Contains(d))
                return;
            if (mActive == d)
                ActivateDisplay(null);
            d.RaiseTerminate();
            Sinks(s => s.TerminateDisplay(d));
            mDisplays.Remove(d);
            if (mDisplays.Count > 0)
                ActivateDisplay(mDisplays[mDisplays.Count - 1]);
        }
        /// <summary>Switches between run mode (true) and build mode; false when a BeforeModeChange handler cancelled.</summary>
        public bool SetRunMode(bool runMode)
        {
            if (runMode == RunMode)
                return true;
            bool cancel = false;
            Ev.Each(BeforeModeChange, h => h(ref cancel));
            Sinks(s => s.BeforeModeChange(ref cancel));
            if (cancel)
                return false;
            RunMode = runMode;
            Ev.Each(AfterModeChange, h => h(runMode));
            Sinks(s => s.AfterModeChange(runMode));
            return true;
        }
        /// <summary>An idle tick of ProcessBook's message loop.</summary>
        public void Idle()
        {
            Ev.Each(OnIdle, h => h());
            Sinks(s => s.OnIdle());
        }
        /// <summary>ProcessBook's main window gets or loses the focus (no ProcBook document is open: null is passed).</summary>
        public void ActivateProcBook(bool active)
        {
            if (active)
            {
                Ev.Each(ProcbookActivate, h => h(null));
                Sinks(s => s.ProcbookActivate(null));
            }
            else
            {
                Ev.Each(ProcbookDeactivate, h => h(null));
                Sinks(s => s.ProcbookDeactivate(null));
            }
        }
        /// <summary>The first command-bar button (menus, toolbars, context menu) with this caption ('&' ignored), or null.</summary>
        public PBCommandBarButtonClass FindButton(string caption) => mBars.L.SelectMany(b => ControlsList.Flatten(b.mControls.L))
            .OfType<PBCommandBarButtonClass>().FirstOrDefault(b => Ev.Same(b.Caption?.Replace("&", ""), caption.Replace("&", "")));
        /// <summary>Clicks the button with this caption; false when there is none.</summary>
        public bool ClickButton(string caption)
        {
            var b = FindButton(caption);
            b?.Execute();
            return b != null;
        }
    }

    internal class DatasetClass : Dataset { public string Name { get; set; } public object DatasetProvider { get; set; } }
    internal class DatasetList : PBList<DatasetClass>, Datasets
    {
        internal DatasetList(List<DatasetClass> l) : base(l, d => d.Name) { }
        public Dataset Item(object index) => At(index);
    }
    internal class DisplayList : PBList<DisplayClass>, Displays
    {
        readonly ApplicationClass mApp;
        internal DisplayList(ApplicationClass app) : base(app.mDisplays, d => d.Name) { mApp = app; }
        public Display Item(object index) => At(index);
        /// <summary>
        /// Opening here reads no file and ignores readOnly: it builds a new, empty display named
        /// after the last part of the path. ProcessBook instead loads the saved display and its
        /// symbols from the file, and can open it read-only.
        /// </summary>
        public Display Open(string fileName, object readOnly) => mApp.Open(fileName);
    }
    internal class DataObjectClass : PBDataObject
    {
        readonly string mText;
        internal DataObjectClass(string text) { mText = text; }
        public bool GetFormat(int format) => format == 1 && mText != null;   // 1: CF_TEXT
        public object GetData(int format) => format == 1 ? mText : null;
    }

    /// <summary>A display (window) with its symbols; coordinates grow to the right and upward (Bottom = Top - Height).</summary>
    public class DisplayClass : Display
    {
        internal readonly ApplicationClass mApp;
        internal readonly List<SymbolClass> mSyms = new List<SymbolClass>(), mSel = new List<SymbolClass>();
        readonly NamedValuesClass mNV;
        readonly LayerList mLayers = new LayerList();
        int mNext;

        public DisplayClass(ApplicationClass app, string name)
        {
            mApp = app;
            Name = name;
            mNV = new NamedValuesClass(() => Modified = true);
        }
        public string Name { get; }
        public Symbols Symbols => new SymbolList(this, mSyms, SymbolList.Kind.Display, null);
        public SelectedSymbols SelectedSymbols => new SymbolList(this, mSel, SymbolList.Kind.Selection, null);
        public PBNamedValues NamedValues => mNV;
        public Layers Layers => mLayers;
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;
        public int ViewLeft { get; set; }
        public int ViewTop { get; set; }
        public int ViewWidth { get; set; } = 800;
        public int ViewHeight { get; set; } = 600;
        public bool Modified { get; set; }
        public void Scroll(int x, int y) { ViewLeft += x; ViewTop -= y; }
        public void Refresh() { }
        /// <summary>
        /// This stub leaves the body empty, so connector endpoints stay where they are. In
        /// ProcessBook this call recomputes the routes of the selected connectors.
        /// </summary>
        public void RerouteSelectedConnectors() { }
        public event EDisplay_ToolTipTextEventHandler ToolTipText;
        public event EDisplay_TerminateEventHandler Terminate;
        public event EDisplay_OpenEventHandler Open;
        public event EDisplay_SelectionChangeEventHandler SelectionChange;
        public event EDisplay_OnOleDropEventHandler OnOleDrop;
        public event EDisplay_BeforeSymbolAddedEventHandler BeforeSymbolAdded;
        public event EDisplay_AfterSymbolAddedEventHandler AfterSymbolAdded;
        public event EDisplay_BeforeRightClickEventHandler BeforeRightClick;
        public event EDisplay_BeforeDoubleClickEventHandler BeforeDoubleClick;
        public event EDisplay_BeforeSymbolDeleteEventHandler BeforeSymbolDelete;
        public event EDisplay_ActivateEventHandler Activate;
        public event EDisplay_DeactivateEventHandler Deactivate;
        internal void RaiseOpen() => Ev.Each(Open, h => h());
        internal void RaiseTerminate() => Ev.Each(Terminate, h => h());
        internal void RaiseActivate(bool on)
        {
            if (on) Ev.Each(Activate, h => h());
            else Ev.Each(Deactivate, h => h());
        }

        // every symbol, grouped ones included (names are unique over all of them)
        internal IEnumerable<SymbolClass> All() => mSyms.SelectMany(s => s.Tree());
        internal SymbolClass Create(int type)
        {
            SymbolClass s;
            switch (type)
            {
                case 0: s = new CompositeSymbol(); break;
                case 4: s = new TextSymbol(); break;
                case 8: s = new ValueSymbol(); break;
                case 9: s = new BarSymbol(); break;
                case 10: s = new TrendSymbol(); break;
                case 12: s = new ToolBoxSymbol(); break;
                case 13: s = new XYPlotSymbol(); break;
                case 14: s = new SQCSymbolClass(); break;
                case 15: s = new BatchGroupClass(); break;
                case 27: s = new ConnectorSymbol(); break;
                default: s = new SymbolClass(); break;
            }
            s.mDisplay = this;
            s.mType = type;
            string b = type == 0 ? "Composite" : type == 27 ? "Connector" : type < 16 ? new[] { "", "Line", "Rectangle", "Ellipse", "Text", "Polygon",
                "Polyline", "Arc", "Value", "Bar", "Trend", "Bitmap", "ToolBox", "XYPlot", "SQC", "Batch" }[type] : "Symbol";
            do s.mName = b + ++mNext; while (All().Any(x => Ev.Same(x.mName, s.mName)));
            if (type != 27)
            {
                s.mWidth = type == 4 ? 60 : type == 8 ? 80 : type >= 10 && type != 11 && type != 12 ? 300 : 100;
                s.mHeight = type == 4 ? 16 : type == 8 ? 20 : type >= 10 && type != 11 && type != 12 ? 200 : 60;
            }
            s.Left = ViewLeft;
            s.Top = ViewTop;
            return s;
        }
        // raises BeforeSymbolAdded (a handler may cancel) and AfterSymbolAdded
        internal SymbolClass Add(SymbolClass s, Action adding = null)
        {
            bool cancel = false;
            Ev.Each(BeforeSymbolAdded, h => h(s, ref cancel));
            if (cancel)
                return null;
            adding?.Invoke();
            mSyms.Add(s);
            Modified = true;
            Ev.Each(AfterSymbolAdded, h => h(s));
            return s;
        }
        internal void Delete(SymbolClass s)
        {
            bool cancel = false;
            Ev.Each(BeforeSymbolDelete, h => h(s, ref cancel));
            if (cancel || !mSyms.Remove(s))
                return;
            Modified = true;
            s.Unhook();
            foreach (var c in s.mAttached.ToArray()) c.Unhook();
            if (s is ConnectorSymbol cs) foreach (var a in cs.mAtt.ToArray()) a.mSym.Unhook();
            foreach (var c in All().OfType<ConnectorSymbol>())
            {
                if (c.mFrom?.mOwner == s) c.mFrom = null;
                if (c.mTo?.mOwner == s) c.mTo = null;
            }
            foreach (LayerClass l in mLayers.L) l.mSyms.L.Remove(s);
            if (mSel.Remove(s))
                Ev.Each(SelectionChange, h => h());
        }
        internal void SetSelected(SymbolClass s, bool on)
        {
            if (on == mSel.Contains(s))
                return;
            if (on) mSel.Add(s);
            else mSel.Remove(s);
            Ev.Each(SelectionChange, h => h());
        }
        internal void ClearSelection()
        {
            if (mSel.Count == 0)
                return;
            mSel.Clear();
            Ev.Each(SelectionChange, h => h());
        }

        // host side: the user's part
        /// <summary>Drops text (e.g. AF paths, one a line) at display point (x, y); returns the handlers' Cancel.</summary>
        public bool DropText(string text, int x, int y)
        {
            bool cancel = false;
            var data = new DataObjectClass(text);
            Ev.Each(OnOleDrop, h => h(data, 1, x, y, ref cancel));
            return cancel;
        }
        /// <summary>Right-click at window pixel (x, y) (the add-in maps it through the view rectangle).</summary>
        public bool RightClick(int x, int y)
        {
            bool cancel = false;
            Ev.Each(BeforeRightClick, h => h(ref cancel, x, y));
            return cancel;
        }
        /// <summary>Double-click on a symbol: it becomes the selection, then BeforeDoubleClick.</summary>
        public bool DoubleClick(Symbol symbol)
        {
            Select(symbol);
            bool cancel = false;
            int x = (symbol.Left + symbol.Width / 2 - ViewLeft) * Width / ViewWidth, y = (ViewTop - symbol.Top + symbol.Height / 2) * Height / ViewHeight;
            Ev.Each(BeforeDoubleClick, h => h(ref cancel, x, y));
            return cancel;
        }
        /// <summary>Makes these (top-level) symbols the selection.</summary>
        public void Select(params Symbol[] symbols)
        {
            mSel.Clear();
            mSel.AddRange(symbols.Cast<SymbolClass>());
            Ev.Each(SelectionChange, h => h());
        }
        /// <summary>Arrange > Group of the selection: a composite (BeforeSymbolAdded may cancel: null), selected afterwards.</summary>
        public Composite GroupSelected()
        {
            var c = (CompositeSymbol)Create(0);
            var members = mSel.ToList();
            if (Add(c, () =>
            {
                foreach (var m in members) { mSyms.Remove(m); m.mParent = c; }
                c.mMembers.AddRange(members);
                c.Fit();
                mSel.Clear();
            }) == null)
                return null;
            SetSelected(c, true);
            return c;
        }
        /// <summary>Edit > Copy and Paste of a symbol: a copy (named values included) under a new name, or null when cancelled.</summary>
        public Symbol Paste(Symbol symbol) => Add(((SymbolClass)symbol).Copy(this));
        /// <summary>The tooltip ProcessBook would show for the symbol (ToolTipText handlers may change the text).</summary>
        public string GetToolTip(Symbol symbol, string text)
        {
            Ev.Each(ToolTipText, h => h(ref text, ref symbol));
            return text;
        }
        public void Close() => mApp.CloseDisplay(this);
    }

    /// <summary>A symbol; the subclasses add the kinds (text, value, trend, composite, connector, ...).</summary>
    public class SymbolClass : Symbol
    {
        internal DisplayClass mDisplay;
        internal int mType, mLeft, mTop, mWidth, mHeight;
        internal string mName;
        internal NamedValuesClass mNV = new NamedValuesClass(null);
        internal List<SymbolClass> mAttached = new List<SymbolClass>();
        internal SymbolClass mAttachedTo, mParent;
        internal ConnectorSymbol mAttachedToConnector;
        internal List<ConnectionPointClass> mCps = new List<ConnectionPointClass>();
        internal List<string> mTags = new List<string>();
        internal MultiStateClass mMultiState;

        internal SymbolClass() { }
        public string Name
        {
            get => mName;
            set
            {
                if (!Ev.Same(value, mName) && mDisplay.All().Any(s => Ev.Same(s.mName, value)))
                    throw new ArgumentException("A symbol named " + value + " already exists.");
                mName = value;
            }
        }
        public int Type => mType;
        public virtual int Left { get => mLeft; set => mLeft = value; }
        public virtual int Top { get => mTop; set => mTop = value; }
        public virtual int Width { get => mWidth; set => mWidth = value; }
        public virtual int Height { get => mHeight; set => mHeight = value; }
        public bool Selected { get => mDisplay.mSel.Contains(this); set => mDisplay.SetSelected(this, value); }
        public bool Enabled { get; set; } = true;
        public bool IsConnected => mCps.Any(c => c.Connectors.Count > 0);
        public int FillColor { get; set; }
        public int BackgroundColor { get; set; }
        public object Parent => (object)mParent ?? mDisplay;
        public PBNamedValues NamedValues => mNV;
        public SymbolAttachments SymbolAttachments => new SymbolList(mDisplay, mAttached, SymbolList.Kind.Attachments, this);
        public Symbol AttachedToSymbol => mAttachedTo;
        public Symbol AttachedToConnector => mAttachedToConnector;
        public ConnectionPoints ConnectionPoints => new ConnectionPointList(this);
        public Layers Layers => new LayerList(((LayerList)mDisplay.Layers).L.Where(l => l.mSyms.L.Contains(this)).ToList());
        public string GetTagName(int Index) => Index >= 1 && Index <= mTags.Count ? mTags[Index - 1] : "";
        public MultiState GetMultiState() => mMultiState;

        internal virtual IEnumerable<SymbolClass> Tree() => new[] { this };
        internal void Attach(SymbolClass child)
        {
            child.Unhook();
            mAttached.Add(child);
            child.mAttachedTo = this;
        }
        // detaches the symbol from the symbol or connector it is attached to
        internal void Unhook()
        {
            mAttachedTo?.mAttached.Remove(this);
            mAttachedToConnector?.mAtt.RemoveAll(a => a.mSym == this);
            mAttachedTo = null;
            mAttachedToConnector = null;
        }
        internal virtual SymbolClass Copy(DisplayClass d)
        {
            var c = (SymbolClass)MemberwiseClone();
            c.mName = d.Create(mType).mName;
            c.mDisplay = d;
            c.mNV = mNV.Copy();
            c.mAttached = new List<SymbolClass>();
            c.mAttachedTo = c.mParent = null;
            c.mAttachedToConnector = null;
            c.mCps = mCps.Select(p => new ConnectionPointClass { mOwner = c, Name = p.Name, WidthRatio = p.WidthRatio, HeightRatio = p.HeightRatio, DrawingFromDirection = p.DrawingFromDirection }).ToList();
            c.mTags = new List<string>(mTags);
            return c;
        }

        // host side: the user's part
        /// <summary>Gives the symbol a multi-state configuration driven by this tag.</summary>
        public MultiState AddMultiState(string tagName) => mMultiState = new MultiStateClass { mTag = tagName };
    }

    internal class MultiStateClass : MultiState
    {
        internal string mTag;
        public string GetPtTagName() => mTag;
        public void SetPtTagName(string TagName) => mTag = TagName;
    }
    internal class TextSymbol : SymbolClass, PBSymLib.IDualText
    {
        string mContents = "";
        public string Contents
        {
            get => mContents;
            set { mContents = value ?? ""; Width = Math.Max(10, 7 * mContents.Length); Height = 16; }
        }
    }
    internal class TagSymbol : SymbolClass
    {
        public void SetTagName(string TagName)
        {
            if (mTags.Count == 0) mTags.Add(TagName);
            else mTags[0] = TagName;
        }
    }
    internal class ValueSymbol : TagSymbol, PBSymLib.Value { public bool ShowUOM { get; set; } }
    internal class BarSymbol : TagSymbol, PBSymLib.Bar { }
    internal class TrendSymbol : SymbolClass, PBSymLib.Trend, Trend
    {
        public int TraceCount => mTags.Count;
        public void SetTagName(int Index, string TagName) => mTags[Index - 1] = TagName;
        public void AddTrace(string TagName) => mTags.Add(TagName);
    }
    internal class ToolBoxSymbol : SymbolClass, TBSymbol
    {
        public int TBHandle { get; set; }
        public int Rotation { get; set; }
        public pbTBFillStyle FillStyle { get; set; }
    }
    internal class CompositeSymbol : SymbolClass, Composite
    {
        internal List<SymbolClass> mMembers = new List<SymbolClass>();
        public GroupedSymbols GroupedSymbols => new SymbolList(mDisplay, mMembers, SymbolList.Kind.Group, this);
        public override int Left { get => base.Left; set { foreach (var m in mMembers) m.Left += value - base.Left; base.Left = value; } }
        public override int Top { get => base.Top; set { foreach (var m in mMembers) m.Top += value - base.Top; base.Top = value; } }
        internal override IEnumerable<SymbolClass> Tree() => new[] { this }.Concat(mMembers.SelectMany(m => m.Tree()));
        internal void Fit()
        {
            if (mMembers.Count == 0)
                return;
            mLeft = mMembers.Min(m => m.Left);
            mTop = mMembers.Max(m => m.Top);
            mWidth = mMembers.Max(m => m.Left + m.Width) - mLeft;
            mHeight = mTop - mMembers.Min(m => m.Top - m.Height);
        }
        internal override SymbolClass Copy(DisplayClass d)
        {
            var c = (CompositeSymbol)base.Copy(d);
            c.mMembers = mMembers.Select(m => m.Copy(d)).ToList();
            c.mMembers.ForEach(m => m.mParent = c);
            return c;
        }
    }
    internal class XYPlotSymbol : SymbolClass, XYPlot.XYPlot
    {
        XYDefinitionClass mDef = new XYDefinitionClass();
        public XYPlot.XYDefinition GetDefinition() => mDef;
        public void SetDefinition(XYPlot.XYDefinition Definition) => mDef = (XYDefinitionClass)Definition;
    }
    internal class XYDefinitionClass : XYPlot.XYDefinition
    {
        internal readonly XYTagList mTags = new XYTagList();
        public XYPlot.XYTags Tags => mTags;
    }
    internal class XYTagList : PBList<XYTagClass>, XYPlot.XYTags
    {
        internal XYTagList() : base(new List<XYTagClass>(), t => t.TagName) { }
        public XYPlot.XYTag Add(string TagName, bool IsXTag)
        {
            var t = new XYTagClass { TagName = TagName, IsXTag = IsXTag };
            L.Add(t);
            return t;
        }
        public void RemoveAll() => L.Clear();
    }
    internal class XYTagClass : XYPlot.XYTag
    {
        public string TagName { get; set; }
        public bool IsXTag { get; set; }
        public XYPlot.pbRetrievalMethod RetrievalMethod { get; set; }
        public object AutorangeMin { get; set; } = 0;
        public object AutorangeMax { get; set; } = 0;
        public object AbsoluteMin { get; set; } = 0.0;
        public object AbsoluteMax { get; set; } = 100.0;
        public object StartTime { get; set; } = "*-8h";
        public object EndTime { get; set; } = "*";
        public object TimeInterval { get; set; } = "8h";
        public void SetRetrievalMethod(XYPlot.pbRetrievalMethod Method) => RetrievalMethod = Method;
        public void SetScaleConfiguration(bool Autorange, object AutorangeMin, object AbsoluteMin, object AutorangeMax, object AbsoluteMax)
        {
            this.AutorangeMin = AutorangeMin;
            this.AbsoluteMin = AbsoluteMin;
            this.AutorangeMax = AutorangeMax;
            this.AbsoluteMax = AbsoluteMax;
        }
        public void SetTimeRange(bool UseDisplayTime, object StartTime, object EndTime, object TimeInterval)
        {
            this.StartTime = StartTime;
            this.EndTime = EndTime;
            this.TimeInterval = TimeInterval;
        }
    }
    internal class SQCSymbolClass : SymbolClass, SQCSymbol.SQCSymbol
    {
        SQCDefinitionClass mDef = new SQCDefinitionClass();
        public SQCSymbol.SQCSymbolDefinition GetDefinition() => mDef;
        public void SetDefinition(SQCSymbol.SQCSymbolDefinition Definition) => mDef = (SQCDefinitionClass)Definition;
    }
    internal class SQCDefinitionClass : SQCSymbol.SQCSymbolDefinition
    {
        readonly Dictionary<SQCSymbol.LimitEnum, KeyValuePair<int, object>> mLimits = new Dictionary<SQCSymbol.LimitEnum, KeyValuePair<int, object>>();
        int mStartType;
        object mStart, mLocation;
        public string ChartTag { get; set; } = "";
        public void GetLimit(SQCSymbol.LimitEnum Limit, out int LimitType, out object LimitValue)
        {
            mLimits.TryGetValue(Limit, out var v);
            LimitType = v.Key;
            LimitValue = v.Value;
        }
        public void SetLimit(SQCSymbol.LimitEnum Limit, SQCSymbol.LimitTypeEnum LimitType, object LimitValue) => mLimits[Limit] = new KeyValuePair<int, object>((int)LimitType, LimitValue);
        public void GetPlotTime(ref int StartType, out object StartValue, out object Location)
        {
            StartType = mStartType;
            StartValue = mStart;
            Location = mLocation;
        }
        public void SetPlotTime(SQCSymbol.StartTypeEnum StartType, object StartValue, object Location)
        {
            mStartType = (int)StartType;
            mStart = StartValue;
            mLocation = Location;
        }
    }
    /// <summary>A batch (BatchView) symbol.</summary>
    public class BatchGroupClass : SymbolClass, BatchGroup
    {
        internal readonly List<BatchTrendClass> mTrends = new List<BatchTrendClass>();
        public IEnumerable Trends => mTrends.ToArray();

        // host side: the user's part
        /// <summary>Adds a batch trend showing these tags.</summary>
        public void AddTrend(params string[] tagNames) => mTrends.Add(new BatchTrendClass { mDef = new BatchTrendDefClass { mTags = tagNames.Select(n => new BatchTagClass { Name = n }).ToList() } });
    }
    internal class BatchTrendClass : BatchTrend
    {
        internal BatchTrendDefClass mDef;
        public object GetDefinition() => mDef;
        public void SetDefinition(object Definition) => mDef = (BatchTrendDefClass)Definition;
    }
    internal class BatchTrendDefClass : BatchTrendDef
    {
        internal List<BatchTagClass> mTags;
        public IEnumerable Tags => mTags.ToArray();
    }
    internal class BatchTagClass : Tag { public string Name { get; set; } }

    /// <summary>Connector: a line between two connection points, its shape is its endpoints.</summary>
    internal class ConnectorSymbol : SymbolClass, PBSymLib.Connector
    {
        internal ConnectionPointClass mFrom, mTo;
        internal List<EndpointClass> mEps = new List<EndpointClass> { new EndpointClass(), new EndpointClass { X = 100, Y = -60 } };
        internal List<AttachmentClass> mAtt = new List<AttachmentClass>();
        public ConnectionPoint FromConnection { get => mFrom; set => mFrom = (ConnectionPointClass)value; }
        public ConnectionPoint ToConnection { get => mTo; set => mTo = (ConnectionPointClass)value; }
        public string FromConnectionName => mFrom?.Name ?? "";
        public string ToConnectionName => mTo?.Name ?? "";
        public bool UserCalculate { get; set; }
        Attachments PBObjLib.IDualConnector.Attachments => new AttachmentList(this);
        PBSymLib.IDualAttachments PBSymLib.IDualConnector.Attachments => new AttachmentList(this);
        IDualEndpoints PBObjLib.IDualConnector.Endpoints => new EndpointList(mEps);
        PBSymLib.Endpoints PBSymLib.Connector.Endpoints => new EndpointList(mEps);
        public override int Left { get => mEps.Min(e => e.X); set { int d = value - Left; mEps.ForEach(e => e.X += d); } }
        public override int Top { get => mEps.Max(e => e.Y); set { int d = value - Top; mEps.ForEach(e => e.Y += d); } }
        public override int Width { get => mEps.Max(e => e.X) - Left; set { int l = Left, w = Math.Max(1, Width); mEps.ForEach(e => e.X = l + (e.X - l) * value / w); } }
        public override int Height { get => Top - mEps.Min(e => e.Y); set { int t = Top, h = Math.Max(1, Height); mEps.ForEach(e => e.Y = t - (t - e.Y) * value / h); } }
        internal override SymbolClass Copy(DisplayClass d)
        {
            var c = (ConnectorSymbol)base.Copy(d);
            c.mEps = mEps.Select(e => new EndpointClass { X = e.X, Y = e.Y }).ToList();
            c.mAtt = new List<AttachmentClass>();
            c.mFrom = c.mTo = null;
            return c;
        }
    }
    internal class EndpointClass : IDualEndpoint, PBSymLib.Endpoint
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int x { get => X; set => X = value; }
        public int y { get => Y; set => Y = value; }
    }
    internal class EndpointList : PBList<EndpointClass>, IDualEndpoints, PBSymLib.Endpoints
    {
        internal EndpointList(List<EndpointClass> l) : base(l, e => null) { }
        IDualEndpoint IDualEndpoints.Item(object Index) => At(Index);
        PBSymLib.Endpoint PBSymLib.Endpoints.Item(object Index) => At(Index);
        public void Insert(int Index, int X, int Y) => L.Insert(Math.Max(0, Math.Min(Index - 1, L.Count)), new EndpointClass { X = X, Y = Y });
        public void Remove(object Index) => L.Remove(At(Index));
    }
    internal class AttachmentClass : Attachment, PBSymLib.IDualAttachment
    {
        internal SymbolClass mSym;
        public Symbol Symbol => mSym;
        public int AttachmentLinePosition { get; set; }
        public pbAttachmentPosition AttachmentPlacement { get; set; }
    }
    /// <summary>The symbols attached to a connector, each at a position along its line.</summary>
    internal class AttachmentList : PBList<AttachmentClass>, Attachments, PBSymLib.IDualAttachments
    {
        readonly ConnectorSymbol mOwner;
        internal AttachmentList(ConnectorSymbol owner) : base(owner.mAtt, a => a.mSym.mName) { mOwner = owner; }
        public IDualConnector Parent => mOwner;
        IDualAttachment Attachments.Item(object Index) => At(Index);
        PBSymLib.IDualAttachment PBSymLib.IDualAttachments.Item(object Index) => At(Index);
        IDualAttachment Attachments.Add(object Symbol, int AttachmentLinePosition, pbAttachmentPosition AttachmentPlacement) => Add(Symbol, AttachmentLinePosition, AttachmentPlacement);
        PBSymLib.IDualAttachment PBSymLib.IDualAttachments.Add(object Symbol, int AttachmentLinePosition, pbAttachmentPosition AttachmentPlacement) => Add(Symbol, AttachmentLinePosition, AttachmentPlacement);
        AttachmentClass Add(object symbol, int position, pbAttachmentPosition placement)
        {
            var s = symbol as SymbolClass ?? Ev.At(mOwner.mDisplay.mSyms, symbol, x => x.mName);
            s.Unhook();
            var a = new AttachmentClass { mSym = s, AttachmentLinePosition = position, AttachmentPlacement = placement };
            L.Add(a);
            s.mAttachedToConnector = mOwner;
            return a;
        }
        public void Remove(object Index) => At(Index)?.mSym.Unhook();
    }

    /// <summary>The symbol collections: a display's symbols, its selection, a composite's members, a symbol's attachments, a layer's symbols.</summary>
    internal class SymbolList : PBList<SymbolClass>, Symbols, SelectedSymbols, GroupedSymbols, SymbolAttachments, LayerSymbols
    {
        internal enum Kind { Display, Selection, Group, Attachments, Layer }
        readonly DisplayClass mDisp;
        readonly Kind mKind;
        readonly SymbolClass mOwner;
        internal SymbolList(DisplayClass d, List<SymbolClass> list, Kind kind, SymbolClass owner) : base(list, s => s.mName)
        {
            mDisp = d;
            mKind = kind;
            mOwner = owner;
        }
        public event ELayerSymbolsEvents_BeforeAddEventHandler BeforeAdd;
        public event ELayerSymbolsEvents_BeforeDeleteEventHandler BeforeDelete;
        public Symbol Item(object Index) => At(Index);
        public Symbol Add(pbSYMBOLTYPE Type, object Param) => mDisp.Add(mDisp.Create((int)Type));
        // takes a symbol or the name of one of the display's symbols
        public Symbol Add(object Index)
        {
            var s = Index as SymbolClass ?? Ev.At(mDisp.mSyms, Index, x => x.mName);
            if (s == null)
                return null;
            bool cancel = false;
            if (mKind == Kind.Selection)
                mDisp.SetSelected(s, true);
            else if (mKind == Kind.Attachments && s != mOwner)
                mOwner.Attach(s);
            else if (mKind == Kind.Layer && !L.Contains(s))
            {
                Ev.Each(BeforeAdd, h => h(s, ref cancel));
                if (!cancel) L.Add(s);
            }
            return s;
        }
        public void Remove(object Index)
        {
            var s = At(Index);
            if (s == null)
                return;
            bool cancel = false;
            if (mKind == Kind.Display)
                mDisp.Delete(s);
            else if (mKind == Kind.Selection)
                mDisp.SetSelected(s, false);
            else if (mKind == Kind.Attachments)
                s.Unhook();
            else if (mKind == Kind.Layer)
            {
                Ev.Each(BeforeDelete, h => h(s, ref cancel));
                if (!cancel) L.Remove(s);
            }
        }
        public void RemoveAll() => mDisp.ClearSelection();
        public void Clear()
        {
            foreach (var s in L.ToArray()) s.Unhook();
        }
    }

    internal class NamedValueClass : PBNamedValue { public string Name { get; set; } public object Value { get; set; } }
    internal class NamedValuesClass : PBList<NamedValueClass>, PBNamedValues
    {
        readonly Action mChanged;
        internal NamedValuesClass(Action changed) : base(new List<NamedValueClass>(), n => n.Name) { mChanged = changed; }
        public PBNamedValue Item(object Index) => At(Index);
        public PBNamedValue Add(string Name, object Value)
        {
            var nv = At(Name);
            if (nv == null)
                L.Add(nv = new NamedValueClass { Name = Name });
            nv.Value = Value;
            mChanged?.Invoke();
            return nv;
        }
        public void Remove(object Index)
        {
            if (L.Remove(At(Index)))
                mChanged?.Invoke();
        }
        public void Clear()
        {
            L.Clear();
            mChanged?.Invoke();
        }
        public void Copy(PBNamedValue NamedValue, bool Overwrite)
        {
            if (Overwrite || At(NamedValue.Name) == null)
                Add(NamedValue.Name, NamedValue.Value);
        }
        internal NamedValuesClass Copy()
        {
            var c = new NamedValuesClass(null);
            c.L.AddRange(L.Select(n => new NamedValueClass { Name = n.Name, Value = n.Value }));
            return c;
        }
    }

    internal class LayerClass : Layer
    {
        internal readonly SymbolList mSyms;
        internal LayerClass(DisplayClass d, string name)
        {
            Name = name;
            mSyms = new SymbolList(d, new List<SymbolClass>(), SymbolList.Kind.Layer, null);
        }
        public string Name { get; }
        public LayerSymbols LayerSymbols => mSyms;
        public PBNamedValues NamedValues { get; } = new NamedValuesClass(null);
    }
    internal class LayerList : PBList<LayerClass>, Layers
    {
        internal LayerList(List<LayerClass> l = null) : base(l ?? new List<LayerClass>(), x => x.Name) { }
        public Layer Item(object Index) => At(Index);
        public event ELayersEvents_BeforeNewEventHandler BeforeNew;
        public event ELayersEvents_BeforeDeleteEventHandler BeforeDelete;
        public event ELayersEvents_RenameEventHandler Rename;
        public event ELayersEvents_AfterActiveStateChangeEventHandler AfterActiveStateChange;
    }

    internal class ConnectionPointClass : ConnectionPoint
    {
        internal SymbolClass mOwner;
        public string Name { get; set; }
        public double WidthRatio { get; set; }
        public double HeightRatio { get; set; }
        public pbConnectionDirection DrawingFromDirection { get; set; }
        public Connectors Connectors => new ConnectorList(mOwner.mDisplay.All().OfType<ConnectorSymbol>().Where(c => c.mFrom == this || c.mTo == this).ToList());
        public Symbol Symbol => mOwner;
    }
    internal class ConnectionPointList : PBList<ConnectionPointClass>, ConnectionPoints
    {
        readonly SymbolClass mOwner;
        internal ConnectionPointList(SymbolClass owner) : base(owner.mCps, c => c.Name) { mOwner = owner; }
        public ConnectionPoint Item(object Index) => At(Index);
        public ConnectionPoint Add(string Name, double WidthRatio, double HeightRatio)
        {
            var c = new ConnectionPointClass { mOwner = mOwner, Name = Name, WidthRatio = WidthRatio, HeightRatio = HeightRatio };
            L.Add(c);
            return c;
        }
        public void Remove(object Index) => L.Remove(At(Index));
    }
    internal class ConnectorList : PBList<ConnectorSymbol>, Connectors
    {
        internal ConnectorList(List<ConnectorSymbol> l) : base(l, c => c.mName) { }
        public IDualConnector Item(object Index) => At(Index);
    }
}
