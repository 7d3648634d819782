// Working replacement for the PI AF SDK (OSIsoft.AF): the known PI Systems (the XML store's servers) and their databases.
using System.Linq;
using System.Xml.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Analysis;

namespace OSIsoft.AF
{
    /// <summary>The PI Systems of the store file; every instance lists the same shared objects.</summary>
    public class PISystems : AFNamedCollection<PISystem>
    {
        public PISystems() { AddRange(AFStore.Systems); }
        public string Version { get { return "2.10.0.0"; } }
        public PISystem DefaultPISystem { get { return this.FirstOrDefault(s => s.mDefault) ?? this.FirstOrDefault(); } }
        public void DisconnectAll() { foreach (PISystem s in this) s.Disconnect(); }
    }

    public class AFConnectionInfo
    {
        internal bool mConnected;
        public bool IsConnected { get { return mConnected; } }
    }

    public class PISystem : AFObject
    {
        internal bool mDefault;
        internal AFDatabases mDatabases = new AFDatabases();
        private readonly AFConnectionInfo mInfo = new AFConnectionInfo();

        public override AFIdentity Identity { get { return AFIdentity.PISystem; } }
        public AFConnectionInfo ConnectionInfo { get { return mInfo; } }
        /// <summary>Reading the databases connects, as the AF SDK does.</summary>
        public AFDatabases Databases { get { Connect(); return mDatabases; } }
        public void Connect() { mInfo.mConnected = true; }
        public void Disconnect() { mInfo.mConnected = false; }
        internal override AFObject Child(string kind, string name) { return kind == null ? mDatabases[name] : null; }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            mDefault = (bool?)n.Attribute("Default") ?? false;
        }
    }

    public class AFDatabases : AFNamedCollection<AFDatabase>
    {
        public AFDatabase DefaultDatabase { get { return this.FirstOrDefault(d => d.mDefault) ?? this.FirstOrDefault(); } }
    }

    public class AFDatabase : AFObject
    {
        internal bool mDefault;
        internal AFElements mElements = new AFElements();
        internal AFElementTemplates mTemplates = new AFElementTemplates();
        internal AFNamedCollection<AFAnalysis> mAnalyses = new AFNamedCollection<AFAnalysis>();

        public override AFIdentity Identity { get { return AFIdentity.Database; } }
        public AFElements Elements { get { return mElements; } }
        public AFElementTemplates ElementTemplates { get { return mTemplates; } }

        /// <summary>True while this database or any object in it is checked out.</summary>
        public override bool IsDirty { get { return AFStore.CheckedOut(this).Any(); } }
        /// <summary>Writes every checked-out object of the database to the store file.</summary>
        public override void CheckIn() { AFStore.CheckIn(AFStore.CheckedOut(this).ToList()); }
        public override void UndoCheckOut(bool force) { AFStore.UndoCheckOut(AFStore.CheckedOut(this).ToList()); }
        /// <summary>Re-reads the database from the store file; raises Changed on what others changed.</summary>
        public void Refresh() { AFStore.Refresh(this); }

        internal override AFObject Child(string kind, string name)
        {
            switch (kind)
            {
                case null: return mElements[name];
                case "ElementTemplates": return mTemplates[name];
                case "Analyses": return mAnalyses[name];
            }
            return null;
        }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            mDefault = (bool?)n.Attribute("Default") ?? false;
        }
    }
}
