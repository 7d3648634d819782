// Working replacement for the PI AF SDK (OSIsoft.AF.Modeling): models, ports and connections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OSIsoft.AF.Asset;

namespace OSIsoft.AF.Modeling
{
    public enum AFPortType { None, Input, Output, Undirected, Generic }

    public class AFPorts : AFNamedCollection<AFPort> { }
    public class AFConnections : AFNamedCollection<AFConnection> { }

    public class AFPort : AFObject
    {
        internal AFPortType mType;
        internal int mMax;

        public override AFIdentity Identity { get { return AFIdentity.Port; } }
        public AFPortType Type { get { return mType; } }
        /// <summary>0: no limit.</summary>
        public int MaxConnections { get { return mMax; } }

        internal override string Segment { get { return "Ports[" + mName + "]"; } }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            AFPortType t;
            mType = Enum.TryParse((string)n.Attribute("Type"), true, out t) ? t : AFPortType.Generic;
            mMax = (int?)n.Attribute("MaxConnections") ?? 0;
        }
    }

    public class AFConnection : AFObject
    {
        internal AFBaseElement mSource, mDestination;
        internal AFPort mSourcePort, mDestinationPort;

        public override AFIdentity Identity { get { return AFIdentity.Connection; } }
        public AFBaseElement Source { get { return mSource; } }
        public AFPort SourcePort { get { return mSourcePort; } }
        public AFBaseElement Destination { get { return mDestination; } }
        public AFPort DestinationPort { get { return mDestinationPort; } }
        public AFModel Model { get { return Up<AFModel>(); } }

        internal override string Segment { get { return "Connections[" + mName + "]"; } }
    }

    /// <summary>A model: an element whose child elements are joined by connections between their ports.</summary>
    public class AFModel : AFElement
    {
        internal AFConnections mConnections = new AFConnections();

        public override AFIdentity Identity { get { return AFIdentity.Model; } }
        public AFConnections Connections { get { return mConnections; } }

        /// <summary>Elements on the other end of the element's connections on ports of that type (None: any port).</summary>
        public AFNamedCollectionList<AFElement> GetConnectedElements(AFElement element, AFPortType portType)
        {
            return Connected(element, portType, mConnections.Select(c => Tuple.Create(c.mSource, PortType(c.mSourcePort), c.mDestination, PortType(c.mDestinationPort))));
        }

        public AFCollectionList<AFConnection> GetConnections(AFElement element, string portName)
        {
            AFCollectionList<AFConnection> list = new AFCollectionList<AFConnection>();
            list.AddRange(mConnections.Where(c => (c.mSource == element && Is(c.mSourcePort, portName)) || (c.mDestination == element && Is(c.mDestinationPort, portName))));
            return list;
        }

        /// <summary>Models below root (the database's top level when null) whose name or description matches query (* and ? wildcards).</summary>
        public static AFNamedCollectionList<AFModel> FindModels(AFDatabase database, AFElement searchRoot, string query, AFSearchField searchField,
            bool searchFullHierarchy, AFSortField sortField, AFSortOrder sortOrder, int maxCount)
        {
            Regex re = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(query) ? "*" : query).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            List<AFModel> found = new List<AFModel>();
            Collect(searchRoot != null ? searchRoot.Elements : database.Elements, searchFullHierarchy, found);
            IEnumerable<AFModel> sel = found.Where(m => re.IsMatch(searchField == AFSearchField.Name ? m.Name : m.Description));
            Func<AFModel, string> key = m => sortField == AFSortField.Name ? m.Name : m.Description;
            sel = sortOrder == AFSortOrder.Ascending ? sel.OrderBy(key, StringComparer.OrdinalIgnoreCase) : sel.OrderByDescending(key, StringComparer.OrdinalIgnoreCase);
            AFNamedCollectionList<AFModel> list = new AFNamedCollectionList<AFModel>();
            list.AddRange(sel.Take(maxCount));
            return list;
        }

        internal override AFObject Child(string kind, string name) { return kind == "Connections" ? mConnections[name] : base.Child(kind, name); }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            mType = AFElementType.Model;
        }

        private static void Collect(AFElements elements, bool deep, List<AFModel> found)
        {
            foreach (AFElement e in elements)
            {
                if (e is AFModel) found.Add((AFModel)e);
                if (deep) Collect(e.Elements, true, found);
            }
        }

        private static AFPortType PortType(AFPort p) { return p == null ? AFPortType.Generic : p.Type; }
        private static bool Is(AFPort p, string name) { return p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Links are (source, source port type, destination, destination port type).</summary>
        internal static AFNamedCollectionList<AFElement> Connected(AFElement e, AFPortType t, IEnumerable<Tuple<AFBaseElement, AFPortType, AFBaseElement, AFPortType>> links)
        {
            AFNamedCollectionList<AFElement> list = new AFNamedCollectionList<AFElement>();
            foreach (Tuple<AFBaseElement, AFPortType, AFBaseElement, AFPortType> l in links)
            {
                AFElement other = l.Item1 == e && (t == AFPortType.None || l.Item2 == t) ? l.Item3 as AFElement
                    : l.Item3 == e && (t == AFPortType.None || l.Item4 == t) ? l.Item1 as AFElement : null;
                if (other != null && !list.Contains(other)) list.Add(other);
            }
            return list;
        }
    }
}
