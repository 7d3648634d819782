// Working replacement for ProcessBook's AF2 dataset (OSIsoft.PB.AF2): binds value, bar and trend symbols to AF attributes
// through "AF2." tag names ("AF2." + the attribute's path, e.g. AF2.\\System\Database\Element|Attribute, optionally ";UOM=unit").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.UnitsOfMeasure;
using PBObjLib;

namespace OSIsoft.PB.AF2
{
    /// <summary>What the dataset calls back on the add-in that hosts the AF connection.</summary>
    public interface IAFConnect
    {
        object FindAndSelectObject(AFObject afObject);
        void ShowElement(object element, bool bShowMessageBox);
        PISystem GetPISystem();
        AFDatabase GetAFDatabase();
    }

    public class AFDatasetController : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class AFDataSet
    {
        private const string Prefix = "AF2.";
        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
        // the data points served: attribute path -> attribute
        private readonly Dictionary<string, AFAttribute> mPoints = new Dictionary<string, AFAttribute>(Cmp);

        public bool IgnoreErrors { get; set; }
        public bool CollectDataInRunModeOnly { get; set; }

        public static string BuildColumnName(IAFConnect connect, AFAttribute attribute, UOM uom)
        {
            string name = Prefix + attribute.GetPath();
            if (uom != null && (attribute.SourceUOM == null || !Cmp.Equals(uom.Abbreviation, attribute.SourceUOM.Abbreviation)))
            {
                name += ";UOM=" + uom.Abbreviation;
            }
            return name;
        }

        public static bool IsAF2Point(string tag)
        {
            return tag != null && tag.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAttributeSymbol(Symbol symbol)
        {
            return (symbol is PBSymLib.Value || symbol is PBSymLib.Bar) && IsAF2Point(symbol.GetTagName(1));
        }

        /// <summary>Rebinds the symbol's AF2 tags to the attributes of the same name (path below the element) of element.</summary>
        public static void RepairSymbol(IAFConnect connect, Symbol symbol, AFElement element)
        {
            if (symbol == null || element == null)
            {
                return;
            }
            string elementPath = element.GetPath();
            Rewrite(symbol, path =>
            {
                int bar = path.IndexOf('|');
                string attr = bar < 0 ? null : path.Substring(bar);
                return attr != null && AFObject.FindObject(attr, element) is AFAttribute ? elementPath + attr : null;
            });
        }

        /// <summary>After element was renamed from oldElementName: its old path in the symbol's AF2 tags becomes the new one.</summary>
        public static void RepairSymbol(Symbol symbol, string oldElementName, AFElement element)
        {
            if (symbol == null || element == null)
            {
                return;
            }
            string newPath = element.GetPath();
            Rewrite(symbol, path =>
            {
                string[] names = ElementPath(path).Substring(2).Split('\\');
                for (int k = 2; k < names.Length; k++)
                {
                    if (Cmp.Equals(names[k], oldElementName))
                    {
                        string oldPath = "\\\\" + string.Join("\\", names, 0, k + 1);
                        if (Cmp.Equals(oldPath.Substring(0, oldPath.Length - oldElementName.Length) + element.Name, newPath))
                        {
                            return newPath + path.Substring(oldPath.Length);
                        }
                    }
                }
                return null;
            });
        }

        /// <summary>Points the symbol's AF2 tags that name an unknown PI System to the add-in's PI System (a known one gets its own
        /// spelling); names keeps the verdict per system name. True when a tag changed.</summary>
        public static bool VerifyPISystemName(IAFConnect connect, Display display, Symbol symbol, ref HybridDictionary names)
        {
            bool changed = false;
            HybridDictionary verdicts = names;
            Rewrite(symbol, path =>
            {
                string system = ElementPath(path).Substring(2).Split('\\')[0];
                if (!verdicts.Contains(system))
                {
                    PISystem known = new PISystems()[system];
                    PISystem current = known ?? connect.GetPISystem();
                    verdicts[system] = current != null ? current.Name : system;
                }
                string name = (string)verdicts[system];
                if (name == system)
                {
                    return null;
                }
                changed = true;
                return "\\\\" + name + path.Substring(2 + system.Length);
            });
            return changed;
        }

        public AFAttribute GetAttribute(Symbol symbol)
        {
            ArrayList list = new ArrayList();
            GetAttributes(symbol, ref list);
            return list.Count > 0 ? (AFAttribute)list[0] : null;
        }

        /// <summary>Adds the attributes the symbol (value, bar, trend, or the members of a composite) is bound to.</summary>
        public void GetAttributes(Symbol symbol, ref ArrayList attributes)
        {
            ArrayList found = attributes ?? (attributes = new ArrayList());
            Rewrite(symbol, path =>
            {
                AFAttribute attribute = Resolve(path);
                if (attribute != null && !found.Contains(attribute))
                {
                    found.Add(attribute);
                }
                return null;
            });
        }

        public bool ContainsAttribute(Symbol symbol, AFAttribute attribute)
        {
            bool contains = false;
            string wanted = attribute == null ? null : attribute.GetPath();
            Rewrite(symbol, path =>
            {
                contains |= Cmp.Equals(path, wanted);
                return null;
            });
            return contains;
        }

        /// <summary>The model named modelName (the display's old model) moved or was renamed to model: tags below it follow.</summary>
        public void RepairDataPoints(Display display, string modelName, AFModel model)
        {
            if (display == null || model == null || string.IsNullOrEmpty(modelName))
            {
                return;
            }
            string modelPath = model.GetPath();
            Symbols symbols = display.Symbols;
            for (int i = 1; i <= symbols.Count; i++)
            {
                Rewrite(symbols.Item(i), path =>
                {
                    string[] names = ElementPath(path).Substring(2).Split('\\');
                    for (int k = 2; k < names.Length; k++)
                    {
                        if (Cmp.Equals(names[k], modelName))
                        {
                            string oldPath = "\\\\" + string.Join("\\", names, 0, k + 1);
                            return Cmp.Equals(oldPath, modelPath) ? null : modelPath + path.Substring(oldPath.Length);
                        }
                    }
                    return null;
                });
            }
        }

        public void RemoveAllData()
        {
            mPoints.Clear();
        }

        private AFAttribute Resolve(string path)
        {
            AFAttribute attribute;
            if (!mPoints.TryGetValue(path, out attribute) || attribute.IsDeleted || !Cmp.Equals(attribute.GetPath(), path))
            {
                attribute = AFObject.FindObject(path) as AFAttribute;
                if (attribute != null)
                {
                    mPoints[path] = attribute;
                }
                else
                {
                    mPoints.Remove(path);
                    if (!IgnoreErrors)
                    {
                        System.Diagnostics.Trace.WriteLine("Unable to resolve " + Prefix + path, "AF2");
                    }
                }
            }
            return attribute;
        }

        private static string ElementPath(string path)
        {
            int bar = path.IndexOf('|');
            return bar < 0 ? path : path.Substring(0, bar);
        }

        /// <summary>Calls edit with the attribute path of each AF2 tag of a value, bar or trend symbol (composites: of their members);
        /// a non-null result replaces the path, the tag's ";UOM=" part is kept.</summary>
        private static void Rewrite(Symbol symbol, Func<string, string> edit)
        {
            Func<string, string> tagEdit = tag =>
            {
                if (tag == null || !tag.StartsWith(Prefix + "\\\\", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                int end = tag.IndexOf(';');
                string path = end < 0 ? tag.Substring(Prefix.Length) : tag.Substring(Prefix.Length, end - Prefix.Length);
                string result = edit(path);
                return result == null ? null : Prefix + result + (end < 0 ? "" : tag.Substring(end));
            };
            string edited;
            if (symbol is Composite)
            {
                GroupedSymbols members = ((Composite)symbol).GroupedSymbols;
                for (int i = 1; i <= members.Count; i++)
                {
                    Rewrite(members.Item(i), edit);
                }
            }
            else if (symbol is PBSymLib.IDualTrend)
            {
                PBSymLib.IDualTrend trend = (PBSymLib.IDualTrend)symbol;
                for (int i = 1; i <= trend.TraceCount; i++)
                {
                    if ((edited = tagEdit(trend.GetTagName(i))) != null)
                    {
                        trend.SetTagName(i, edited);
                    }
                }
            }
            else if ((symbol is PBSymLib.Value || symbol is PBSymLib.Bar) && (edited = tagEdit(symbol.GetTagName(1))) != null)
            {
                if (symbol is PBSymLib.Value)
                {
                    ((PBSymLib.Value)symbol).SetTagName(edited);
                }
                else
                {
                    ((PBSymLib.Bar)symbol).SetTagName(edited);
                }
            }
        }
    }
}
