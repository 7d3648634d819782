// Working replacement for the PI AF SDK (OSIsoft.AF.Asset): elements, element templates, attributes, extended properties.
using System;
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.UnitsOfMeasure;

namespace OSIsoft.AF.Asset
{
    public enum AFElementType { None, Element, ElementTemplate, Model, Notification, NotificationTemplate, ValueFlowsArrow, ViewTemplate, Measurement, ConnectionPoint }

    public class AFElements : AFNamedCollection<AFElement> { }
    public class AFElementTemplates : AFNamedCollection<AFElementTemplate> { }
    public class AFAttributes : AFNamedCollection<AFAttribute> { }
    public class AFAttributeTemplates : AFNamedCollection<AFAttributeTemplate> { }
    public class AFAttributeList : AFNamedCollectionList<AFAttribute> { }

    /// <summary>Extended properties of an element or template; a change checks the owner out.</summary>
    public class AFExtendedProperties : Hashtable
    {
        private readonly AFObject mOwner;
        internal AFExtendedProperties(AFObject owner) { mOwner = owner; }
        public override object this[object key] { get { return base[key]; } set { mOwner.CheckOut(); base[key] = value; } }
        public override void Add(object key, object value) { mOwner.CheckOut(); base.Add(key, value); }
        public override void Remove(object key) { mOwner.CheckOut(); base.Remove(key); }
        public override void Clear() { mOwner.CheckOut(); base.Clear(); }

        internal void Load(XElement n)
        {
            base.Clear();
            foreach (XElement p in n.Elements("ExtendedProperty"))
                base[(string)p.Attribute("Name")] = AFStore.Parse((string)p.Attribute("Value"), (string)p.Attribute("Type"), false);
        }

        internal void Save(XElement n)
        {
            n.Elements("ExtendedProperty").Remove();
            n.AddFirst(Keys.Cast<object>().OrderBy(k => k.ToString()).Select(k =>
            {
                string type, v = AFStore.Format(base[k], out type);
                return new XElement("ExtendedProperty", new XAttribute("Name", k), new XAttribute("Value", v ?? string.Empty), type == null ? null : new XAttribute("Type", type));
            }));
        }
    }

    /// <summary>Common part of elements, element templates and transfers.</summary>
    public abstract class AFBaseElement : AFObject
    {
        internal AFElementType mType;
        internal AFAttributes mAttributes = new AFAttributes();
        internal AFPorts mPorts = new AFPorts();
        private AFExtendedProperties mExt;

        public AFElementType Type { get { return mType; } }
        public AFAttributes Attributes { get { return mAttributes; } }
        public AFPorts Ports { get { return mPorts; } }
        public AFPort DefaultUndirectedPort { get { return mPorts.FirstOrDefault(p => p.Type == AFPortType.Undirected); } }
        public AFExtendedProperties ExtendedProperties { get { return mExt ?? (mExt = new AFExtendedProperties(this)); } }

        internal override AFObject Child(string kind, string name) { return kind == "Ports" ? mPorts[name] : null; }
        internal override AFObject ChildAttribute(string name) { return mAttributes[name]; }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            AFElementType t;
            mType = Enum.TryParse((string)n.Attribute("Type"), true, out t) ? t : AFElementType.None;
            ExtendedProperties.Load(n);
        }
        internal override void SaveOwn(XElement n)
        {
            base.SaveOwn(n);
            ExtendedProperties.Save(n);
        }
    }

    public class AFElement : AFBaseElement
    {
        internal AFElements mElements = new AFElements();
        internal AFElementTemplate mTemplate;
        internal string mDefault;

        public override AFIdentity Identity { get { return AFIdentity.Element; } }
        public AFElements Elements { get { return mElements; } }
        public AFElement Parent { get { return mParent as AFElement; } }
        public AFElementTemplate Template { get { return mTemplate; } }
        /// <summary>The element's own default attribute, else the one its template names.</summary>
        public AFAttribute DefaultAttribute
        {
            get
            {
                string name = mDefault ?? (mTemplate != null && mTemplate.DefaultAttribute != null ? mTemplate.DefaultAttribute.Name : null);
                return name == null ? null : mAttributes[name];
            }
        }

        internal override AFObject Child(string kind, string name) { return kind == null ? mElements[name] : base.Child(kind, name); }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            string t = (string)n.Attribute("Template");
            mTemplate = t == null || Database == null ? null : Database.ElementTemplates[t];
            mDefault = (string)n.Attribute("DefaultAttribute");
        }
    }

    public class AFElementTemplate : AFBaseElement
    {
        internal AFAttributeTemplates mAttributeTemplates = new AFAttributeTemplates();
        internal string mDefault;

        public override AFIdentity Identity { get { return AFIdentity.ElementTemplate; } }
        public AFAttributeTemplate DefaultAttribute { get { return mDefault == null ? null : mAttributeTemplates[mDefault]; } }

        internal override string Segment { get { return "ElementTemplates[" + mName + "]"; } }
        internal override AFObject ChildAttribute(string name) { return mAttributeTemplates[name]; }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            mDefault = (string)n.Attribute("DefaultAttribute");
        }
    }

    /// <summary>Elements of the template get an attribute per attribute template (its Value, UOM, Hidden).</summary>
    public class AFAttributeTemplate : AFObject
    {
        public override AFIdentity Identity { get { return AFIdentity.AttributeTemplate; } }
        public AFElementTemplate ElementTemplate { get { return Up<AFElementTemplate>(); } }

        internal override string Separator { get { return "|"; } }
    }

    /// <summary>
    /// The attribute here only holds the value written in the store file; an AF SDK attribute with
    /// a data reference reads its value through that reference instead.
    /// </summary>
    public class AFAttribute : AFObject
    {
        internal AFAttributes mAttributes = new AFAttributes();
        internal string mValue, mType;
        internal bool mHidden;
        internal UOM mUOM;

        public override AFIdentity Identity { get { return AFIdentity.Attribute; } }
        public AFBaseElement Element { get { return Up<AFBaseElement>(); } }
        public AFAttributes Attributes { get { return mAttributes; } }
        public bool IsHidden { get { return mHidden; } }
        public UOM SourceUOM { get { return mUOM; } }
        /// <summary>The stored value: typed by the store's Type, else a number when it parses, else text.</summary>
        public AFValue GetValue() { return new AFValue(AFStore.Parse(mValue, mType, true), mUOM); }

        internal override string Separator { get { return "|"; } }
        internal override AFObject ChildAttribute(string name) { return mAttributes[name]; }
        internal override void LoadOwn(XElement n)
        {
            base.LoadOwn(n);
            mValue = (string)n.Attribute("Value");
            mType = (string)n.Attribute("Type");
            mHidden = (bool?)n.Attribute("Hidden") ?? false;
            mUOM = UOM.Get((string)n.Attribute("UOM"));
        }
    }

    public class AFValue
    {
        public AFValue(object value, UOM uom)
        {
            Value = value;
            UOM = uom;
        }
        public object Value { get; private set; }
        public UOM UOM { get; private set; }
        public override string ToString() { return Convert.ToString(Value); }
    }
}
