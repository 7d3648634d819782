// Working replacement for the PI AF server: the XML store file (env AF_STORE_FILE), loaded once per process,
// written back by CheckIn, re-read by UndoCheckOut and Refresh (which raises Changed for what others changed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using OSIsoft.AF.Analysis;
using OSIsoft.AF.Asset;
using OSIsoft.AF.EventFrame;
using OSIsoft.AF.Modeling;

namespace OSIsoft.AF
{
    internal static class AFStore
    {
        private static string mPath;
        private static List<PISystem> mSystems;
        private static readonly Dictionary<Guid, AFObject> mById = new Dictionary<Guid, AFObject>();
        private static List<KeyValuePair<AFObject, AFChangeAction>> mEvents = new List<KeyValuePair<AFObject, AFChangeAction>>();
        private static HashSet<AFObject> mSeen = new HashSet<AFObject>();

        internal static string FilePath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("AF_STORE_FILE");
                return Path.GetFullPath(string.IsNullOrEmpty(p) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AFStore.xml") : p);
            }
        }

        /// <summary>The store's systems; (re)loaded on first use and whenever AF_STORE_FILE names another file.</summary>
        internal static List<PISystem> Systems
        {
            get
            {
                string p = FilePath;
                if (mSystems == null || p != mPath)
                    Load(p);
                return mSystems;
            }
        }

        internal static AFObject Find(Guid id)
        {
            AFObject o;
            return Systems != null && mById.TryGetValue(id, out o) ? o : null;
        }

        internal static IEnumerable<AFObject> CheckedOut(AFDatabase db)
        {
            return mById.Values.Where(o => o.mCheckedOut && o.Database == db);
        }

        private static void Load(string path)
        {
            mPath = path;
            mById.Clear();
            mSystems = new List<PISystem>();
            foreach (XElement sn in Read().Root.Elements("PISystem"))
            {
                PISystem s = Get(sn, null, () => new PISystem());
                s.mDatabases = new AFDatabases();
                foreach (XElement dn in sn.Elements("Database"))
                {
                    AFDatabase d = Get(dn, s, () => new AFDatabase());
                    BuildDatabase(d, dn);
                    s.mDatabases.Add(d);
                }
                mSystems.Add(s);
            }
            mEvents.Clear();
            mSeen.Clear();
        }

        /// <summary>Re-reads the database's part of the file into the same instances; gone objects become IsDeleted.</summary>
        internal static void Refresh(AFDatabase db)
        {
            XElement dn;
            if (!Index(Read()).TryGetValue(db.mID, out dn))
                return;
            List<AFObject> old = mById.Values.Where(o => o != db && o.Database == db).ToList();
            Get(dn, db.mParent, () => db);
            BuildDatabase(db, dn);
            foreach (AFObject o in old.Where(o => !mSeen.Contains(o)))
            {
                o.mDeleted = true;
                if (mById[o.mID] == o)
                    mById.Remove(o.mID);
                mEvents.Add(new KeyValuePair<AFObject, AFChangeAction>(o, AFChangeAction.Delete));
            }
            Raise();
        }

        /// <summary>Writes the objects' own data (name, description, extended properties) into their nodes of the file.</summary>
        internal static void CheckIn(IList<AFObject> objects)
        {
            if (objects.Count == 0)
                return;
            XDocument doc = Read();
            Dictionary<Guid, XElement> index = Index(doc);
            // Only objects already in the store file can be checked in, and only their own fields
            // are written. On a PI AF server, by contrast, check-in also stores newly created
            // objects and deletions.
            AFObject missing = objects.FirstOrDefault(o => !index.ContainsKey(o.mID));
            if (missing != null)
                throw new InvalidOperationException("'" + missing.GetPath() + "' is not in the AF store " + mPath + ".");
            foreach (AFObject o in objects)
            {
                XElement n = index[o.mID];
                o.mRevision++;
                o.SaveOwn(n);
                o.mSig = Sig(n);
                o.mNode = n;
                o.mCheckedOut = false;
            }
            doc.Save(mPath);
        }

        /// <summary>Drops the objects' changes: their own data is read again from the file.</summary>
        internal static void UndoCheckOut(IList<AFObject> objects)
        {
            Dictionary<Guid, XElement> index = Index(Read());
            foreach (AFObject o in objects)
            {
                XElement n;
                o.mCheckedOut = false;
                if (index.TryGetValue(o.mID, out n))
                    Apply(o, n, true);
            }
            Raise();
        }

        private static XDocument Read()
        {
            return File.Exists(mPath) ? XDocument.Load(mPath) : new XDocument(new XElement("AFStore"));
        }

        private static void BuildDatabase(AFDatabase d, XElement n)
        {
            d.mTemplates = new AFElementTemplates();
            foreach (XElement tn in n.Elements("ElementTemplate"))
            {
                AFElementTemplate t = Get(tn, d, () => new AFElementTemplate());
                t.mAttributeTemplates = new AFAttributeTemplates();
                t.mAttributeTemplates.AddRange(tn.Elements("AttributeTemplate").Select(an => Get(an, t, () => new AFAttributeTemplate())));
                t.mPorts = Ports(tn, t, false);
                d.mTemplates.Add(t);
            }
            d.mElements = Elements(n, d);
            d.mAnalyses = new AFNamedCollection<AFAnalysis>();
            foreach (XElement an in n.Elements("Analysis"))
            {
                AFAnalysis a = Get(an, d, () => new AFAnalysis());
                a.mCases = new AFNamedCollection<AFCase>();
                foreach (XElement cn in an.Elements("Case"))
                {
                    AFCase c = Get(cn, a, () => new AFCase());
                    c.mTransfers = new AFNamedCollection<AFTransfer>();
                    foreach (XElement xn in cn.Elements("Transfer"))
                    {
                        AFTransfer x = Get(xn, c, () => new AFTransfer());
                        x.mSource = Ref(xn, "Source", d);
                        x.mDestination = Ref(xn, "Destination", d);
                        c.mTransfers.Add(x);
                    }
                    a.mCases.Add(c);
                }
                d.mAnalyses.Add(a);
            }
        }

        private static AFElements Elements(XElement n, AFObject parent)
        {
            AFElements list = new AFElements();
            foreach (XElement en in n.Elements().Where(x => x.Name == "Element" || x.Name == "Model"))
            {
                AFElement e = en.Name == "Model" || (string)en.Attribute("Type") == "Model" ? Get(en, parent, () => new AFModel()) : Get(en, parent, () => new AFElement());
                XElement tn = e.mTemplate != null ? e.mTemplate.mNode : null;
                e.mAttributes = Attributes(en, e, tn);
                e.mPorts = tn != null && !en.Elements("Port").Any() ? Ports(tn, e, true) : Ports(en, e, false);
                e.mElements = Elements(en, e);
                AFModel m = e as AFModel;
                if (m != null)
                {
                    m.mConnections = new AFConnections();
                    foreach (XElement cn in en.Elements("Connection"))
                    {
                        AFConnection c = Get(cn, m, () => new AFConnection());
                        c.mSource = Ref(cn, "Source", m);
                        c.mDestination = Ref(cn, "Destination", m);
                        c.mSourcePort = c.mSource == null ? null : c.mSource.Ports[(string)cn.Attribute("SourcePort")];
                        c.mDestinationPort = c.mDestination == null ? null : c.mDestination.Ports[(string)cn.Attribute("DestinationPort")];
                        c.mName = c.mSource + "." + c.mSourcePort + " > " + c.mDestination + "." + c.mDestinationPort;
                        m.mConnections.Add(c);
                    }
                }
                list.Add(e);
            }
            return list;
        }

        /// <summary>The element's (or attribute's) own attributes, plus one per attribute template of its template it lacks.</summary>
        private static AFAttributes Attributes(XElement n, AFObject owner, XElement templateNode)
        {
            AFAttributes list = new AFAttributes();
            foreach (XElement an in n.Elements("Attribute"))
            {
                AFAttribute a = Get(an, owner, () => new AFAttribute());
                a.mAttributes = Attributes(an, a, null);
                list.Add(a);
            }
            if (templateNode != null)
                foreach (XElement tn in templateNode.Elements("AttributeTemplate").Where(x => list[(string)x.Attribute("Name")] == null))
                {
                    AFAttribute a = Get(tn, owner, () => new AFAttribute(), true);
                    a.mAttributes = new AFAttributes();
                    list.Add(a);
                }
            return list;
        }

        /// <summary>A connection's or transfer's end: an element's {ID}, or its path relative to the model (database).</summary>
        private static AFBaseElement Ref(XElement n, string name, AFObject relativeTo)
        {
            string s = (string)n.Attribute(name);
            AFObject o = null;
            if (s != null && s.StartsWith("{"))
                mById.TryGetValue(new Guid(s), out o);
            return (o ?? AFObject.FindObject(s, relativeTo)) as AFBaseElement;
        }

        private static AFPorts Ports(XElement n, AFBaseElement owner, bool inherited)
        {
            AFPorts list = new AFPorts();
            list.AddRange(n.Elements("Port").Select(pn => Get(pn, owner, () => new AFPort(), inherited)));
            return list;
        }

        /// <summary>The object of this ID (same instance as before when it exists), its own data loaded from the node.</summary>
        private static T Get<T>(XElement n, AFObject parent, Func<T> make, bool inherited = false) where T : AFObject
        {
            Guid id = Id(n, parent == null ? Guid.Empty : parent.mID, inherited);
            AFObject found;
            mById.TryGetValue(id, out found);
            T o = found as T;
            bool old = o != null;
            if (!old)
            {
                o = make();
                o.mID = id;
            }
            o.mParent = parent;
            o.mDeleted = false;
            Apply(o, n, old);
            mById[id] = o;
            mSeen.Add(o);
            return o;
        }

        private static void Apply(AFObject o, XElement n, bool old)
        {
            o.mNode = n;
            if (o.mCheckedOut)
                return;
            string sig = Sig(n), name = o.mName;
            o.LoadOwn(n);
            if (old && (sig != o.mSig || name != o.mName))
                mEvents.Add(new KeyValuePair<AFObject, AFChangeAction>(o, name != o.mName ? AFChangeAction.Rename : AFChangeAction.Update));
            o.mSig = sig;
        }

        private static void Raise()
        {
            List<KeyValuePair<AFObject, AFChangeAction>> events = mEvents;
            mEvents = new List<KeyValuePair<AFObject, AFChangeAction>>();
            mSeen.Clear();
            foreach (KeyValuePair<AFObject, AFChangeAction> e in events)
                e.Key.RaiseChanged(e.Value);
        }

        private static string Sig(XElement n)
        {
            return string.Concat(n.Attributes()) + string.Concat(n.Elements("ExtendedProperty"));
        }

        /// <summary>Every named node of the file by the ID its object gets.</summary>
        private static Dictionary<Guid, XElement> Index(XDocument doc)
        {
            Dictionary<Guid, XElement> map = new Dictionary<Guid, XElement>();
            Index(doc.Root, Guid.Empty, map);
            return map;
        }

        private static void Index(XElement n, Guid parent, Dictionary<Guid, XElement> map)
        {
            foreach (XElement c in n.Elements().Where(x => x.Name != "ExtendedProperty" && x.Attribute("Name") != null))
            {
                Guid id = Id(c, parent, false);
                map[id] = c;
                Index(c, id, map);
            }
        }

        /// <summary>The node's ID attribute, else one derived from the parent's ID, the kind and the name (connections: their ends);
        /// inherited (template) nodes always derive, so each element gets its own.</summary>
        private static Guid Id(XElement n, Guid parent, bool inherited)
        {
            // Unlike the AF server, where every object keeps a stored ID, a node without an ID
            // attribute here gets one hashed from its parent's ID, its kind and its lowercased
            // name. The same name under the same parent therefore gives the same ID on each load.
            // Once CheckIn has written the ID attribute, that value is used instead.
            XAttribute a = n.Attribute("ID");
            if (a != null && !inherited)
                return new Guid(a.Value);
            string kind = n.Name.LocalName == "Model" ? "Element" : n.Name.LocalName == "AttributeTemplate" ? "Attribute" : n.Name.LocalName;
            string key = (string)n.Attribute("Name") ?? string.Join("/", n.Attributes().Select(x => x.Value));
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(parent.ToString("N") + "/" + kind + "/" + key.ToLowerInvariant())));
        }

        /// <summary>Stored text to value: the Type attribute's System type, else (guess) a number when it parses, else the text.</summary>
        internal static object Parse(string value, string type, bool guess)
        {
            double d;
            if (value == null)
                return null;
            if (type != null)
                return Convert.ChangeType(value, System.Type.GetType("System." + type, true), CultureInfo.InvariantCulture);
            return guess && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : value;
        }

        internal static string Format(object value, out string type)
        {
            type = value == null || value is string ? null : value.GetType().Name;
            return value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
