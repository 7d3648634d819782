// Stand-in for ProcessBook's object model PBObjLib: the interfaces, event delegates and enums the add-in uses,
// shaped as COM interop shapes them (an interface per coclass). The in-memory classes are in PBObjLibImpl.cs.
using System;
using System.Collections;

namespace PBObjLib
{
    public enum pbSYMBOLTYPE
    {
        pbSymbolGroup = 0, pbSymbolLine = 1, pbSymbolRectangle = 2, pbSymbolEllipse = 3, pbSymbolTextField = 4,
        pbSymbolValue = 8, pbSymbolToolBox = 12, pbSymbolConnector = 27,
        pbSymbolCOMPOSITE = 0, pbSymbolLINE = 1, pbSymbolRECTANGLE = 2, pbSymbolELLIPSE = 3, pbSymbolTEXT = 4,
        pbSymbolPOLYGON = 5, pbSymbolPOLYLINE = 6, pbSymbolARC = 7, pbSymbolBAR = 9, pbSymbolBITMAP = 11,
        pbSymbolTOOLBOX = 12, pbSymbolCONNECTOR = 27
    }
    public enum ConstantsEnum { pbluComposite = 0, pbluTBSymbol = 12, pbluConnector = 27 }
    public enum pbAttachmentPosition { pbluDefaultSymAttachmentPosition, AttachToLeft, pbAttachmentPositionTop, pbAttachmentPositionBottom }
    public enum pbConnectionDirection { pbluConnectionDirectionNone, pbluConnectionDirectionNorth, pbluConnectionDirectionEast, pbluConnectionDirectionSouth, pbluConnectionDirectionWest }
    public enum pbTBFillStyle { pbluTBFillInvisible, pbTBFillStyleTextured }
    public enum pbDockWindowType { pbSolarWindow, pbUserControl }
    public enum pbDockPosition { pbDockLeft, pbDockTop, pbDockRight, pbDockBottom, pbDockFloating, pbDockFromLeft }
    public enum pbViewType { pbSolarView, pbControlView }
    public enum pbBarType { pbBarTypeNormal, pbBarTypeMenuBar, pbBarTypePopup }
    public enum pbBarPosition { pbBarLeft, pbBarTop, pbBarRight, pbBarBottom, pbBarFloating }
    public enum pbControlType { pbControlTypeButton = 1, pbControlButton = 1 }
    public enum pbButtonStyle { pbButtonCaption, pbButtonIcon }
    public enum CommandBarCustomControlTypes { CommandBarCustomControlWithOleObject = 1 }
    public enum ConvertOption { }
    public enum pbConnectEnum { }

    public delegate void EApplication_NewDisplayEventHandler(Display aNewDisplay);
    public delegate void EApplication_OpenDisplayEventHandler(Display aDisplay);
    public delegate void EApplication_OnIdleEventHandler();
    public delegate void EApplication_DisplayActivateEventHandler(Display aDisplay);
    public delegate void EApplication_DisplayDeactivateEventHandler(Display aDisplay);
    public delegate void EApplication_AfterModeChangeEventHandler(bool bRunMode);
    public delegate void EApplication_BeforeModeChangeEventHandler(ref bool bCancel);
    public delegate void EApplication_ProcbookActivateEventHandler(ProcBook aProcbook);
    public delegate void EApplication_ProcbookDeactivateEventHandler(ProcBook aProcbook);
    public delegate void EDisplay_ToolTipTextEventHandler(ref string ToolTip, ref Symbol Symbol);
    public delegate void EDisplay_TerminateEventHandler();
    public delegate void EDisplay_OpenEventHandler();
    public delegate void EDisplay_SelectionChangeEventHandler();
    public delegate void EDisplay_OnOleDropEventHandler(PBDataObject Data, int Effect, int x, int y, ref bool Cancel);
    public delegate void EDisplay_BeforeSymbolAddedEventHandler(Symbol Symbol, ref bool CancelDefault);
    public delegate void EDisplay_AfterSymbolAddedEventHandler(Symbol Symbol);
    public delegate void EDisplay_BeforeRightClickEventHandler(ref bool CancelDefault, int x, int y);
    public delegate void EDisplay_BeforeDoubleClickEventHandler(ref bool CancelDefault, int x, int y);
    public delegate void EDisplay_BeforeSymbolDeleteEventHandler(Symbol Symbol, ref bool CancelDefault);
    public delegate void EDisplay_ActivateEventHandler();
    public delegate void EDisplay_DeactivateEventHandler();
    public delegate void ECommandBarButtonEvents_ClickEventHandler(PBCommandBarButton Ctrl, ref bool CancelDefault);
    public delegate void ELayersEvents_BeforeNewEventHandler(string Name, ref bool Cancel);
    public delegate void ELayersEvents_BeforeDeleteEventHandler(Layer Layer, ref bool Cancel);
    public delegate void ELayersEvents_RenameEventHandler(Layer Layer, string OldName);
    public delegate void ELayersEvents_AfterActiveStateChangeEventHandler(Layer Layer);
    public delegate void ELayerSymbolsEvents_BeforeAddEventHandler(Symbol Symbol, ref bool Cancel);
    public delegate void ELayerSymbolsEvents_BeforeDeleteEventHandler(Symbol Symbol, ref bool Cancel);

    /// <summary>Application events as a connection-point sink interface (see OSIsoft.PB.Utilities.Events.ConnectionPoint).</summary>
    public interface EApplication
    {
        void AfterModeChange(bool bRunMode);
        void BeforeConnection(string Server, ref string UserName, ref string Password, ref string ConnectionString, ref object MyDataset);
        void BeforeConvert(ConvertOption pOption, Display aDisplay);
        void BeforeModeChange(ref bool bCancel);
        void BeforeNodeMap(ref string node, ref string Tag, ref bool bDefault);
        void ConnectionFailed(string Server, ref string UserName, ref string Password, ref string ConnectionString, ref pbConnectEnum Retry, ref object MyDataset);
        void DisplayActivate(Display aDisplay);
        void DisplayDeactivate(Display aDisplay);
        void NewDisplay(Display aNewDisplay);
        void NewProcbook(ProcBook aNewProcbook);
        void OnIdle();
        void OpenDisplay(Display aDisplay);
        void OpenProcbook(ProcBook aProcbook);
        void ProcbookActivate(ProcBook aProcbook);
        void ProcbookDeactivate(ProcBook aProcbook);
        void TabWindowToolTipText(ref string ToolTip, PBTabWindow TabWindow, int TabIndex);
        void TerminateDisplay(Display aDisplay);
    }
    public interface EApplication_Event
    {
        event EApplication_NewDisplayEventHandler NewDisplay;
        event EApplication_OpenDisplayEventHandler OpenDisplay;
        event EApplication_OnIdleEventHandler OnIdle;
        event EApplication_DisplayActivateEventHandler DisplayActivate;
        event EApplication_DisplayDeactivateEventHandler DisplayDeactivate;
        event EApplication_AfterModeChangeEventHandler AfterModeChange;
        event EApplication_BeforeModeChangeEventHandler BeforeModeChange;
        event EApplication_ProcbookActivateEventHandler ProcbookActivate;
        event EApplication_ProcbookDeactivateEventHandler ProcbookDeactivate;
    }
    public interface IDualApplication
    {
        string Name { get; }
        Application Application { get; }
        string Version { get; }
        Displays Displays { get; }
        Display ActiveDisplay { get; }
        bool RunMode { get; }
        bool Redraw { get; set; }
        PBCommandBars CommandBars { get; }
        PBDockWindows DockWindows { get; }
        Datasets Datasets { get; }
        void Refresh();
    }
    public interface Application : IDualApplication, EApplication_Event { }
    public interface ProcBook { }
    public interface PBTabWindow { }
    public interface Dataset { string Name { get; } object DatasetProvider { get; } }
    public interface Datasets : IEnumerable { int Count { get; } Dataset Item(object Index); }
    public interface Displays : IEnumerable
    {
        int Count { get; }
        Display Item(object Index);
        Display Open(string FileName, object ReadOnly);
    }
    public interface PBDataObject { bool GetFormat(int Format); object GetData(int Format); }

    public interface IDualDisplay
    {
        string Name { get; }
        Symbols Symbols { get; }
        SelectedSymbols SelectedSymbols { get; }
        PBNamedValues NamedValues { get; }
        Layers Layers { get; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        int ViewLeft { get; set; }
        int ViewTop { get; set; }
        int ViewWidth { get; set; }
        int ViewHeight { get; set; }
        bool Modified { get; set; }
        void Scroll(int x, int y);
        void Refresh();
        void RerouteSelectedConnectors();
    }
    public interface EDisplay_Event
    {
        event EDisplay_ToolTipTextEventHandler ToolTipText;
        event EDisplay_TerminateEventHandler Terminate;
        event EDisplay_OpenEventHandler Open;
        event EDisplay_SelectionChangeEventHandler SelectionChange;
        event EDisplay_OnOleDropEventHandler OnOleDrop;
        event EDisplay_BeforeSymbolAddedEventHandler BeforeSymbolAdded;
        event EDisplay_AfterSymbolAddedEventHandler AfterSymbolAdded;
        event EDisplay_BeforeRightClickEventHandler BeforeRightClick;
        event EDisplay_BeforeDoubleClickEventHandler BeforeDoubleClick;
        event EDisplay_BeforeSymbolDeleteEventHandler BeforeSymbolDelete;
        event EDisplay_ActivateEventHandler Activate;
        event EDisplay_DeactivateEventHandler Deactivate;
    }
    public interface Display : IDualDisplay, EDisplay_Event { }

    public interface IDualSymbol
    {
        string Name { get; set; }
        int Type { get; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        bool Selected { get; set; }
        bool Enabled { get; set; }
        bool IsConnected { get; }
        int FillColor { get; set; }
        int BackgroundColor { get; set; }
        object Parent { get; }
        PBNamedValues NamedValues { get; }
        SymbolAttachments SymbolAttachments { get; }
        Symbol AttachedToSymbol { get; }
        Symbol AttachedToConnector { get; }
        ConnectionPoints ConnectionPoints { get; }
        Layers Layers { get; }
        string GetTagName(int Index);
        MultiState GetMultiState();
    }
    public interface Symbol : IDualSymbol { }
    public interface Composite : Symbol { GroupedSymbols GroupedSymbols { get; } }
    public interface Trend : Symbol { }
    public interface MultiState { string GetPtTagName(); void SetPtTagName(string TagName); }
    public interface IDualToolBox { int TBHandle { get; set; } pbTBFillStyle FillStyle { get; set; } }
    public interface TBSymbol : IDualToolBox { int Rotation { get; set; } int FillColor { get; set; } int BackgroundColor { get; set; } }

    public interface Symbols : IEnumerable
    {
        int Count { get; }
        Symbol Item(object Index);
        Symbol Add(pbSYMBOLTYPE Type, object Param);
        void Remove(object Index);
    }
    public interface SelectedSymbols : IEnumerable { int Count { get; } Symbol Item(object Index); Symbol Add(object Index); void RemoveAll(); }
    public interface GroupedSymbols : IEnumerable { int Count { get; } Symbol Item(object Index); }
    public interface SymbolAttachments : IEnumerable
    {
        int Count { get; }
        Symbol Item(object Index);
        Symbol Add(object Index);
        void Remove(object Index);
        void Clear();
    }

    public interface IDualNamedValue { string Name { get; } object Value { get; set; } }
    public interface PBNamedValue : IDualNamedValue { }
    public interface IDualNamedValues : IEnumerable
    {
        int Count { get; }
        PBNamedValue Item(object Index);
        PBNamedValue Add(string Name, object Value);
        void Remove(object Index);
        void Clear();
        void Copy(PBNamedValue NamedValue, bool Overwrite);
    }
    public interface PBNamedValues : IDualNamedValues { }

    public interface IDualLayer { string Name { get; } LayerSymbols LayerSymbols { get; } PBNamedValues NamedValues { get; } }
    public interface Layer : IDualLayer { }
    public interface Layers : IEnumerable
    {
        int Count { get; }
        Layer Item(object Index);
        event ELayersEvents_BeforeNewEventHandler BeforeNew;
        event ELayersEvents_BeforeDeleteEventHandler BeforeDelete;
        event ELayersEvents_RenameEventHandler Rename;
        event ELayersEvents_AfterActiveStateChangeEventHandler AfterActiveStateChange;
    }
    public interface LayerSymbols : IEnumerable
    {
        int Count { get; }
        Symbol Item(object Index);
        Symbol Add(object Index);
        void Remove(object Index);
        event ELayerSymbolsEvents_BeforeAddEventHandler BeforeAdd;
        event ELayerSymbolsEvents_BeforeDeleteEventHandler BeforeDelete;
    }

    public interface ConnectionPoint : PBSymLib.IDualConnectionPoint
    {
        string Name { get; set; }
        double WidthRatio { get; set; }
        double HeightRatio { get; set; }
        pbConnectionDirection DrawingFromDirection { get; set; }
        Connectors Connectors { get; }
        Symbol Symbol { get; }
    }
    public interface ConnectionPoints : IEnumerable
    {
        int Count { get; }
        ConnectionPoint Item(object Index);
        ConnectionPoint Add(string Name, double WidthRatio, double HeightRatio);
        void Remove(object Index);
    }
    public interface Connectors : IEnumerable { int Count { get; } IDualConnector Item(object Index); }
    public interface IDualConnector
    {
        string Name { get; set; }
        PBNamedValues NamedValues { get; }
        ConnectionPoint FromConnection { get; set; }
        ConnectionPoint ToConnection { get; set; }
        string FromConnectionName { get; }
        string ToConnectionName { get; }
        Attachments Attachments { get; }
        IDualEndpoints Endpoints { get; }
        bool UserCalculate { get; set; }
    }
    public interface IDualAttachment { Symbol Symbol { get; } int AttachmentLinePosition { get; set; } pbAttachmentPosition AttachmentPlacement { get; set; } }
    public interface Attachment : IDualAttachment { }
    public interface Attachments : IEnumerable
    {
        int Count { get; }
        IDualAttachment Item(object Index);
        IDualAttachment Add(object Symbol, int AttachmentLinePosition, pbAttachmentPosition AttachmentPlacement);
        void Remove(object Index);
        IDualConnector Parent { get; }
    }
    public interface IDualEndpoint { int X { get; set; } int Y { get; set; } }
    public interface IDualEndpoints : IEnumerable
    {
        int Count { get; }
        IDualEndpoint Item(object Index);
        void Insert(int Index, int X, int Y);
        void Remove(object Index);
    }
    public interface IDualDataPoint { }
    public interface Placeholders { }

    public interface PBCommandBars : IEnumerable { int Count { get; } PBCommandBar Item(object Index); }
    public interface IDualCommandBar { string Name { get; } pbBarType Type { get; } bool BuiltIn { get; } PBCommandBarControls Controls { get; } }
    public interface PBCommandBar : IDualCommandBar { }
    public interface PBCommandBarControls : IEnumerable
    {
        int Count { get; }
        PBCommandBarControl Item(object Index);
        PBCommandBarControl Add(pbControlType Type, object Id, object Parameter, object Before, object Temporary);
    }
    public interface IDualCommandBarControl
    {
        int Id { get; }
        int Index { get; }
        bool BuiltIn { get; }
        string Caption { get; set; }
        bool Enabled { get; set; }
        bool BeginGroup { get; set; }
        string DescriptionText { get; set; }
        string ToolTipText { get; set; }
        string HelpFile { get; set; }
        int HelpContextId { get; set; }
        void Delete();
    }
    public interface PBCommandBarControl : IDualCommandBarControl { }
    public interface IDualCommandBarButton : IDualCommandBarControl { pbButtonStyle Style { get; set; } void LoadFace(string FileName); }
    public interface ECommandBarButtonEvents_Event { event ECommandBarButtonEvents_ClickEventHandler Click; }
    public interface PBCommandBarButton : IDualCommandBarButton, ECommandBarButtonEvents_Event { }
    public interface IDualCommandBarPopup : IDualCommandBarControl { PBCommandBarControls Controls { get; } }
    public interface PBCommandBarPopup : IDualCommandBarPopup { }
    public interface IDualCommandBarComboBox : IDualCommandBarControl { }

    public interface PBDockWindows : IEnumerable
    {
        int Count { get; }
        PBDockWindow Item(object Index);
        PBDockWindow Add(pbDockWindowType Type, string Title, pbDockPosition Position, bool Visible);
        void Remove(object Index);
    }
    public interface IDualDockWindow
    {
        string Title { get; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        bool Visible { get; set; }
        pbDockPosition Position { get; set; }
        PBViews Views { get; }
    }
    public interface PBDockWindow : IDualDockWindow { }
    public interface PBViews : IEnumerable { int Count { get; } object Add(pbViewType Type, string Name); void Clear(); }
    public interface IDualControlView { string Name { get; } bool Enabled { get; set; } object CreateControl(string ProgId); }
    /// <summary>Dock-window events as a connection-point sink interface.</summary>
    public interface EPBDockWindow { void Show(bool Show, bool Pinned); }
}
