// Working replacement for the PI AF SDK: analyses, cases and results (OSIsoft.AF.Analysis), transfers (.EventFrame),
// time (.Time), units of measure (.UnitsOfMeasure), and the namespaces the add-in only names (.Data, .PI, .Diagnostics).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.Time;

namespace OSIsoft.AF.Analysis
{
    public class AFAnalysis : AFObject
    {
        internal AFNamedCollection<AFCase> mCases = new AFNamedCollection<AFCase>();

        public override AFIdentity Identity { get { return AFIdentity.Analysis; } }

        internal override string Segment { get { return "Analyses[" + mName + "]"; } }
        internal override AFObject Child(string kind, string name) { return kind == "Cases" ? mCases[name] : null; }
    }

    /// <summary>A run of an analysis; its transfers move material from source to destination elements.</summary>
    public class AFCase : AFObject
    {
        internal AFNamedCollection<AFTransfer> mTransfers = new AFNamedCollection<AFTransfer>();
        internal AFTime mStart;

        public override AFIdentity Identity { get { return AFIdentity.Case; } }
        public AFTime StartTime { get { return mStart; } }

        /// <summary>Input: sources of transfers into the element; Output: their destinations; None: both.</summary>
        public AFNamedCollectionList<AFElement> GetConnectedElements(AFElement element, AFPortType portType)
        {
            return AFModel.Connected(element, portType, mTransfers.Select(t => Tuple.Create(t.mSource, AFPortType.Output, t.mDestination, AFPortType.Input)));
        }

        internal override string Segment { get { return "Cases[" + mName + "]"; } }
        internal override AFObject Child(string kind, string name) { return kind == "Transfers" ? mTransfers[name] : null; }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            string s = (string)n.Attribute("StartTime");
            mStart = s == null ? new AFTime() : new AFTime(DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
        }
    }

    public class AFResult : AFObject
    {
        public AFResult(AFAttribute attribute) { Attribute = attribute; }
        public AFAttribute Attribute { get; private set; }
    }
}

namespace OSIsoft.AF.EventFrame
{
    public class AFTransfer : AFBaseElement
    {
        internal AFBaseElement mSource, mDestination;

        public override AFIdentity Identity { get { return AFIdentity.Transfer; } }
        public AFBaseElement Source { get { return mSource; } }
        public AFBaseElement Destination { get { return mDestination; } }

        internal override string Segment { get { return "Transfers[" + mName + "]"; } }
    }
}

namespace OSIsoft.AF.Time
{
    public struct AFTime
    {
        private readonly DateTime mUtc;
        public AFTime(DateTime time) { mUtc = time.ToUniversalTime(); }
        public DateTime LocalTime { get { return mUtc.ToLocalTime(); } }
    }
}

namespace OSIsoft.AF.UnitsOfMeasure
{
    /// <summary>A unit named by its abbreviation in the store; one instance per abbreviation.</summary>
    public class UOM
    {
        private static readonly Dictionary<string, UOM> mAll = new Dictionary<string, UOM>();
        public UOM(string abbreviation) { Name = Abbreviation = abbreviation; }
        public string Name { get; private set; }
        public string Abbreviation { get; private set; }
        public override string ToString() { return Abbreviation; }

        internal static UOM Get(string abbreviation)
        {
            if (string.IsNullOrEmpty(abbreviation)) return null;
            UOM u;
            if (!mAll.TryGetValue(abbreviation, out u)) mAll[abbreviation] = u = new UOM(abbreviation);
            return u;
        }
    }
}

namespace OSIsoft.AF.Data
{
    /// <summary>Marker: the add-in names this namespace but uses nothing of it.</summary>
    public static class AFDataNamespace { }
}

namespace OSIsoft.AF.PI
{
    /// <summary>Marker: the add-in names this namespace but uses nothing of it.</summary>
    public static class AFPINamespace { }
}

namespace OSIsoft.AF.Diagnostics
{
    /// <summary>Marker: the add-in names this namespace but uses nothing of it.</summary>
    public static class AFDiagnosticsNamespace { }
}
