// Working replacement for the PI AF SDK (OSIsoft.AF): base object, paths, persist strings, check-out, collections.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace OSIsoft.AF
{
    public enum AFIdentity { Unknown, PISystem, Database, Element, ElementTemplate, Attribute, AttributeTemplate, Model, Port, Connection, Analysis, Case, Transfer }
    public enum AFChangeAction { Update, Rename, Delete }
    public enum AFSearchField { Name, Description }
    public enum AFSortField { Name, Description }
    public enum AFSortOrder { Ascending, Descending }

    public interface IPIPersist
    {
        string Persist();
    }

    public interface IAFTransactable
    {
        bool IsDirty { get; }
        int RevisionNumber { get; }
        void CheckIn();
        void UndoCheckOut(bool force);
    }

    public class AFChangedEventArgs : EventArgs
    {
        public AFChangedEventArgs(AFChangeAction action) { Action = action; }
        public AFChangeAction Action { get; private set; }
    }

    /// <summary>Base of every AF object; one instance per store object in the process.</summary>
    public abstract class AFObject : IPIPersist, IAFTransactable
    {
        internal Guid mID;
        internal string mName = string.Empty, mDescription = string.Empty, mSig;
        internal AFObject mParent;
        internal XElement mNode;
        internal bool mDeleted, mCheckedOut;
        internal int mRevision;

        public event EventHandler<AFChangedEventArgs> Changed;

        public Guid ID { get { return mID; } }
        public string UniqueID { get { return mID.ToString("B").ToUpperInvariant(); } }
        /// <summary>
        /// This stub accepts any name and turns null into an empty string. AF SDK instead rejects
        /// an empty name or one holding reserved characters such as '\' or '|'.
        /// </summary>
        public string Name { get { return mName; } set { CheckOut(); mName = value ?? string.Empty; } }
        public string Description { get { return mDescription; } set { CheckOut(); mDescription = value ?? string.Empty; } }
        public bool IsDeleted { get { return mDeleted; } }
        public virtual AFIdentity Identity { get { return AFIdentity.Unknown; } }
        public PISystem PISystem { get { return Up<PISystem>(); } }
        public AFDatabase Database { get { return Up<AFDatabase>(); } }
        public override string ToString() { return mName; }

        internal T Up<T>() where T : AFObject
        {
            for (AFObject o = this; o != null; o = o.mParent)
                if (o is T) return (T)o;
            return null;
        }

        /// <summary>Path segment below the parent, and the separator before it.</summary>
        internal virtual string Segment { get { return mName; } }
        internal virtual string Separator { get { return "\\"; } }

        public string GetPath()
        {
            return mParent == null ? "\\\\" + Segment : mParent.GetPath() + Separator + Segment;
        }

        /// <summary>Child lookup by path segment; kind is the collection name of a "Kind[name]" segment, else null.</summary>
        internal virtual AFObject Child(string kind, string name) { return null; }
        internal virtual AFObject ChildAttribute(string name) { return null; }
        internal virtual void LoadOwn(XElement n)
        {
            mName = (string)n.Attribute("Name") ?? string.Empty;
            mDescription = (string)n.Attribute("Description") ?? string.Empty;
            mRevision = (int?)n.Attribute("Revision") ?? 0;
        }
        internal virtual void SaveOwn(XElement n)
        {
            n.SetAttributeValue("Name", mName);
            n.SetAttributeValue("ID", UniqueID);
            n.SetAttributeValue("Description", mDescription.Length > 0 ? mDescription : null);
            n.SetAttributeValue("Revision", mRevision);
        }

        internal void RaiseChanged(AFChangeAction action)
        {
            EventHandler<AFChangedEventArgs> h = Changed;
            if (h == null) return;
            foreach (EventHandler<AFChangedEventArgs> d in h.GetInvocationList())
            {
                try { d(this, new AFChangedEventArgs(action)); }
                catch (Exception) { }
            }
        }

        public static AFObject FindObject(string path) { return FindObject(path, null); }

        /// <summary>Resolves \\System\Database\Element\Sub|Attribute|Sub, or a path relative to relativeTo.</summary>
        public static AFObject FindObject(string path, AFObject relativeTo)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Trim();
            string attrs = null;
            int bar = path.IndexOf('|');
            if (bar >= 0) { attrs = path.Substring(bar + 1); path = path.Substring(0, bar); }
            AFObject cur = relativeTo;
            if (path.StartsWith("\\\\"))
            {
                path = path.Substring(2);
                int i = path.IndexOf('\\');
                cur = new PISystems()[i < 0 ? path : path.Substring(0, i)];
                path = i < 0 ? string.Empty : path.Substring(i + 1);
            }
            foreach (string seg in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (cur == null) return null;
                int b = seg.IndexOf('[');
                cur = b > 0 && seg.EndsWith("]") ? cur.Child(seg.Substring(0, b), seg.Substring(b + 1, seg.Length - b - 2)) : cur.Child(null, seg);
            }
            if (attrs != null)
                foreach (string a in attrs.Split('|'))
                    cur = cur == null ? null : cur.ChildAttribute(a);
            return cur;
        }

        /// <summary>Persist string: Kind;{ID};path.</summary>
        public string Persist() { return GetType().Name + ";" + UniqueID + ";" + GetPath(); }

        public virtual bool IsDirty { get { return mCheckedOut; } }
        public int RevisionNumber { get { return mRevision; } }
        internal void CheckOut() { mCheckedOut = true; }
        public virtual void CheckIn() { if (IsDirty) AFStore.CheckIn(new[] { this }); }
        public virtual void UndoCheckOut(bool force) { if (IsDirty) AFStore.UndoCheckOut(new[] { this }); }
    }

    /// <summary>Restores an object from its persist string (by ID, else by path).</summary>
    public static class AFGlobalRestorer
    {
        public static object RestoreObject(string persist, object context)
        {
            if (string.IsNullOrEmpty(persist)) return null;
            string[] p = persist.Split(new[] { ';' }, 3);
            if (p.Length < 3) return AFObject.FindObject(persist);
            AFObject o = AFStore.Find(new Guid(p[1]));
            return o ?? AFObject.FindObject(p[2]);
        }
    }

    public interface IAFList<T> : IList<T>
    {
    }

    public class AFCollectionList<T> : List<T>, IAFList<T>
    {
    }

    /// <summary>Collection indexed by position or by (case-insensitive) name; a missing name gives null.</summary>
    public class AFNamedCollection<T> : AFCollectionList<T> where T : AFObject
    {
        public T this[string name]
        {
            get { return Find(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class AFNamedCollectionList<T> : AFNamedCollection<T> where T : AFObject
    {
    }
}
