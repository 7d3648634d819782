// Stand-in for ProcessBook's symbol libraries: PBSymLib (value, bar, trend, text, connector), XYPlot, SQCSymbol
// and OSIsoft.ProcessBook.BatchView, as COM interop shapes them. The classes are in PBObjLibImpl.cs.
using System.Collections;
using PBObjLib;

namespace PBSymLib
{
    public enum pbSYMBOLTYPE
    {
        pbSympbSYMBOLTYPEeCOMPOSITE = 0, pbSympbSYMBOLTYPEeVALUE = 8, pbSympbSYMBOLTYPEeBAR = 9, pbSympbSYMBOLTYPEePENTRANSIENT = 10,
        pbSympbSYMBOLTYPEeXYPLOT = 13, pbSympbSYMBOLTYPEeSQC = 14, pbSympbSYMBOLTYPEeBATCH = 15
    }
    public interface IDualConnectionPoint { }
    public interface IDualText { string Contents { get; set; } int BackgroundColor { get; set; } }
    public interface IDualValue { bool ShowUOM { get; set; } void SetTagName(string TagName); }
    public interface Value : IDualValue { string GetTagName(int Index); }
    public interface IDualBar { }
    public interface Bar : IDualBar { string GetTagName(int Index); void SetTagName(string TagName); }
    public interface IDualTrend
    {
        int TraceCount { get; }
        string GetTagName(int Index);
        void SetTagName(int Index, string TagName);
        void AddTrace(string TagName);
    }
    public interface Trend : IDualTrend { }
    public interface IDualAttachment : PBObjLib.IDualAttachment { }
    public interface IDualAttachments : IEnumerable
    {
        int Count { get; }
        IDualAttachment Item(object Index);
        IDualAttachment Add(object Symbol, int AttachmentLinePosition, pbAttachmentPosition AttachmentPlacement);
    }
    public interface IDualConnector : PBObjLib.IDualConnector { new IDualAttachments Attachments { get; } }
    public interface Connector : IDualConnector { new Endpoints Endpoints { get; } }
    public interface Endpoints : IEnumerable { int Count { get; } Endpoint Item(object Index); }
    public interface Endpoint { int x { get; set; } int y { get; set; } }
}

namespace XYPlot
{
    public enum pbRetrievalMethod { pbRetrievalMethodAuto }
    public interface XYPlot { XYDefinition GetDefinition(); void SetDefinition(XYDefinition Definition); }
    public interface XYDefinition { XYTags Tags { get; } }
    public interface XYTags : IEnumerable { int Count { get; } XYTag Add(string TagName, bool IsXTag); void RemoveAll(); }
    public interface XYTag
    {
        string TagName { get; }
        bool IsXTag { get; }
        pbRetrievalMethod RetrievalMethod { get; }
        object AutorangeMin { get; }
        object AutorangeMax { get; }
        object AbsoluteMin { get; }
        object AbsoluteMax { get; }
        object StartTime { get; }
        object EndTime { get; }
        object TimeInterval { get; }
        void SetRetrievalMethod(pbRetrievalMethod Method);
        void SetScaleConfiguration(bool Autorange, object AutorangeMin, object AbsoluteMin, object AutorangeMax, object AbsoluteMax);
        void SetTimeRange(bool UseDisplayTime, object StartTime, object EndTime, object TimeInterval);
    }
}

namespace SQCSymbol
{
    public enum LimitEnum { High, Low, Target, UpperControl, LowerControl }
    public enum LimitTypeEnum { NonStaticTag = 2 }
    public enum StartTypeEnum { PointInTimeEvent = 2 }
    public interface SQCSymbol { SQCSymbolDefinition GetDefinition(); void SetDefinition(SQCSymbolDefinition Definition); }
    public interface SQCSymbolDefinition
    {
        string ChartTag { get; set; }
        void GetLimit(LimitEnum Limit, out int LimitType, out object LimitValue);
        void SetLimit(LimitEnum Limit, LimitTypeEnum LimitType, object LimitValue);
        void GetPlotTime(ref int StartType, out object StartValue, out object Location);
        void SetPlotTime(StartTypeEnum StartType, object StartValue, object Location);
    }
}

namespace OSIsoft.ProcessBook.BatchView
{
    public interface BatchGroup { IEnumerable Trends { get; } }
    public interface BatchTrend { object GetDefinition(); void SetDefinition(object Definition); }
    public interface BatchTrendDef { IEnumerable Tags { get; } }
    public interface Tag { string Name { get; set; } }
}
