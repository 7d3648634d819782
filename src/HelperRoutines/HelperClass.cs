/*
 * Static helpers shared by the add-in, in four groups. The first reads and writes typed values and
 * window positions under a per-user registry key rooted at UserSettings.PICommonRegPath. The
 * second splits AF persist strings into the names along their path, and the third escapes and
 * unescapes characters that symbol and connection-point names can't hold. The last tests AF
 * elements for port kinds, nesting and default attributes. Each registry helper comes in two
 * forms: one works on an open RegistryKey the caller owns, the other opens the key by path
 * (creating it for saves) and disposes it. Reads fall back to the caller's default when the key or
 * value is absent.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.UI;

namespace OSIsoft.AFModeler.HelperRoutines
{
    /// <summary>
    /// Helpers for the registry (under HKCU), AF persist strings, symbol names and AF element tests.
    /// </summary>
    internal static class HelperClass
    {
        /// <summary>
        /// Marker around an escaped character's hexadecimal code. The regex below matches it around
        /// one to four uppercase hex digits, which covers every UTF-16 code unit that Escape can
        /// emit (at most FFFF).
        /// </summary>
        private const string kpszEscape = "_0_";
        private static Regex mEscapedCharRegex = new Regex(kpszEscape + "([0-9A-F]{1,4})" + kpszEscape);

        #region Registry

        /// <summary>
        /// Both paths sit under HKEY_CURRENT_USER below UserSettings.PICommonRegPath. CreateSubKey
        /// opens or creates the key writable, which the Save methods need. OpenSubKey opens it
        /// read-only and gives null when it does not exist, which the Get methods turn into the
        /// caller's default. The caller disposes the returned key.
        /// </summary>
        private static RegistryKey OpenKey(string keyPath, bool bCreate)
        {
            string path = UserSettings.PICommonRegPath + "\\" + keyPath;
            return bCreate ? Registry.CurrentUser.CreateSubKey(path) : Registry.CurrentUser.OpenSubKey(path);
        }

        internal static bool RegistryKeyExists(string keyPath)
        {
            // The key is opened only to test it and is disposed at once; using accepts the null
            // returned for a missing key.
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                return (key != null);
            }
        }

        internal static bool GetBool(RegistryKey key, string name, bool defaultValue)
        {
            object value = key.GetValue(name);
            // SaveBool stores the text "True" or "False", which Convert.ToBoolean reads back. A
            // stored integer converts as nonzero is true. Any other text throws FormatException
            // instead of giving the default.
            return (value == null) ? defaultValue : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        internal static bool GetBool(string keyPath, string name, bool defaultValue)
        {
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                return (key == null) ? defaultValue : GetBool(key, name, defaultValue);
            }
        }

        internal static void SaveBool(RegistryKey key, string name, bool value)
        {
            // Stored as a string value rather than a DWORD, in the invariant "True"/"False" form.
            key.SetValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void SaveBool(string keyPath, string name, bool value)
        {
            using (RegistryKey key = OpenKey(keyPath, true))
            {
                SaveBool(key, name, value);
            }
        }

        internal static string GetRegistryString(RegistryKey key, string name, string defaultValue)
        {
            object value = key.GetValue(name);
            return (value == null) ? defaultValue : value.ToString();
        }

        internal static string GetRegistryString(string keyPath, string name, string defaultValue)
        {
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                return (key == null) ? defaultValue : GetRegistryString(key, name, defaultValue);
            }
        }

        internal static void SaveRegistryString(RegistryKey key, string name, string value)
        {
            key.SetValue(name, value);
        }

        internal static void SaveRegistryString(string keyPath, string name, string value)
        {
            using (RegistryKey key = OpenKey(keyPath, true))
            {
                SaveRegistryString(key, name, value);
            }
        }

        internal static void SavePositionInformation(string keyPath, Point location, Size size)
        {
            // Creates the key if needed; the four numbers are written as DWORD values that
            // GetPositionInformation reads back through GetInt.
            using (RegistryKey key = OpenKey(keyPath, true))
            {
                key.SetValue("Left", location.X);
                key.SetValue("Top", location.Y);
                key.SetValue("Width", size.Width);
                key.SetValue("Height", size.Height);
            }
        }

        /// <summary>
        /// Reads what SavePositionInformation wrote; a missing value leaves its part of the input as it is.
        /// </summary>
        internal static void GetPositionInformation(string keyPath, ref Point location, ref Size size)
        {
            using (RegistryKey key = OpenKey(keyPath, false))
            {
                if (key == null)
                {
                    return;
                }
                // Each current coordinate is the default, so a partly written key changes only the
                // stored parts: with location (100, 50) and only Top = 80 stored, the result is
                // (100, 80).
                location = new Point(GetInt(key, "Left", location.X), GetInt(key, "Top", location.Y));
                size = new Size(GetInt(key, "Width", size.Width), GetInt(key, "Height", size.Height));
            }
        }

        private static int GetInt(RegistryKey key, string name, int defaultValue)
        {
            // GetValue returns the default when the value is absent; a stored string such as "120"
            // is parsed, while non-numeric text throws FormatException.
            return Convert.ToInt32(key.GetValue(name, defaultValue), CultureInfo.InvariantCulture);
        }

        #endregion Registry

        #region Persist strings

        /// <summary>
        /// Names in a persist string ("Kind;{id};\\system\database\element\..."): system, database, then the elements from the top.
        /// </summary>
        internal static string[] GetNamesFromPersistString(string persist)
        {
            // Takes the third ';'-separated field, drops its leading backslashes, cuts off any
            // attribute part after '|' and splits on '\'. For example, once ReplaceSpaceDelimiters
            // has run, "Element;{id};\\Sys\DB\Model1\Pump|Flow" gives Sys, DB, Model1, Pump. Fewer
            // than three fields throws IndexOutOfRangeException.
            string path = AFPersist.ReplaceSpaceDelimiters(persist).Split(';')[2].TrimStart('\\');
            return path.Split('|')[0].Split('\\');
        }

        internal static string GetPISystemFromPersistString(string persist)
        {
            return GetNamesFromPersistString(persist)[0];
        }

        internal static string GetDatabaseFromPersistString(string persist)
        {
            // Needs at least two names in the path; a persist string naming only a PI System
            // throws IndexOutOfRangeException here.
            return GetNamesFromPersistString(persist)[1];
        }

        internal static string GetModelFromPersistString(string persist)
        {
            string[] names = GetNamesFromPersistString(persist);
            // The last name of the path, so this is the model only when the persist string ends at
            // the model; for ...\Model1\Pump it gives Pump.
            return names[names.Length - 1];
        }

        #endregion Persist strings

        #region Names

        private static string Escape(char c)
        {
            // The code is written in uppercase hex with no padding: '-' (0x2D) becomes _0_2D_0_.
            return kpszEscape + ((int)c).ToString("X", CultureInfo.InvariantCulture) + kpszEscape;
        }

        /// <summary>
        /// Symbol names hold ASCII letters, digits and '_'; any other character becomes _0_hex_0_.
        /// </summary>
        internal static string SanitizeString(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                // The c < 128 test keeps out letters and digits of other scripts, which
                // char.IsLetterOrDigit alone would accept; "Pump 1" becomes "Pump_0_20_0_1".
                if ((c < 128 && char.IsLetterOrDigit(c)) || c == '_')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append(Escape(c));
                }
            }
            return sb.ToString();
        }

        internal static string GetUnsanitizedString(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            // Each _0_hex_0_ run becomes the character with that code, so "Pump_0_20_0_1" returns
            // to "Pump 1"; text with no such run comes back as it is.
            return mEscapedCharRegex.Replace(name, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Connection point names can't hold '/' and '&amp;': they are escaped as in SanitizeString.
        /// </summary>
        internal static string GetSanitizedPortName(string portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                return portName;
            }
            // Only these two characters are escaped, so spaces and all others stay as they are:
            // "In/Out" becomes "In_0_2F_0_Out".
            return portName.Replace("/", Escape('/')).Replace("&", Escape('&'));
        }

        internal static string GetUnsanitizedPortName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            // Reverses only the two escapes of GetSanitizedPortName; any other _0_hex_0_ sequence
            // stays encoded.
            return name.Replace(Escape('/'), "/").Replace(Escape('&'), "&");
        }

        internal static string GetSymbolGUIDName(AFBaseElement element)
        {
            // The "N" format gives the 32 hex digits of the ID with no hyphens or braces, so the
            // same ID always yields the same 34-character name.
            return "AF" + element.ID.ToString("N");
        }

        internal static string GetSymbolGUIDName(AFAttribute attribute)
        {
            return "AF" + attribute.ID.ToString("N");
        }

        /// <summary>
        /// The display of a model: the file a double-click on the model's symbol opens.
        /// </summary>
        internal static string GenerateDisplayName(AFModel model, Connect connect)
        {
            // AFUtilities.SymbolName of the model with the .PDI extension added; no folder is part
            // of the result.
            return AFUtilities.SymbolName(model) + ".PDI";
        }

        #endregion Names

        #region AF tests

        /// <summary>
        /// True for a child of an element other than a model.
        /// </summary>
        internal static bool IsASubElement(AFElement element)
        {
            // A null element, a top-level element (no parent) and an element directly under a
            // model all give false.
            return (element != null) && (element.Parent != null) && !(element.Parent is AFModel);
        }

        /// <summary>
        /// True for an element that is not one of the model's own elements.
        /// </summary>
        internal static bool IsASubElement(AFElement element, AFModel model)
        {
            // Unlike the form above, the parent is compared with this one model, so a direct child
            // of a different model counts as a sub-element here.
            return (element != null) && (element.Parent != null) && (element.Parent != model);
        }

        internal static bool IsModel(AFElement element)
        {
            return (element is AFModel);
        }

        private static bool HasPort(AFBaseElement element, AFPortType portType)
        {
            // A null element gives false; the loop stops at the first port of the wanted type.
            if (element != null)
            {
                foreach (AFPort port in element.Ports)
                {
                    if (port.Type == portType)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool HasInputs(AFBaseElement element)
        {
            return HasPort(element, AFPortType.Input);
        }

        internal static bool HasOutputs(AFBaseElement element)
        {
            return HasPort(element, AFPortType.Output);
        }

        internal static bool HasUndirected(AFBaseElement element)
        {
            return HasPort(element, AFPortType.Undirected);
        }

        /// <summary>
        /// A receipt point: flow leaves it (outputs) and none enters it (no inputs).
        /// </summary>
        internal static bool IsReceipt(AFBaseElement element)
        {
            // Undirected ports are not counted, so an element with only undirected ports is
            // neither a receipt nor a ship point.
            return HasOutputs(element) && !HasInputs(element);
        }

        /// <summary>
        /// A ship point: flow enters it (inputs) and none leaves it (no outputs).
        /// </summary>
        internal static bool IsShip(AFBaseElement element)
        {
            return HasInputs(element) && !HasOutputs(element);
        }

        internal static bool ContainsSubElements(AFElement element)
        {
            return (element != null) && (element.Elements.Count > 0);
        }

        /// <summary>
        /// The elements and all their sub-elements.
        /// </summary>
        internal static int GetElementCount(AFElements elements)
        {
            int count = 0;
            foreach (AFElement element in elements)
            {
                // Each element counts once plus all its descendants, found by recursing one level
                // per call: two elements, one of them with three children, give 5.
                count += 1 + GetElementCount(element.Elements);
            }
            return count;
        }

        internal static bool IsElementType(AFBaseElement element, AFElementType elementType)
        {
            return (element != null) && (element.Type == elementType);
        }

        internal static AFAttribute GetDefaultAttribute(AFElement element)
        {
            AFAttribute attribute = element.DefaultAttribute;
            // When the element sets no default attribute of its own, the template's default is
            // looked up on the element by name.
            if ((attribute == null) && (element.Template != null) && (element.Template.DefaultAttribute != null))
            {
                attribute = element.Attributes[element.Template.DefaultAttribute.Name];
            }
            return attribute;
        }

        /// <summary>
        /// The element's attributes named in the ';'-separated list, in its order; absent names are left out.
        /// </summary>
        internal static ArrayList GetAttributes(AFElement element, string names)
        {
            ArrayList attributes = new ArrayList();
            foreach (string name in names.Split(';'))
            {
                // Names are trimmed and blank entries skipped, so "Flow; ;Temp" gives Flow and
                // Temp; a name listed twice is added twice.
                AFAttribute attribute = (name.Trim().Length > 0) ? element.Attributes[name.Trim()] : null;
                if (attribute != null)
                {
                    attributes.Add(attribute);
                }
            }
            return attributes;
        }

        internal static string GetCompositeInfoExtendedInfoString(AFElement element)
        {
            // A missing or non-string property, or a null element, gives an empty string rather
            // than null.
            string info = (element != null) ? element.ExtendedProperties["ProcessBook.AFModeler.Graphic.Composite"] as string : null;
            return info ?? string.Empty;
        }

        internal static bool CheckedOut(AFDatabase database)
        {
            // A null database counts as not checked out.
            return (database != null) && database.IsDirty;
        }

        #endregion AF tests
    }
}
