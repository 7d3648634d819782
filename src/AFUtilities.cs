/*
 * Keeps display symbols in step with AF objects. The helpers read and write named values on
 * displays, symbols and connectors, such as AFElementName, ObjectRestore and AFModel. They find
 * the symbol for an element or attribute, and they hand one symbol's position, named values,
 * attachments, connection points and layers to a replacement symbol. Most methods fetch COM
 * collections and items, pass each one to MyMarshalRelease.ComRelease when done, and swallow
 * exceptions, giving back null, false, zero or an empty string. Symbol identity rests on named
 * values: SetElementNamedValues writes the pair that SymbolIsAnElement, ElementMatchesSymbol and
 * RestoreElement read later.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Drawing;

using PBObjLib;
using PBSymLib;

using OSIsoft.AF;
using OSIsoft.AF.Time;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.Analysis;
using OSIsoft.AF.EventFrame;
using OSIsoft.PB.AF2;
using OSIsoft.AFModeler.HelperRoutines;
using OSIsoft.AF.Diagnostics;
using System.Windows.Forms;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// Methods that return a Symbol, or a list of symbols, give ownership of those wrappers to the
    /// caller. AddLayerSymbol(Display, ...) shows the pattern by releasing what FindSymbol
    /// returned. Static state is limited to the memory-tracking table, two flags and the compiled
    /// connection-point regex.
    /// </summary>
    internal static class AFUtilities
    {
        /// <summary>
        /// Holds a count of live instances for each type name, kept by TrackMemoryAddInstance and
        /// TrackMemoryRemoveInstance. A name is present only while its count is above zero.
        /// </summary>
        internal static Hashtable mTrackMemory = new Hashtable();
        internal static bool mbShowDebug = false;

        /// <summary>
        /// Gates WriteLineSymbol, which returns at once while this is false.
        /// </summary>
        internal static bool mShowSymbolRect = false; // this should be kept false in release bits
        /// <summary>
        /// Matches the connection-point divider followed by one or more digits at the very end of a
        /// name. For example, "Inlet__AF__12" matches at index 5 and "Inlet__AF__x" does not match.
        /// The divider is a const with no regex metacharacters, so it is matched literally and the
        /// initializer does not depend on field order.
        /// </summary>
        private static Regex mConnectionPointRegex = new Regex(AFUtilities.kpszConnectionPointDivider + @"[0-9]+$");
        /// <summary>
        /// Coordinate limits behind the PB-prefixed properties. Top lies above bottom, matching the
        /// upward y used by SymbolBottom. Left -15000 to right 980000 and top 15000 down to bottom
        /// -980000 each span 995000, which is what PBMaximumWidth and PBMaximumHeight return.
        /// </summary>
        private const int kiPBMaximumTop = 15000;
        private const int kiPBMinimumBottom = -980000;
        private const int kiPBMinimumLeft = -15000;
        private const int kiPBMaximumRight = 980000;
        // internal and static
        // connection point const
        internal const string kpszConnectionPointDivider = "__AF__";
        internal const string kpszOldConnectionPointDivider = "_0_DELIMITER_0_";
        internal const string kpszTempConnectionPointName = "_0_TEMPCP_0_";
        internal const string kpszDeletedConnectionPointName = "_0_DELETED_0_";
        /// <summary>
        /// UniquelyName appends this marker plus a counter to make a connection point's name unique
        /// on its symbol.
        /// </summary>
        internal const string kpszUniqueConnectionPointName = "_0_UNIQUE_0_";
        // svg connection point const
        internal const string kpszUniqueSVGName = "SVG_0_SVG_0_";
        // symbol name
        internal const string kpszGroupedName = "_GROUPED";
        /// <summary>
        /// MoveSymbol renames the replaced source symbol to its name plus kpszGroupedName, going
        /// through kpszOldName as a temporary suffix, so the destination can take the original
        /// name.
        /// </summary>
        internal const string kpszOldName = "_OLD_";
        // symbol sizes
        internal const int MAX_PERCENTAGE = 100;
        internal const int METER_SYMBOL_WIDTH = 60;
        internal const int METER_SYMBOL_HEIGHT = 60;
        internal const int SYMBOL_WIDTH = 104;
        internal const int SYMBOL_HEIGHT = 94;
        internal const int FLOW_SYMBOL_WIDTH = 104;
        internal const int FLOW_SYMBOL_HEIGHT = 47;
        /// <summary>
        /// ElementSymbolUnderneath passes this as both inflate amounts when a point is not directly
        /// on a symbol, so near misses still count as hits.
        /// </summary>
        internal const int PROXIMITY_DROP_DISTANCE = 94;
        internal const double kfOffsetMultiplier = 1.618;
        private const int SYMBOL_VERTICAL_OFFSET = 152;
        private const int SYMBOL_HORIZONTAL_OFFSET = 168;
        // internal const
        internal const int FLOW_TEXT_POSITION_PERCENTAGE = 20;
        /// <summary>
        /// Exposed unchanged through SymbolXOffset, SymbolYOffset, MultiplierWidth and
        /// MultiplierHeight.
        /// </summary>
        internal const int kiXOffset = 64;
        internal const int kiYOffset = 58;
        internal const int kiMultiplierWidth = 232;
        internal const int kiMultiplierHeight = 210;

        /// <summary>
        /// Returns RevisionNumber for objects that implement IAFTransactable, and 0 for anything
        /// else, including null, since the as-cast yields null in both cases. SetModelValue stores
        /// this number on the display.
        /// </summary>
        internal static int GetRevisionNumber(object afobject)
        {
            IAFTransactable transactObj;
            transactObj = afobject as IAFTransactable;
            if (transactObj == null)
            {
                return (0);
            }
            else
            {
                return (transactObj.RevisionNumber);
            }
        }

        #region General Utilities

        /// <summary>
        /// Both a non-null reference and IsDeleted being false are needed for an AF object to count
        /// as usable.
        /// </summary>
        internal static bool AFValid(AFObject afobject)
        {
            return (afobject != null) && (!afobject.IsDeleted);
        }

        /// <summary>
        /// Adds the symbol to the layer by name, and only when SymbolInLayer cannot find it there,
        /// so repeated calls leave a single entry. An Add that still throws is ignored.
        /// </summary>
        internal static void AddSymbolToLayer(Symbol symbol, LayerSymbols layerSymbols)
        {
            if (symbol == null || layerSymbols == null)
            {
                return;
            }
            if (!SymbolInLayer(layerSymbols, symbol))
            {
                try
                {
                    layerSymbols.Add(symbol.Name);
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }
        }

        /// <summary>
        /// Puts the symbol and, recursively, every symbol attached to it into the layer. The
        /// dictionary records the symbols already visited, so a symbol reached twice is added and
        /// walked once.
        /// </summary>
        internal static void AddLayerSymbol(LayerSymbols layerSymbols, Symbol symbol)
        {
            if ((layerSymbols == null) || (symbol == null))
            {
                return;
            }
            HybridDictionary dictSymbolsAlreadyAdded = new HybridDictionary();
            AddSymbolToLayer(symbol, layerSymbols);
            // The root is entered before the walk so an attachment cycle leading back to it stops
            // there.
            dictSymbolsAlreadyAdded[symbol] = null;
            AddLayerSymbolAttachments(layerSymbols, symbol, ref dictSymbolsAlreadyAdded);
            // The root is taken out before the release loop, so only wrappers fetched during the
            // walk are released and the caller's own reference stays usable.
            if (dictSymbolsAlreadyAdded.Contains(symbol))
            {
                dictSymbolsAlreadyAdded.Remove(symbol);
            }
            foreach (DictionaryEntry de in dictSymbolsAlreadyAdded)
            {
                Symbol symbolRelease = de.Key as Symbol;
                MyMarshalRelease.ComRelease(symbolRelease);
            }
            dictSymbolsAlreadyAdded.Clear();
        }

        /// <summary>
        /// Empties the layer, or with bOnlyAFObjects removes only the symbols that IsAFObject
        /// accepts. Names are gathered in a first pass and removed in a second. Removing items
        /// while walking the 1-based index would shift later items down and skip some.
        /// </summary>
        internal static void RemoveSymbolsFromLayer(Layer layer, bool bOnlyAFObjects)
        {
            LayerSymbols layerSymbols;
            Symbol symLayer;
            ArrayList arySymNames;
            int i;

            if (layer == null)
            {
                return;
            }
            layerSymbols = layer.LayerSymbols;
            arySymNames = new ArrayList();

            // LayerSymbols is 1-based, so the loop runs from 1 through Count inclusive.
            for (i = 1; i <= layerSymbols.Count; i++)
            {
                symLayer = layerSymbols.Item(i);
                try
                {
                    if (symLayer != null)
                    {
                        // Symbols that are not AF objects are released and skipped, so they stay
                        // in the layer.
                        if ((bOnlyAFObjects) && (!IsAFObject(symLayer)))
                        {
                            MyMarshalRelease.ComRelease(symLayer);
                            continue;
                        }
                        arySymNames.Add(symLayer.Name);
                        MyMarshalRelease.ComRelease(symLayer);
                    }
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }

            // A failed removal of one name is caught and does not stop the others.
            for (i = 0; i < arySymNames.Count; i++)
            {
                try
                {
                    layerSymbols.Remove(arySymNames[i] as string);
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }
            MyMarshalRelease.ComRelease(layerSymbols);
        }

        /// <summary>
        /// Same as passing false, so every symbol in the layer is removed.
        /// </summary>
        internal static void RemoveSymbolsFromLayer(Layer layer)
        {
            if (layer == null)
            {
                return;
            }
            RemoveSymbolsFromLayer(layer, false);
            return;
        }

        /// <summary>
        /// Removes the symbol by name, only when SymbolInLayer finds it in the layer. A removal
        /// that throws is ignored.
        /// </summary>
        internal static void RemoveSymbolFromLayer(Symbol symbol, LayerSymbols layerSymbols)
        {
            if ((symbol == null) || (layerSymbols == null))
            {
                return;
            }
            if (SymbolInLayer(layerSymbols, symbol))
            {
                try
                {
                    layerSymbols.Remove(symbol.Name);
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }
        }

        /// <summary>
        /// Mirror of AddLayerSymbol. It takes the symbol and everything attached to it,
        /// recursively, out of the layer. It uses the same visited dictionary and drops the root
        /// from it before releasing, so the caller's reference is not released.
        /// </summary>
        internal static void RemoveLayerSymbol(LayerSymbols layerSymbols, Symbol symbol)
        {
            HybridDictionary dictSymbolsAlreadyRemoved;

            if ((layerSymbols == null) || (symbol == null))
            {
                return;
            }
            dictSymbolsAlreadyRemoved = new HybridDictionary();
            RemoveSymbolFromLayer(symbol, layerSymbols);
            dictSymbolsAlreadyRemoved[symbol] = null;
            RemoveLayerSymbolAttachments(layerSymbols, symbol, ref dictSymbolsAlreadyRemoved);
            if (dictSymbolsAlreadyRemoved.Contains(symbol))
            {
                dictSymbolsAlreadyRemoved.Remove(symbol);
            }
            foreach (DictionaryEntry de in dictSymbolsAlreadyRemoved)
            {
                Symbol symbolRelease = de.Key as Symbol;
                MyMarshalRelease.ComRelease(symbolRelease);
            }
            dictSymbolsAlreadyRemoved.Clear();
        }

        /// <summary>
        /// Resolves the element to its symbol with FindSymbol and updates the layer from that
        /// symbol. The reference FindSymbol returns is released here afterwards. Nothing happens
        /// when no symbol matches.
        /// </summary>
        internal static void AddLayerSymbol(Display disp, LayerSymbols layerSymbols, AFBaseElement element)
        {
            if ((disp == null) || (layerSymbols == null) || (element == null))
            {
                return;
            }
            Symbol symbol = FindSymbol(disp, element);
            if (symbol != null)
            {
                AddLayerSymbol(layerSymbols, symbol);
                MyMarshalRelease.ComRelease(symbol);
            }
        }

        /// <summary>
        /// Same resolution as the AddLayerSymbol overload above, but removes the symbol and its
        /// attachments from the layer.
        /// </summary>
        internal static void RemoveLayerSymbol(Display disp, LayerSymbols layerSymbols, AFBaseElement element)
        {
            if ((disp == null) || (layerSymbols == null) || (element == null))
            {
                return;
            }
            Symbol symbol = FindSymbol(disp, element);
            if (symbol != null)
            {
                RemoveLayerSymbol(layerSymbols, symbol);
                MyMarshalRelease.ComRelease(symbol);
            }
        }

        /// <summary>
        /// A symbol counts as an element symbol whenever it carries an AFElementName named value,
        /// whatever that value is. SetElementNamedValues and SetModelValue write it.
        /// </summary>
        internal static bool SymbolIsAnElement(Symbol sym)
        {
            if (sym == null)
            {
                return (false);
            }

            bool bIsAnElement = false;

            try
            {
                bIsAnElement = SymbolNamedValueExists(sym, "AFElementName");
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            return bIsAnElement;
        }

        /// <summary>
        /// Transfer symbols are recognised by an AFTransferName named value, which
        /// SetTransferNamedValues writes. Any exception reads as not a transfer.
        /// </summary>
        internal static bool SymbolIsATransfer(Symbol sym)
        {
            try
            {
                return ((SymbolNamedValueExists(sym, "AFTransferName")));
            }

            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            return (false);
        }

        /// <summary>
        /// Checks run left to right and stop at the first true one. The attribute test is
        /// AFDataSet's, not IsAttributeSymbol in this class. A connector counts only when both of
        /// its ends sit on element symbols.
        /// </summary>
        internal static bool IsAFObject(Symbol symbol)
        {
            return ((SymbolIsAnElement(symbol)) || (SymbolIsATransfer(symbol)) || (IsElementLabelSymbol(symbol)) || (OSIsoft.PB.AF2.AFDataSet.IsAttributeSymbol(symbol)) || (IsConnection(symbol)));
        }

        /// <summary>
        /// A display is a model display when its AFModel named value is non-empty.
        /// GetDisplayNamedValue yields null when that value is missing or is not a string, and both
        /// cases read as false.
        /// </summary>
        internal static bool IsModelDisplay(Display disp)
        {
            if (disp == null)
            {
                return (false);
            }
            String strModel = GetDisplayNamedValue(disp, "AFModel");
            if ((strModel == null) || (strModel.Length == 0))
            {
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// Returns true as soon as one selected symbol is an element symbol, or a transfer symbol
        /// when bIncludeTransfers is set. Each wrapper is released before the test result is used.
        /// Any exception during the walk gives false.
        /// </summary>
        internal static bool ElementSymbolsSelected(SelectedSymbols selectedSymbols, bool bIncludeTransfers)
        {
            if (selectedSymbols == null)
            {
                return (false);
            }
            try
            {
                for (int i = 1; i <= selectedSymbols.Count; i++)
                {
                    Symbol symbol = selectedSymbols.Item(i);
                    if (symbol != null)
                    {
                        bool bElementSymbol = AFUtilities.SymbolIsAnElement(symbol);
                        if (!bElementSymbol && bIncludeTransfers)
                        {
                            bElementSymbol = AFUtilities.SymbolIsATransfer(symbol);
                        }
                        MyMarshalRelease.ComRelease(symbol);
                        if (bElementSymbol)
                        {
                            return (true);
                        }
                    }
                }
            }
            catch
            {
                // continue
                return (false);
            }
            return (false);
        }

        /// <summary>
        /// Binds a display to a model. The model's persist string replaces the display's AFModel
        /// value. When an earlier value existed, each symbol's element reference and the data
        /// points are moved from the old model to the new one. The display then records the model's
        /// UniqueID under AFElementName, and bKeepInModelSync as bool.ToString text, "True" or
        /// "False". The result is true only when RepairDisplayEventHandler yields a handler and no
        /// step throws. A null connect also ends in false through the catch.
        /// </summary>
        internal static bool SetModelValue(Connect connect, Display disp, AFModel model, bool bKeepInModelSync, bool bUpdateModelRevision)
        {
            if ((disp == null) || (model == null))
            {
                return (false);
            }
            bool bSet = false;
            try
            {
                DisplayEventHandler deh = connect.RepairDisplayEventHandler(disp, model);
                if (deh != null)
                {
                    IPIPersist pipersist = model;
                    // Read before the overwrite below, so the old model can still be recognised in
                    // the symbols' named values.
                    String strOldPersist = GetDisplayNamedValue(disp, "AFModel");
                    String strNewPersist = pipersist.Persist();
                    UpdateOrAddNamedValue(disp, "AFModel", strNewPersist);
                    if ((strOldPersist != null) && (strOldPersist.Length > 0) && (strNewPersist != null))
                    {
                        // RepairDataPoints receives the model name taken from the old persist
                        // string, together with the new model object.
                        string strModel = HelperClass.GetModelFromPersistString(strOldPersist);
                        RepairAllNamedValues(disp, strOldPersist, strNewPersist, model);
                        connect.Dataset.RepairDataPoints(disp, strModel, model);
                    }
                    UpdateOrAddNamedValue(disp, "AFElementName", model.UniqueID);
                    UpdateOrAddNamedValue(disp, "KeepInModelSync", bKeepInModelSync.ToString());
                    if (bUpdateModelRevision)
                    {
                        UpdateModelRevisionNumber(disp, GetRevisionNumber(model));
                    }
                    bSet = true;
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            return bSet;
        }

        /// <summary>
        /// Returns the raw value object without a cast, so a non-string value such as an int comes
        /// back intact, unlike with GetSymbolNamedValue. A missing name or a failed lookup gives
        /// null.
        /// </summary>
        internal static object GetNamedValueObject(Layer layer, string namedValue)
        {
            if ((layer == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (null);
            }
            PBNamedValues nvs = null;
            object objValue = null;
            try
            {
                nvs = layer.NamedValues;
                PBNamedValue nv = null;
                nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    objValue = nv.Value;
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                //continue
            }
            MyMarshalRelease.ComRelease(nvs);
            return (objValue);
        }

        /// <summary>
        /// Same raw lookup on a symbol's named values. IsNameElementLabelSymbol and
        /// IsDescriptionElementLabelSymbol read ElementLabel through it.
        /// </summary>
        internal static object GetNamedValueObject(Symbol sym, string namedValue)
        {
            if ((sym == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (null);
            }
            PBNamedValues nvs = null;
            object objValue = null;
            try
            {
                nvs = sym.NamedValues;
                PBNamedValue nv = null;
                nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    objValue = nv.Value;
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                //continue
            }
            MyMarshalRelease.ComRelease(nvs);
            return (objValue);
        }

        /// <summary>
        /// Only value and bar symbols are considered, and only their first tag, index 1, is tested
        /// with AFDataSet.IsAF2Point. Any exception reads as false.
        /// </summary>
        internal static bool IsAttributeSymbol(Symbol sym)
        {
            bool bIsPointSymbol = false;
            if (sym != null)
            {
                try
                {
                    if ((sym is IDualValue) || (sym is IDualBar))
                    {
                        string strTag = sym.GetTagName(1);
                        bIsPointSymbol = OSIsoft.PB.AF2.AFDataSet.IsAF2Point(strTag);
                    }
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }
            return bIsPointSymbol;
        }

        /// <summary>
        /// Builds the name from the element's sanitized GUID-based symbol name, then makes it
        /// unique on the display. ignoreSymbol is treated as absent, so a symbol can keep its own
        /// name.
        /// </summary>
        internal static string FindElementSymbolUniqueName(Display disp, AFElement element, Symbol ignoreSymbol)
        {
            if ((disp == null) || (element == null))
            {
                return (string.Empty);
            }
            string strName = AFUtilities.SymbolName(element);
            return FindSymbolUniqueName(disp, strName, ignoreSymbol);
        }

        /// <summary>
        /// Tries name, then name_1, name_2 and so on until no other symbol holds the candidate.
        /// Each suffix goes on the original name rather than stacking. Example: with Pump and
        /// Pump_1 taken, the loop checks Pump, then Pump_1, and returns Pump_2. A symbol equal to
        /// ignoreSymbol does not count as taken.
        /// </summary>
        internal static string FindSymbolUniqueName(Display disp, string name, Symbol ignoreSymbol)
        {
            if ((disp == null) || (name == null) || (name.Length == 0))
            {
                return (string.Empty);
            }

            int iUnique = 1;
            string strName = name;
            Symbol symbol;
            while (true)
            {
                symbol = FindSymbolByName(disp, strName, ignoreSymbol);
                if ((symbol == null) || (symbol == ignoreSymbol))
                {
                    break;
                }
                MyMarshalRelease.ComRelease(symbol);
                strName = name + "_" + iUnique.ToString();
                iUnique++;
            }
            return (strName);
        }

        /// <summary>
        /// Same suffix scheme as FindSymbolUniqueName, but no symbol is ignored, so the attribute's
        /// own existing symbol makes its base name count as taken.
        /// </summary>
        internal static string FindAttributeSymbolUniqueName(Display disp, AFAttribute attribute)
        {
            if ((disp == null) || (attribute == null))
            {
                return (string.Empty);
            }

            int iUnique = 1;
            string strName = AFUtilities.SymbolName(attribute);
            string strTestName = strName;
            Symbol symbol;
            while (true)
            {
                symbol = FindSymbolByName(disp, strTestName, null);
                if (symbol == null)
                {
                    break;
                }
                MyMarshalRelease.ComRelease(symbol);
                strTestName = strName + "_" + iUnique.ToString();
                iUnique++;
            }
            return (strTestName);
        }

        /// <summary>
        /// Both overloads pass HelperClass.GetSymbolGUIDName through SanitizeString. FindSymbol,
        /// FindElement and the unique-name helpers therefore derive the same name for the same
        /// object.
        /// </summary>
        internal static string SymbolName(AFBaseElement element)
        {
            string strName = HelperClass.GetSymbolGUIDName(element);
            return (HelperClass.SanitizeString(strName));
        }

        internal static string SymbolName(AFAttribute attribute)
        {
            string strName = HelperClass.GetSymbolGUIDName(attribute);
            return (HelperClass.SanitizeString(strName));
        }

        /// <summary>
        /// Item throws for an unknown name, so the catch turns not-found into null. When the symbol
        /// found is ignoreSymbol, it is released and null is returned, which lets callers ask
        /// whether some other symbol holds the name. The Symbols collection is released in finally,
        /// and a returned symbol belongs to the caller.
        /// </summary>
        internal static Symbol FindSymbolByName(Display disp, string name, Symbol ignoreSymbol)
        {
            if ((disp == null) || (name == null) || (name.Length == 0))
            {
                return (null);
            }
            Symbols symbols = null;
            Symbol sym = null;
            try
            {
                symbols = disp.Symbols;
                sym = symbols.Item(name); // This function throws exception if the symbol is not found
                IsConnector(sym);
                if (sym == ignoreSymbol)
                {
                    MyMarshalRelease.ComRelease(sym);
                    sym = null;
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbols);
            }
            return (sym);
        }

        /// <summary>
        /// Tries the symbol named after the element first and accepts it only when its
        /// AFElementName equals the element's UniqueID. If that fails, it scans the display's
        /// symbols in order and returns the first element symbol carrying the same UniqueID. Each
        /// rejected wrapper is released, and the returned one belongs to the caller.
        /// </summary>
        internal static Symbol FindSymbol(Display disp, AFBaseElement element)
        {
            if ((disp == null) || (element == null))
            {
                return (null);
            }

            Symbol sym = FindSymbolByName(disp, SymbolName(element), null);
            if (sym != null)
            {
                if (AFUtilities.ElementMatchesSymbol(element.UniqueID, sym))
                {
                    return sym; // we have found the right symbol
                }
                MyMarshalRelease.ComRelease(sym);
            }

            // Fallback path, for a display that holds the element's symbol under a name other than
            // the computed one.
            string strUId = element.UniqueID;
            Symbols symbols = disp.Symbols;
            try
            {
                for (int i = 1; i <= symbols.Count; i++)
                {
                    sym = symbols.Item(i);
                    if (sym != null)
                    {
                        if ((AFUtilities.SymbolIsAnElement(sym)) && (AFUtilities.ElementMatchesSymbol(strUId, sym)))
                        {
                            return sym;
                        }
                        MyMarshalRelease.ComRelease(sym);
                    }
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(symbols);
            }
            return null;
        }

        /// <summary>
        /// Check if the given symbol belongs to the specified element
        /// </summary>
        /// <param name="elementID"></param>
        /// <param name="sym"></param>
        /// <returns></returns>
        internal static bool ElementMatchesSymbol(string elementID, Symbol sym)
        {
            if ((elementID == null) || (sym == null))
            {
                return (false);
            }
            try
            {
                // Exact, case-sensitive comparison with the stored value. A missing named value
                // reads as null and does not equal a non-null id.
                string strNamedValue = GetSymbolNamedValue(sym, "AFElementName");
                return (strNamedValue == elementID);
            }
            catch
            {
                // continue
            }
            return (false);
        }

        /// <summary>
        /// Convenience overload that compares through the element's UniqueID. Any exception reading
        /// it gives false.
        /// </summary>
        internal static bool ElementMatchesSymbol(AFBaseElement element, Symbol sym)
        {
            if ((element == null) || (sym == null))
            {
                return (false);
            }
            try
            {
                return (AFUtilities.ElementMatchesSymbol(element.UniqueID, sym));
            }
            catch
            {
                // continue
            }
            return (false);
        }

        /// <summary>
        /// Rebuilds an object from the ObjectRestore persist string that SetSymObjectValue writes.
        /// An empty or missing value gives null. The explicit IPIPersist cast throws if
        /// GetPIPersistObject returns an object of another type.
        /// </summary>
        internal static object GetRestoreObject(Symbol sym)
        {
            if (sym == null)
            {
                return (null);
            }
            String strPersist = GetSymbolNamedValue(sym, "ObjectRestore");
            if ((strPersist == null) || (strPersist.Length == 0))
            {
                return (null);
            }
            IPIPersist pipersistObj = (IPIPersist)AFPersist.GetPIPersistObject(strPersist);
            return pipersistObj;
        }

        /// <summary>
        /// Writes the two values that mark a connector as a transfer. The name is read by
        /// GetTransferName and SymbolIsATransfer, and the persist string by RestoreTransfer.
        /// Returns false on null input or when something throws. UpdateOrAddNamedValue swallows its
        /// own errors, so a write that fails inside it still returns true.
        /// </summary>
        internal static bool SetTransferNamedValues(PBObjLib.IDualConnector connector, AFTransfer transfer)
        {
            if ((connector == null) || (transfer == null))
            {
                return (false);
            }
            bool bSet = false;
            try
            {
                UpdateOrAddNamedValue(connector, "AFTransferName", transfer.Name);
                IPIPersist pipersist = transfer;
                UpdateOrAddNamedValue(connector, "AFTransferPIPersist", pipersist.Persist());
                bSet = true;
            }
            catch
            {
                // continue
            }
            return bSet;
        }

        /// <summary>
        /// Gives null when the persist value is missing or restores to something other than an
        /// AFTransfer.
        /// </summary>
        internal static AFTransfer RestoreTransfer(Symbol sym)
        {
            if (sym == null)
            {
                return (null);
            }
            String strPersist = AFUtilities.GetSymbolNamedValue(sym, "AFTransferPIPersist");
            if ((strPersist == null) || (strPersist.Length == 0))
            {
                return (null);
            }
            return AFPersist.GetPIPersistObject(strPersist) as AFTransfer;
        }

        /// <summary>
        /// A null connector gives string.Empty, while a connector without AFTransferName gives
        /// null, from GetSymbolNamedValue.
        /// </summary>
        internal static string GetTransferName(PBObjLib.IDualConnector connector)
        {
            if (connector == null)
            {
                return string.Empty;
            }
            return GetSymbolNamedValue(connector, "AFTransferName");
        }

        /// <summary>
        /// Gives null when ObjectRestore is missing or holds an object that is not an AFElement.
        /// </summary>
        internal static AFElement RestoreElement(Symbol sym)
        {
            return GetRestoreObject(sym) as AFElement;
        }

        /// <summary>
        /// Matches by Name, not by reference, and returns the list's own entry. A list item that is
        /// not a PBSymLib.IDualConnector makes the cast throw, which ends the search with null.
        /// </summary>
        internal static PBSymLib.IDualConnector FindConnector(System.Collections.ArrayList connectors, PBSymLib.IDualConnector connector)
        {
            if ((connectors == null) || (connectors.Count <= 0))
            {
                return (null);
            }
            if (connector == null)
            {
                return (null);
            }
            try
            {
                for (int i = 0; i < connectors.Count; i++)
                {
                    PBSymLib.IDualConnector connectorResult = (PBSymLib.IDualConnector)connectors[i];
                    if ((connectorResult != null) && (connectorResult.Name == connector.Name))
                    {
                        // found a match
                        return (connectorResult);
                    }
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            return (null);
        }


        /// <summary>
        /// Returns true if there is no limit on the number of connections to this port
        /// </summary>
        internal static bool UnlimitedConnections(AFPort port)
        {
            if (port == null)
            {
                return (false);
            }
            return (port.MaxConnections == 0);
        }

        /// <summary>
        /// Returns the maximum number of connections allowed on this port
        /// </summary>
        internal static int GetMaxConnections(AFPort port)
        {
            if (port == null)
            {
                return (0);
            }
            if (UnlimitedConnections(port))
            {
                // Unlimited ports report int.MaxValue, so callers can compare connection counts
                // against the result without a special case. A null port gives 0.
                return (int.MaxValue);
            }
            return (port.MaxConnections);
        }

        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise AFBaseElement.Equals decides.
        /// </summary>
        internal static bool ElementsEqual(AFBaseElement element1, AFBaseElement element2)
        {
            if ((element1 == null) && (element2 == null))
            {
                return (true);
            }
            if ((element1 != null) && (element2 == null))
            {
                return (false);
            }
            if ((element1 == null) && (element2 != null))
            {
                return (false);
            }
            return (element1.Equals(element2));
        }

        /// <summary>
        /// Same null rules as ElementsEqual, applied to ports.
        /// </summary>
        internal static bool PortsEqual(AFPort port1, AFPort port2)
        {
            if ((port1 == null) && (port2 == null))
            {
                return (true);
            }
            if ((port1 != null) && (port2 == null))
            {
                return (false);
            }
            if ((port1 == null) && (port2 != null))
            {
                return (false);
            }
            return (port1.Equals(port2));
        }

        internal static bool ElementPortsEqual(AFBaseElement element1, AFPort port1, AFBaseElement element2, AFPort port2)
        {
            return ((ElementsEqual(element1, element2)) && (PortsEqual(port1, port2)));
        }

        /// <summary>
        /// Two connections are equivalent when Equals says so, or when source matches source and
        /// destination matches destination. If connection1's source port is Generic, a crosswise
        /// match also counts. Example: A.p to B.q and B.q to A.p are equivalent only when the first
        /// connection's source port is Generic. Both null counts as equivalent, and one null does
        /// not.
        /// </summary>
        internal static bool ConnectionsAreEquivalent(AFConnection connection1, AFConnection connection2)
        {
            if ((connection1 == null) && (connection2 == null))
            {
                return true;
            }
            if (connection1 == null || connection2 == null)
            {
                return false;
            }
            if (connection1.Equals(connection2))
            {
                return true; // Ports are in the same order
            }
            bool bFoundMatch = ElementPortsEqual(connection1.Source, connection1.SourcePort, connection2.Source, connection2.SourcePort) &&
                               ElementPortsEqual(connection1.Destination, connection1.DestinationPort, connection2.Destination, connection2.DestinationPort);
            if ((!bFoundMatch) && (connection1.SourcePort.Type == AFPortType.Generic))
            {
                bFoundMatch = ElementPortsEqual(connection1.Source, connection1.SourcePort, connection2.Destination, connection2.DestinationPort) &&
                              ElementPortsEqual(connection1.Destination, connection1.DestinationPort, connection2.Source, connection2.SourcePort);
            }
            return (bFoundMatch);
        }

        /// <summary>
        /// Asks the connection's model for the connections on its source element and source port
        /// name, then counts those equivalent to it under ConnectionsAreEquivalent. A source that
        /// is not an AFElement is passed as null by the as-cast. A missing model gives 0.
        /// </summary>
        internal static int FindMatchingConnectionCount(AFConnection connection)
        {
            if (connection == null)
            {
                return (0);
            }
            AFModel model = connection.Model;
            if (model == null)
            {
                return (0);
            }
            int iMatchingConnectionCount = 0;
            AFCollectionList<AFConnection> connections = model.GetConnections(connection.Source as AFElement, connection.SourcePort.Name);
            if (connections != null)
            {
                for (int i = 0; i < connections.Count; i++)
                {
                    if (ConnectionsAreEquivalent(connection, connections[i]))
                    {
                        iMatchingConnectionCount++;
                    }
                }
            }
            return (iMatchingConnectionCount);
        }

        /// <summary>
        /// Saves the current fill style, fill colour and background colour as named values, then
        /// paints the symbol in the given colour. If any of those named values already exists, the
        /// symbol is taken as already painted and left alone. That way a second call cannot
        /// overwrite the saved originals with the unattached colour. RestoreUnattachedSymbolColor
        /// reads them back.
        /// </summary>
        internal static void UpdateUnattachedSymbolColor(Symbol symbol, Color unattachedMeterColor)
        {
            if (symbol == null)
            {
                return;
            }
            if (SymbolNamedValueExists(symbol, "FillStyle") ||
                SymbolNamedValueExists(symbol, "FillColor") ||
                SymbolNamedValueExists(symbol, "BackgroundColor"))
            {
                return; //already modified
            }

            // Packs the colour as 0xBBGGRR. Example: R=0x12, G=0x34, B=0x56 sums to 0x12 + 0x3400
            // + 0x560000 = 0x563412. Alpha is dropped.
            int greenInt = unattachedMeterColor.G * 0x0100;
            int blueInt = unattachedMeterColor.B * 0x010000;

            // symbol colors are stored as BGR
            int color = unattachedMeterColor.R + blueInt + greenInt;

            int i;
            // Toolbox symbols also have a fill style, which is saved and switched to invisible.
            // Other symbols only have their fill and background colours saved and replaced.
            if (symbol.Type == (int)ConstantsEnum.pbluTBSymbol)
            {
                TBSymbol symTB = (TBSymbol)symbol;
                i = (int)symTB.FillStyle;
                UpdateOrAddNamedValue(symbol, "FillStyle", i.ToString());
                i = symTB.FillColor;
                UpdateOrAddNamedValue(symbol, "FillColor", i.ToString());
                i = symbol.BackgroundColor;
                UpdateOrAddNamedValue(symbol, "BackgroundColor", i.ToString());
                symTB.FillStyle = pbTBFillStyle.pbluTBFillInvisible;
                symTB.FillColor = color; //solid fill style does not respect the 'unattached' fill color              
                symbol.BackgroundColor = color;
            }
            else
            {
                i = symbol.FillColor;
                UpdateOrAddNamedValue(symbol, "FillColor", i.ToString());
                i = symbol.BackgroundColor;
                UpdateOrAddNamedValue(symbol, "BackgroundColor", i.ToString());
                
                symbol.BackgroundColor = color;
                symbol.FillColor = color;
            }
        }

        /// <summary>
        /// Writes back each saved value that is present and non-empty, parsing it as a base-10 int.
        /// It then removes all three named values whether or not they existed, so a later
        /// UpdateUnattachedSymbolColor saves fresh originals. A saved value that is not an integer
        /// makes Convert.ToInt32 throw out of this method.
        /// </summary>
        internal static void RestoreUnattachedSymbolColor(Symbol symbol)
        {
            if (symbol == null)
            {
                return;
            }
            if (symbol.Type == (int)ConstantsEnum.pbluTBSymbol)
            {
                TBSymbol symTB = (TBSymbol)symbol;
                if (SymbolNamedValueExists(symbol, "FillStyle"))
                {
                    string value = GetSymbolNamedValue(symbol, "FillStyle");
                    if (!string.IsNullOrEmpty(value))
                    {
                        symTB.FillStyle = (pbTBFillStyle)Convert.ToInt32(value, 10);
                    }
                }
                if (SymbolNamedValueExists(symbol, "FillColor"))
                {
                    string value = GetSymbolNamedValue(symbol, "FillColor");
                    if (!string.IsNullOrEmpty(value))
                    {
                        symTB.FillColor = Convert.ToInt32(value, 10);
                    }
                }
                if (SymbolNamedValueExists(symbol, "BackgroundColor"))
                {
                    string value = GetSymbolNamedValue(symbol, "BackgroundColor");
                    if (!string.IsNullOrEmpty(value))
                    {
                        symTB.BackgroundColor = Convert.ToInt32(value, 10);
                    }
                }
            }
            else
            {
                if (SymbolNamedValueExists(symbol, "FillColor"))
                {
                    string value = GetSymbolNamedValue(symbol, "FillColor");
                    if (value != null && (value.Length > 0))
                    {
                        symbol.FillColor = Convert.ToInt32(value, 10);
                    }
                }
                if (SymbolNamedValueExists(symbol, "BackgroundColor"))
                {
                    string value = GetSymbolNamedValue(symbol, "BackgroundColor");
                    if (value != null && (value.Length > 0))
                    {
                        symbol.BackgroundColor = Convert.ToInt32(value, 10);
                    }
                }
            }

            RemoveNamedValue(symbol, "FillStyle");
            RemoveNamedValue(symbol, "FillColor");
            RemoveNamedValue(symbol, "BackgroundColor");
        }

        /// <summary>
        /// A missing name is not an error: a throwing Remove is caught, and the collection is
        /// released in finally either way.
        /// </summary>
        internal static void RemoveNamedValue(IDualSymbol symbol, String namedValue)
        {
            if ((symbol == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return;
            }
            PBNamedValues nvs = null;
            try
            {
                nvs = symbol.NamedValues;
                nvs.Remove(namedValue);
            }
            catch
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(nvs);
            }
            return;
        }

        /// <summary>
        /// Clears every named value on the symbol. MoveSymbol uses this so the replaced source
        /// symbol no longer passes SymbolIsAnElement or SymbolIsATransfer.
        /// </summary>
        internal static void RemoveNamedValues(IDualSymbol symbol)
        {
            if (symbol == null)
            {
                return;
            }
            PBNamedValues nvs = null;
            try
            {
                nvs = symbol.NamedValues;
                if (nvs != null)
                {
                    nvs.Clear();
                }
                return;
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(nvs);
            }
            return;
        }

        /// <summary>
        /// Stores obj's persist string under ObjectRestore, the value GetRestoreObject reads back.
        /// Objects that fail AFHelper.AFValid or do not implement IPIPersist leave the symbol
        /// untouched.
        /// </summary>
        internal static void SetSymObjectValue(IDualSymbol sym, object obj)
        {
            if ((sym == null) || (!OSIsoft.AF.UI.AFHelper.AFValid(obj)))
            {
                return;
            }
            try
            {
                IPIPersist pipersist = obj as IPIPersist;
                if (pipersist != null)
                {
                    UpdateOrAddNamedValue(sym, "ObjectRestore", pipersist.Persist());
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
        }

        /// <summary>
        /// Writes both named values that tie a symbol to an element: ObjectRestore, to rebuild the
        /// element, and AFElementName, its UniqueID, for matching. RepairAllNamedValues calls this
        /// to point a symbol at a relocated element.
        /// </summary>
        internal static void SetElementNamedValues(IDualSymbol sym, AFElement afElt)
        {
            if ((sym == null) || (afElt == null))
            {
                return;
            }
            try
            {
                AFUtilities.SetSymObjectValue(sym, afElt);
                AFUtilities.UpdateOrAddNamedValue(sym, "AFElementName", afElt.UniqueID);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
        }

        /// <summary>
        /// Moves connector ends from symSource to the connection point of the same name on
        /// symDestination. The connectors are first copied into a list, so the loop that reassigns
        /// ends does not read the live collection. An end moves only when the destination's lookup
        /// yields a point. Connector symbols themselves are rejected.
        /// </summary>
        internal static void MoveConnectors(Symbol symDestination, Symbol symSource, Connectors inConnectors)
        {
            if ((symDestination == null) || (symSource == null) || (inConnectors == null))
            {
                return;
            }
            if (IsConnector(symDestination) || IsConnector(symSource))
            {
                return;
            }
            ArrayList aryFromConns = new ArrayList();
            for (int i = 1; i <= inConnectors.Count; i++)
            {
                PBObjLib.IDualConnector connector = inConnectors.Item(i);
                if (connector != null)
                {
                    aryFromConns.Add(connector);
                }
            }
            ConnectionPoints cps = symDestination.ConnectionPoints;
            for (int i = 0; i < aryFromConns.Count; i++)
            {
                PBObjLib.IDualConnector connector = aryFromConns[i] as PBObjLib.IDualConnector;
                if (connector != null)
                {
                    Symbol fromSymbol = connector.FromConnection.Symbol;
                    Symbol toSymbol;
                    // == compares wrapper references to decide whether this end belongs to
                    // symSource. The same test is applied to the To end below, so a connector with
                    // both ends on the source has both moved.
                    if (fromSymbol == symSource)
                    {
                        ConnectionPoint cp = cps.Item(connector.FromConnection.Name);
                        if (cp != null)
                        {
                            connector.FromConnection = cp;
                        }
                        MyMarshalRelease.ComRelease(cp);
                    }
                    toSymbol = connector.ToConnection.Symbol;
                    if (toSymbol == symSource)
                    {
                        ConnectionPoint cp = cps.Item(connector.ToConnection.Name);
                        if (cp != null)
                        {
                            connector.ToConnection = cp;
                        }
                        MyMarshalRelease.ComRelease(cp);
                    }
                    MyMarshalRelease.ComRelease(fromSymbol);
                    MyMarshalRelease.ComRelease(toSymbol);
                }
            }
            MyMarshalRelease.ComRelease(cps);
            return;
        }

        /// <summary>
        /// The destination's named values are cleared first, so afterwards it holds what was copied
        /// from the source rather than a merge of both.
        /// </summary>
        internal static void CopyNamedValues(Symbol symDestination, Symbol symSource)
        {
            if ((symDestination == null) || (symSource == null))
            {
                return;
            }
            PBNamedValues nvsSource = symSource.NamedValues;
            PBNamedValues nvsDestination = symDestination.NamedValues;
            nvsDestination.Clear();
            for (int i = 1; i <= nvsSource.Count; i++)
            {
                PBNamedValue nv = nvsSource.Item(i);
                nvsDestination.Copy(nv, true);
                MyMarshalRelease.ComRelease(nv);
            }
            MyMarshalRelease.ComRelease(nvsSource);
            MyMarshalRelease.ComRelease(nvsDestination);
        }

        /// <summary>
        /// Moves attachments from symSource to symDestination. A connector and a non-connector
        /// cannot trade them, so mixed pairs return at once. Ordinary symbols move attachments by
        /// name, and the destination's list is cleared first. Connectors copy each attachment's
        /// line position and placement into AttachmentInfo records before adding the attachment
        /// again on the destination.
        /// </summary>
        internal static void MoveAttachments(Symbol symDestination, Symbol symSource)
        {
            if ((symDestination == null) || (symSource == null))
            {
                return;
            }
            bool bIsDestinationConnector = IsConnector(symDestination);
            bool bIsSourceConnector = IsConnector(symSource);
            if ((bIsDestinationConnector && (!bIsSourceConnector)) || ((!bIsDestinationConnector) && (bIsSourceConnector)))
            {
                return;
            }
            try
            {
                if (!bIsDestinationConnector)
                {
                    SymbolAttachments sas = symSource.SymbolAttachments;
                    SymbolAttachments sad = symDestination.SymbolAttachments;
                    sad.Clear();
                    // Names are gathered before anything is removed, because removing from sas
                    // while walking its 1-based index would shift later entries.
                    ArrayList arySymNames = new ArrayList();
                    for (int i = 1; i <= sas.Count; i++)
                    {
                        Symbol symCurrent = sas.Item(i);
                        arySymNames.Add(symCurrent.Name);
                        MyMarshalRelease.ComRelease(symCurrent);
                    }
                    for (int i = 0; i < arySymNames.Count; i++)
                    {
                        // Each name leaves the source even when the destination then refuses it,
                        // so a refused attachment ends up attached to neither symbol.
                        sas.Remove(arySymNames[i]);
                        try
                        {
                            sad.Add(arySymNames[i]);
                        }
                        catch (Exception) // SystemExceptions.ICoreInvalidArgument
                        {
                            // continue - we can't add that attachment to symDestination
                        }
                    }
                    MyMarshalRelease.ComRelease(sas);
                    MyMarshalRelease.ComRelease(sad);
                }
                else
                {
                    PBObjLib.IDualConnector connectorDestination = (PBObjLib.IDualConnector)symDestination;
                    // Order matters here: the destination is emptied, the source's attachments are
                    // recorded and added to the destination, and only then are they removed from
                    // the source.
                    RemoveConnectorAttachments(connectorDestination);
                    PBObjLib.IDualConnector connectorSource = (PBObjLib.IDualConnector)symSource;
                    PBObjLib.Attachments attachments = connectorSource.Attachments;
                    ArrayList aryConnectors = new ArrayList();
                    for (int i = 1; i <= attachments.Count; i++)
                    {
                        PBObjLib.IDualAttachment dualAttachment = attachments.Item(i);
                        if ((dualAttachment != null) && (dualAttachment.Symbol != null))
                        {
                            aryConnectors.Add(new AttachmentInfo(dualAttachment.Symbol, dualAttachment.AttachmentLinePosition, dualAttachment.AttachmentPlacement));
                        }
                        MyMarshalRelease.ComRelease(dualAttachment);
                    }
                    for (int i = 0; i < aryConnectors.Count; i++)
                    {
                        AttachmentInfo attachInfo = aryConnectors[i] as AttachmentInfo;
                        if ((attachInfo != null) && (attachInfo.Symbol != null))
                        {
                            PBObjLib.IDualAttachment dualAttachment = connectorDestination.Attachments.Add(attachInfo.Symbol, attachInfo.AttachmentLinePosition, attachInfo.AttachmentPlacement);
                            MyMarshalRelease.ComRelease(dualAttachment);
                        }
                    }
                    RemoveConnectorAttachments(connectorSource);
                    MyMarshalRelease.ComRelease(attachments);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue - might throw an exception, if it can't add a symbol as an attachment
            }
        }

        /// <summary>
        /// Works only on connector pairs. It hands both ends of the source connector to the
        /// destination, then sets the source's ends to null, leaving the source unconnected.
        /// </summary>
        internal static void MoveConnectorInfo(Symbol symDestination, Symbol symSource)
        {
            if ((symDestination == null) || (symSource == null))
            {
                return;
            }
            if (!IsConnector(symDestination) || !IsConnector(symSource))
            {
                return;
            }
            PBObjLib.IDualConnector connectorDestination = (PBObjLib.IDualConnector)symDestination;
            PBObjLib.IDualConnector connectorSource = (PBObjLib.IDualConnector)symSource;
            connectorDestination.FromConnection = connectorSource.FromConnection;
            connectorDestination.ToConnection = connectorSource.ToConnection;
            connectorSource.FromConnection = null;
            connectorSource.ToConnection = null;
        }

        /// <summary>
        /// For each source point, makes sure the destination has a point of the same name, adding
        /// one with the same ratios and drawing direction when missing. It then moves the
        /// connectors on that point with MoveConnectors. With bDeleteSourceConnectionPoints, the
        /// source points are removed afterwards by deleting index 1 once per original point, since
        /// each removal shifts the rest down. Connectors are skipped.
        /// </summary>
        internal static void CopyConnectionPoints(Symbol symDestination, Symbol symSource, bool bDeleteSourceConnectionPoints)
        {
            if ((symDestination == null) || (symSource == null))
            {
                return;
            }
            if (IsConnector(symDestination) || IsConnector(symSource))
            {
                return;
            }
            ConnectionPoints cps = symSource.ConnectionPoints;
            ConnectionPoints cpd = symDestination.ConnectionPoints;
            for (int i = 1; i <= cps.Count; i++)
            {
                ConnectionPoint cpCurrent = cps.Item(i);
                string strName = cpCurrent.Name;
                ConnectionPoint cpNamed = null;
                try
                {
                    // Item throws for an unknown name, which leaves cpNamed null so the point is
                    // created below.
                    cpNamed = cpd.Item(strName);
                }
                catch // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
                if (cpNamed == null)
                {
                    try
                    {
                        cpNamed = cpd.Add(strName, cpCurrent.WidthRatio, cpCurrent.HeightRatio);
                        cpNamed.DrawingFromDirection = cpCurrent.DrawingFromDirection;
                    }
                    catch (Exception) // SystemExceptions.ICoreInvalidArgument
                    {
                        // continue - this might fail, if we already have max number of connection points defined
                    }
                }
                try
                {
                    MoveConnectors(symDestination, symSource, cpCurrent.Connectors);
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
                MyMarshalRelease.ComRelease(cpCurrent);
                MyMarshalRelease.ComRelease(cpNamed);
            }

            if (bDeleteSourceConnectionPoints)
            {
                int iCount = cps.Count;
                for (int i = 0; i < iCount; i++)
                {
                    cps.Remove(1);
                }
            }
            MyMarshalRelease.ComRelease(cps);
            MyMarshalRelease.ComRelease(cpd);
        }

        /// <summary>
        /// Makes the destination connector's endpoint list match the source's in count and
        /// coordinates. Example: a source with 4 endpoints and a destination with 2 gets 2 inserted
        /// at the end, while a source with 2 and a destination with 5 has index 1 removed 3 times.
        /// Then every X and Y is copied. UserCalculate is forced true while the points are edited.
        /// </summary>
        internal static void CopyEndPoints(PBObjLib.IDualConnector dualConnectorDestination, PBObjLib.IDualConnector dualConnectorSource)
        {
            if ((dualConnectorDestination == null) || (dualConnectorSource == null))
            {
                return;
            }
            dualConnectorDestination.UserCalculate = true;
            PBObjLib.IDualEndpoints epsDestination = null;
            PBObjLib.IDualEndpoints epsSource = null;
            try
            {
                epsDestination = dualConnectorDestination.Endpoints;
                epsSource = dualConnectorSource.Endpoints;
                int iDiffCount = epsSource.Count - epsDestination.Count;
                if (0 < iDiffCount) // more endpoints in source
                {
                    for (int i = 0; i < iDiffCount; i++)
                    {
                        // New points are inserted at the current end with the extreme PB limits.
                        // The copy loop below overwrites every point's coordinates.
                        epsDestination.Insert(epsDestination.Count, PBMinimumLeft, PBMaximumRight);
                    }
                }
                else if (iDiffCount < 0) // less endpoints in the source
                {
                    iDiffCount = -iDiffCount;
                    for (int i = 0; i < iDiffCount; i++)
                    {
                        epsDestination.Remove(1);
                    }
                }
                PBObjLib.IDualEndpoint eptDestination = null;
                PBObjLib.IDualEndpoint eptSource = null;
                for (int i = 1; i <= epsSource.Count; i++)
                {
                    eptDestination = epsDestination.Item(i);
                    eptSource = epsSource.Item(i);
                    eptDestination.X = eptSource.X;
                    eptDestination.Y = eptSource.Y;
                    MyMarshalRelease.ComRelease(eptDestination);
                    MyMarshalRelease.ComRelease(eptSource);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(epsDestination);
                MyMarshalRelease.ComRelease(epsSource);
                // Runs in finally, so the destination's UserCalculate ends equal to the source's
                // even when copying throws.
                dualConnectorDestination.UserCalculate = dualConnectorSource.UserCalculate;
            }
        }

        /// <summary>
        /// Ordinary symbols copy Top and Left, plus Width and Height when asked. Connectors get the
        /// source's endpoints instead. Mixed connector and non-connector pairs are left untouched.
        /// </summary>
        internal static void CopyLocationAndSize(Symbol symDestination, Symbol symSource, bool bCopyWidthAndHeight)
        {
            if ((symDestination == null) || (symSource == null))
            {
                return;
            }
            bool bIsDestinationConnector = IsConnector(symDestination);
            bool bIsSourceConnector = IsConnector(symSource);
            if ((bIsDestinationConnector && (!bIsSourceConnector)) || ((!bIsDestinationConnector) && (bIsSourceConnector)))
            {
                return;
            }
            if (!bIsDestinationConnector)
            {
                symDestination.Top = symSource.Top;
                symDestination.Left = symSource.Left;
                if (bCopyWidthAndHeight)
                {
                    symDestination.Width = symSource.Width;
                    symDestination.Height = symSource.Height;
                }
            }
            else // Connectors
            {
                CopyEndPoints(symDestination as PBObjLib.IDualConnector, symSource as PBObjLib.IDualConnector);
            }
        }

        /// <summary>
        /// Deletes index 1 Count times, because each removal shifts the rest down. Three removals
        /// from a 3-item list leave it empty.
        /// </summary>
        internal static void RemoveConnectorAttachments(PBObjLib.IDualConnector connector)
        {
            if (connector == null)
            {
                return;
            }
            PBObjLib.Attachments attachments = connector.Attachments;
            int iCount = attachments.Count;
            for (int i = 0; i < iCount; i++)
            {
                attachments.Remove(1);
            }
            MyMarshalRelease.ComRelease(attachments);
        }

        /// <summary>
        /// If symSource is attached to a master symbol or connector, puts symDestination in its
        /// place. The source is detached, and with bRename the destination takes the source's name
        /// while the source becomes name__old. Then the destination is attached, with the same line
        /// position and placement when the master is a connector. Detaching comes first because
        /// SymbolAttachments.Remove finds the source by name, and after the rename that name
        /// belongs to the destination.
        /// </summary>
        internal static void MoveToMaster(Display display, Symbol symDestination, Symbol symSource, bool bRename)
        {
            if ((display == null) || (symDestination == null) || (symSource == null))
            {
                return;
            }
            bool bIsDestinationConnector = IsConnector(symDestination);
            bool bIsSourceConnector = IsConnector(symSource);
            if ((bIsDestinationConnector && (!bIsSourceConnector)) || ((!bIsDestinationConnector) && (bIsSourceConnector)))
            {
                return;
            }
            String strSource = symSource.Name;
            int iPosition = 0;
            Symbol symMaster = null;
            PBObjLib.IDualConnector connectorMaster = null;
            PBObjLib.pbAttachmentPosition iPlacement = PBObjLib.pbAttachmentPosition.pbluDefaultSymAttachmentPosition;
            PBObjLib.Attachments attachments = null;
            SymbolAttachments symAttachments = null;
            try
            {
                int iIndex = -1;
                symMaster = GetMasterSymbol(display, symSource, out iIndex);
                if (symMaster != null)
                {
                    if (IsConnector(symMaster))
                    {
                        if (bIsDestinationConnector)
                        {
                            RemoveConnectorAttachments((PBObjLib.IDualConnector)symDestination);
                        }
                        // iIndex is 1-based. It stays -1 when GetMasterSymbol did not find the
                        // source in the connector's list, so connector attachments move only when
                        // the position is known.
                        if (0 < iIndex)
                        {
                            connectorMaster = (PBObjLib.IDualConnector)symMaster;
                            attachments = connectorMaster.Attachments;
                            PBObjLib.IDualAttachment attachment = attachments.Item(iIndex);
                            iPosition = attachment.AttachmentLinePosition;
                            iPlacement = attachment.AttachmentPlacement;
                            attachments.Remove(iIndex);
                        }
                    }
                    else
                    {
                        symAttachments = symMaster.SymbolAttachments;
                        symAttachments.Remove(strSource);
                    }
                }
                if (bRename)
                {
                    symSource.Name = strSource + "__old";
                    symDestination.Name = strSource;
                }
                if (symMaster != null)
                {
                    if (connectorMaster != null)
                    {
                        if (attachments != null)
                        {
                            PBObjLib.IDualAttachment attachment = attachments.Add(symDestination, iPosition, iPlacement);
                            MyMarshalRelease.ComRelease(attachment);
                        }
                    }
                    else if (symAttachments != null)
                    {
                        symAttachments.Add(symDestination);
                    }
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(attachments);
                MyMarshalRelease.ComRelease(symAttachments);
            }
        }

        /// <summary>
        /// Removes the symbol's name from the LayerSymbols of every layer on the display. A layer
        /// that does not hold it throws and is skipped, and each layer's wrappers are released in
        /// the inner finally.
        /// </summary>
        internal static void RemoveFromAllLayers(Display display, Symbol symbol)
        {
            if ((display == null) || (symbol == null))
            {
                return;
            }
            Layers layers = null;
            try
            {
                layers = display.Layers;
                if (layers != null)
                {
                    string strSymbolName = symbol.Name;
                    for (int i = 1; i <= layers.Count; i++)
                    {
                        Layer layer = null;
                        LayerSymbols layerDest = null;
                        try
                        {
                            layer = layers.Item(i);
                            if (layer != null)
                            {
                                layerDest = layer.LayerSymbols;
                                if (layerDest != null)
                                {
                                    layerDest.Remove(strSymbolName);
                                }
                            }
                        }
                        catch // SystemExceptions.ICoreInvalidArgument
                        {
                            // continue
                        }
                        finally
                        {
                            MyMarshalRelease.ComRelease(layer);
                            MyMarshalRelease.ComRelease(layerDest);
                        }
                    }
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(layers);
            }
        }

        /// <summary>
        /// Copy the layers from symSource to symDestination. symDestination will have the same layer as does symSource after this operation.
        /// </summary>
        /// <param name="display"></param>
        /// <param name="symDestination"></param>
        /// <param name="symSource"></param>
        internal static void CopyLayers(Display display, Symbol symDestination, Symbol symSource)
        {
            if ((display == null) || (symDestination == null) || (symSource == null))
            {
                return;
            }
            Layers layers = null;
            try
            {
                // first remove symbol from all layers
                RemoveFromAllLayers(display, symDestination);
                // copy the layers
                layers = symSource.Layers;

                if (layers != null)
                {
                    // The layers come from the source symbol's own Layers list, and the
                    // destination is added to each one by name. A failure on one layer does not
                    // stop the rest.
                    string strDest = symDestination.Name;
                    for (int i = 1; i <= layers.Count; i++)
                    {
                        Layer layer = null;
                        LayerSymbols layerDest = null;
                        try
                        {
                            layer = layers.Item(i);
                            if (layer != null)
                            {
                                layerDest = layer.LayerSymbols;
                                if (layerDest != null)
                                {
                                    layerDest.Add(strDest);
                                }
                            }
                        }
                        catch (Exception) // SystemExceptions.ICoreInvalidArgument
                        {
                            // continue
                        }
                        finally
                        {
                            MyMarshalRelease.ComRelease(layer);
                            MyMarshalRelease.ComRelease(layerDest);
                        }
                    }
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(layers);
            }
        }

        /// <summary>
        /// Hands a symbol's identity to another symbol in a fixed order: geometry, named values,
        /// attachments, connection points (the source's points are kept), connector ends, then the
        /// master attachment with the rename to name__old, and finally layers. CopyLayers runs
        /// after the rename, so it adds the destination to the layers under its new name. Returns
        /// false for nulls or when both arguments are the same symbol.
        /// </summary>
        internal static bool CopySymbol(Display display, Symbol symDestination, Symbol symSource, bool bCopyWidthAndHeight)
        {
            if ((display == null) || (symDestination == null) || (symSource == null))
            {
                return (false);
            }
            if (symSource == symDestination)
            {
                return (false);
            }
            CopyLocationAndSize(symDestination, symSource, bCopyWidthAndHeight);
            CopyNamedValues(symDestination, symSource);
            MoveAttachments(symDestination, symSource);
            CopyConnectionPoints(symDestination, symSource, false);
            MoveConnectorInfo(symDestination, symSource);
            MoveToMaster(display, symDestination, symSource, true);
            CopyLayers(display, symDestination, symSource);
            return (true);
        }

        /// <summary>
        /// Like CopySymbol, but location, attachment and master steps can be switched off, and the
        /// source is emptied. Its connection points are deleted, its named values cleared, and it
        /// is renamed out of the way.
        /// </summary>
        internal static bool MoveSymbol(Display display, Symbol symDestination, Symbol symSource, bool bLocationAndSize, bool bMoveAttachments, bool bMoveToMaster)
        {
            if ((display == null) || (symDestination == null) || (symSource == null))
            {
                return (false);
            }
            if (symSource == symDestination)
            {
                return (false);
            }
            if (bLocationAndSize)
            {
                CopyLocationAndSize(symDestination, symSource, true);
            }
            CopyNamedValues(symDestination, symSource);
            if (bMoveAttachments)
            {
                MoveAttachments(symDestination, symSource);
            }
            CopyConnectionPoints(symDestination, symSource, true);
            MoveConnectorInfo(symDestination, symSource);
            if (bMoveToMaster)
            {
                MoveToMaster(display, symDestination, symSource, true);
            }

            // Three-step rename, so the destination can take the name while the source still
            // exists. Example: source Pump becomes Pump_GROUPED_OLD_, the destination becomes
            // Pump, and the source ends as Pump_GROUPED, or as Pump_GROUPED_1 if that name is
            // taken.
            String strSource = symSource.Name;
            try
            {
                String strOldName = strSource + AFUtilities.kpszGroupedName;
                symSource.Name = strOldName + AFUtilities.kpszOldName; // temporary                
                symDestination.Name = strSource;
                symSource.Name = AFUtilities.FindSymbolUniqueName(display, strOldName, null);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // If any rename throws, the source tries to get its original name back. A failure
                // there is ignored too.
                try
                {
                    symSource.Name = strSource;
                }
                catch
                {
                    // continue
                }
            }
            // Clearing the source's named values after the rename means it no longer passes
            // SymbolIsAnElement or SymbolIsATransfer.
            RemoveNamedValues(symSource);
            CopyLayers(display, symDestination, symSource);
            return (true);
        }

        /// <summary>
        /// Updates the value in place when the name exists, otherwise adds it. Values are stored as
        /// given, so a non-string value reads back as null through GetSymbolNamedValue, whose
        /// string cast throws and is caught.
        /// </summary>
        internal static void UpdateOrAddNamedValue(PBObjLib.IDualConnector connector, String namedValue, Object oValue)
        {
            if ((connector == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return;
            }
            PBNamedValues nvs = null;
            try
            {
                nvs = connector.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    nv.Value = oValue;
                    MyMarshalRelease.ComRelease(nv);
                }
                else
                {
                    nv = nvs.Add(namedValue, oValue);
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(nvs);
        }

        /// <summary>
        /// Same update-or-add rule as the connector overload, for any IDualSymbol. Errors are
        /// swallowed, so callers cannot tell whether the write happened.
        /// </summary>
        internal static void UpdateOrAddNamedValue(IDualSymbol sym, String namedValue, Object oValue)
        {
            if ((sym == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return;
            }
            PBNamedValues nvs = null;
            try
            {
                nvs = sym.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    nv.Value = oValue;
                    MyMarshalRelease.ComRelease(nv);
                }
                else
                {
                    nv = nvs.Add(namedValue, oValue);
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(nvs);
        }

        /// <summary>
        /// A lookup that throws and a null result both count as absent. Both wrappers are released
        /// before returning.
        /// </summary>
        internal static bool SymbolNamedValueExists(Symbol sym, String namedValue)
        {
            if ((sym == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (false);
            }
            PBNamedValues nvs = null;
            PBNamedValue nv = null;
            try
            {
                nvs = sym.NamedValues;
                nv = nvs.Item(namedValue);
            }
            catch
            {
                // continue
            }

            bool binPB = (nv != null);
            MyMarshalRelease.ComRelease(nv);
            MyMarshalRelease.ComRelease(nvs);
            return binPB;
        }

        /// <summary>
        /// Null or empty arguments return string.Empty, but a missing name or a non-string value
        /// returns null. This is why callers test for both null and empty.
        /// </summary>
        internal static string GetSymbolNamedValue(Symbol sym, String namedValue)
        {
            if ((sym == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (string.Empty);
            }            
            PBNamedValues nvs = null;
            string pbNamedValue = null;
            try
            {
                nvs = sym.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    pbNamedValue = (string)nv.Value;
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(nvs);
            return (pbNamedValue);
        }

        /// <summary>
        /// Same contract as the Symbol overload: string.Empty for bad arguments, and null when the
        /// value is missing or not a string.
        /// </summary>
        internal static string GetSymbolNamedValue(PBObjLib.IDualConnector connector, String namedValue)
        {
            if ((connector == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (string.Empty);
            }
            PBNamedValues nvs = null;
            string pbNamedValue = null;
            try
            {
                nvs = connector.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    pbNamedValue = (string)nv.Value;
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(nvs);
            return (pbNamedValue);
        }

        /// <summary>
        /// Looks the symbol up in the layer by name. A lookup that throws or returns null means not
        /// in the layer, and a wrapper that was found is released before returning.
        /// </summary>
        internal static bool SymbolInLayer(LayerSymbols layerSymbols, Symbol symbol)
        {
            if ((layerSymbols == null) || (symbol == null))
            {
                return (false);
            }
            try
            {
                Symbol symLayer = layerSymbols.Item(symbol.Name);
                if (symLayer != null)
                {
                    MyMarshalRelease.ComRelease(symLayer);
                    return (true);
                }
            }
            catch
            {
                // continue
            }
            return (false);
        }

        /// <summary>
        /// Name-based lookup in the attachment list. A throwing or null lookup means not attached.
        /// </summary>
        internal static bool SymbolAttached(SymbolAttachments symbolAttachments, string name)
        {
            if ((symbolAttachments == null) || (name == null) || (name.Length == 0))
            {
                return (false);
            }
            try
            {
                Symbol symAttached = symbolAttachments.Item(name);
                if (symAttached != null)
                {
                    MyMarshalRelease.ComRelease(symAttached);
                    return (true);
                }
            }
            catch
            {
                // continue
            }
            return (false);
        }

        internal static bool SymbolAttached(SymbolAttachments symbolAttachments, Symbol symbol)
        {
            if ((symbolAttachments == null) || (symbol == null))
            {
                return (false);
            }
            return AFUtilities.SymbolAttached(symbolAttachments, symbol.Name);
        }

        // dictSymbolsAlreadyAdded is a Hash Table of uniquely added symbols
        internal static void AddLayerSymbolAttachments(LayerSymbols layerSymbols, Symbol symbol, ref HybridDictionary symbolsAlreadyInLayer)
        {
            if ((layerSymbols == null) || (symbol == null) || (symbolsAlreadyInLayer == null))
            {
                return;
            }

            // Ordinary symbols list attachments as Symbols, while connectors hold attachment
            // records whose Symbol property must be read. The two cases therefore walk different
            // collections under the same visit rule.
            if (symbol.Type != (int)ConstantsEnum.pbluConnector)
            {
                SymbolAttachments symbolAttachments = symbol.SymbolAttachments;
                for (int i = 1; i <= symbolAttachments.Count; i++)
                {
                    Symbol symAttachment = symbolAttachments.Item(i);
                    if (symAttachment != null)
                    {
                        // A symbol enters the dictionary before it is recursed into, so a cycle or
                        // shared attachment visits each symbol once. Wrappers kept in the
                        // dictionary are released later by AddLayerSymbol, and a repeat visit
                        // releases its extra wrapper here.
                        if (!symbolsAlreadyInLayer.Contains(symAttachment))
                        {
                            if (!SymbolInLayer(layerSymbols, symAttachment))
                            {
                                layerSymbols.Add(symAttachment.Name);
                            }
                            symbolsAlreadyInLayer[symAttachment] = null; // value doesn't matter
                            AddLayerSymbolAttachments(layerSymbols, symAttachment, ref symbolsAlreadyInLayer);
                        }
                        else
                        {
                            MyMarshalRelease.ComRelease(symAttachment);
                        }
                    }
                }
                MyMarshalRelease.ComRelease(symbolAttachments);
            }
            else
            {
                PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                PBSymLib.IDualAttachments Attachments = connector.Attachments;
                for (int i = 1; i <= Attachments.Count; i++)
                {
                    PBSymLib.IDualAttachment attachment = Attachments.Item(i);
                    if (attachment != null)
                    {
                        Symbol symAttachment = attachment.Symbol as Symbol;
                        if (symAttachment != null)
                        {
                            if (!symbolsAlreadyInLayer.Contains(symAttachment))
                            {
                                if (!SymbolInLayer(layerSymbols, symAttachment))
                                {
                                    layerSymbols.Add(symAttachment.Name);
                                }
                                symbolsAlreadyInLayer[symAttachment] = null; // value doesn't matter
                                AddLayerSymbolAttachments(layerSymbols, symAttachment, ref symbolsAlreadyInLayer);
                            }
                            else
                            {
                                MyMarshalRelease.ComRelease(symAttachment);
                            }
                        }
                    }
                    MyMarshalRelease.ComRelease(attachment);
                }
                MyMarshalRelease.ComRelease(Attachments);
            }
        }

        /// <summary>
        /// Same traversal as AddLayerSymbolAttachments, removing each symbol reached from the layer
        /// when it is there. The dictionary plays the same visited and ownership role for
        /// RemoveLayerSymbol.
        /// </summary>
        internal static void RemoveLayerSymbolAttachments(LayerSymbols layerSymbols, Symbol symbol, ref HybridDictionary symbolsAlreadyRemoved)
        {
            if ((layerSymbols == null) || (symbol == null) || (symbolsAlreadyRemoved == null))
            {
                return;
            }

            if (symbol.Type != (int)ConstantsEnum.pbluConnector)
            {
                SymbolAttachments symbolAttachments = symbol.SymbolAttachments;
                for (int i = 1; i <= symbolAttachments.Count; i++)
                {
                    Symbol symAttachment = symbolAttachments.Item(i);
                    if (symAttachment != null)
                    {
                        if (!symbolsAlreadyRemoved.Contains(symAttachment))
                        {
                            if (SymbolInLayer(layerSymbols, symAttachment))
                            {
                                layerSymbols.Remove(symAttachment.Name);
                            }
                            symbolsAlreadyRemoved[symAttachment] = null; // value doesn't matter
                            RemoveLayerSymbolAttachments(layerSymbols, symAttachment, ref symbolsAlreadyRemoved);
                        }
                        else
                        {
                            MyMarshalRelease.ComRelease(symAttachment);
                        }
                    }
                }
                MyMarshalRelease.ComRelease(symbolAttachments);
            }
            else
            {
                PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                PBSymLib.IDualAttachments Attachments = connector.Attachments;
                for (int i = 1; i <= Attachments.Count; i++)
                {
                    PBSymLib.IDualAttachment attachment = Attachments.Item(i);
                    if (attachment != null)
                    {
                        Symbol symAttachment = attachment.Symbol as Symbol;
                        if (symAttachment != null)
                        {
                            if (!symbolsAlreadyRemoved.Contains(symAttachment))
                            {
                                if (SymbolInLayer(layerSymbols, symAttachment))
                                {
                                    layerSymbols.Remove(symAttachment.Name);
                                }
                                symbolsAlreadyRemoved[symAttachment] = null; // value doesn't matter
                                RemoveLayerSymbolAttachments(layerSymbols, symAttachment, ref symbolsAlreadyRemoved);
                            }
                            else
                            {
                                MyMarshalRelease.ComRelease(symAttachment);
                            }
                        }
                    }
                    MyMarshalRelease.ComRelease(attachment);
                }
                MyMarshalRelease.ComRelease(Attachments);
            }
        }

        /// <summary>
        /// Re-targets each symbol's element reference after a model's persist string changes. Each
        /// ObjectRestore value is split into names: index 0 is the system, index 1 the database,
        /// and index 2 onward the element path. The system is swapped only if it matches the old
        /// one, the database only if the system matched, and the first path name only if both did,
        /// all compared case-insensitively. A symbol whose new path resolves is rewritten through
        /// SetElementNamedValues. One whose path does not resolve loses its AFElementName.
        /// </summary>
        internal static void RepairAllNamedValues(Display disp, string oldPersist, string newPersist, AFModel model)
        {
            if (oldPersist == newPersist)
            {
                return;
            }
            string oldPISystem = HelperClass.GetPISystemFromPersistString(oldPersist);
            string oldDatabase = HelperClass.GetDatabaseFromPersistString(oldPersist);
            string oldModel = HelperClass.GetModelFromPersistString(oldPersist);
            string newPISystem = HelperClass.GetPISystemFromPersistString(newPersist);
            string newDatabase = HelperClass.GetDatabaseFromPersistString(newPersist);
            string newModel = HelperClass.GetModelFromPersistString(newPersist);
            Symbols symbols = disp.Symbols;
            for (int i = 1; i <= symbols.Count; i++)
            {
                Symbol sym = symbols.Item(i);
                if (sym != null)
                {
                    String elementPersist = GetSymbolNamedValue(sym, "ObjectRestore");
                    if ((elementPersist != null) && (elementPersist.Length > 0))
                    {
                        try
                        {
                            // Example: names SysA, DbA, ModelA, Tank, with old SysA, DbA, ModelA
                            // and new SysB, DbB, ModelB, become SysB, DbB, ModelB, Tank. The
                            // lookup below then finds ModelB in DbB's Elements and Tank under it.
                            string[] astr = HelperClass.GetNamesFromPersistString(elementPersist);
                            string aPISystem = astr[0];
                            string aDatabase = astr[1];
                            if (aPISystem.Equals(oldPISystem, StringComparison.OrdinalIgnoreCase))
                            {
                                aPISystem = newPISystem;
                                if (aDatabase.Equals(oldDatabase, StringComparison.OrdinalIgnoreCase))
                                {
                                    aDatabase = newDatabase;
                                    if ((astr.Length > 2) && (astr[2].Equals(oldModel, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        astr[2] = newModel;
                                    }
                                }
                            }
                            AFElement element = null;
                            PISystems systems = new PISystems();
                            PISystem system = systems[aPISystem];
                            if (system != null)
                            {
                                AFDatabase database = system.Databases[aDatabase];
                                if (database != null)
                                {
                                    // Resolution starts at the database's top-level Elements and
                                    // descends one level per name. The first missing name stops it
                                    // with element null. A names array with only two entries also
                                    // leaves element null.
                                    for (int j = 2; j < astr.Length; j++)
                                    {
                                        element = (element != null) ? element.Elements[astr[j]] : database.Elements[astr[j]];
                                        if (element == null)
                                        {
                                            break;
                                        }
                                    }
                                }                                
                            }
                            if (element != null)
                            {
                                AFUtilities.SetElementNamedValues(sym, element);
                            }
                            else
                            {
                                AFUtilities.RemoveNamedValue(sym, "AFElementName");
                            }
                        }
                        catch (Exception) // SystemExceptions.ICoreInvalidArgument
                        {
                            // continue
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the connector's From end sits on a symbol carrying AFElementName. A missing
        /// end or a throw gives false. Both fetched wrappers are released in finally, including on
        /// the early returns.
        /// </summary>
        internal static bool IsSourceAnElement(PBObjLib.IDualConnector pConnector)
        {
            if (pConnector == null)
            {
                return (false);
            }
            ConnectionPoint cp = null;
            Symbol symbol = null;
            try
            {
                cp = pConnector.FromConnection;
                if (cp == null)
                {
                    return (false);
                }
                symbol = cp.Symbol;
                if (symbol == null)
                {
                    return (false);
                }
                return (AFUtilities.SymbolIsAnElement(symbol));
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(cp);
                MyMarshalRelease.ComRelease(symbol);
            }
            return false;
        }

        /// <summary>
        /// Mirror of IsSourceAnElement for the connector's To end.
        /// </summary>
        internal static bool IsDestinationAnElement(PBObjLib.IDualConnector pConnector)
        {
            if (pConnector == null)
            {
                return (false);
            }
            ConnectionPoint cp = null;
            Symbol symbol = null;
            try
            {
                cp = pConnector.ToConnection;
                if (cp == null)
                {
                    return (false);
                }
                symbol = cp.Symbol;
                if (symbol == null)
                {
                    return (false);
                }
                return (AFUtilities.SymbolIsAnElement(symbol));
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(cp);
                MyMarshalRelease.ComRelease(symbol);
            }
            return false;
        }

        /// <summary>
        /// Maps the symbol on the connector's From end to an element through the display's event
        /// handler. A loose end or a throw gives null.
        /// </summary>
        internal static AFElement GetSourceElement(PBObjLib.IDualConnector pConnector, DisplayEventHandler deh)
        {
            // assume that the caller has check for HelperClass.IsSourceAnElement
            if ((pConnector == null) || (deh == null))
            {
                return (null);
            }
            AFElement srcElement = null;
            ConnectionPoint cp = null;
            Symbol symbol = null;
            try
            {
                cp = pConnector.FromConnection;
                if (cp == null)
                {
                    return (null);
                }
                symbol = cp.Symbol;
                if (symbol == null)
                {
                    return (null);
                }
                srcElement = deh.GetElement(symbol);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(cp);
                MyMarshalRelease.ComRelease(symbol);
            }
            return (srcElement);
        }

        /// <summary>
        /// Mirror of GetSourceElement for the connector's To end.
        /// </summary>
        internal static AFElement GetDestinationElement(PBObjLib.IDualConnector pConnector, DisplayEventHandler deh)
        {
            // assume that the caller has check for HelperClass.IsDestinationAnElement
            if ((pConnector == null) || (deh == null))
            {
                return (null);
            }
            AFElement destElement = null;
            ConnectionPoint cp = null;
            Symbol symbol = null;
            try
            {
                cp = pConnector.ToConnection;
                if (cp == null)
                {
                    return (null);
                }
                symbol = cp.Symbol;
                if (symbol == null)
                {
                    return (null);
                }
                destElement = deh.GetElement(symbol);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(cp);
                MyMarshalRelease.ComRelease(symbol);
            }
            return (destElement);
        }

        /// <summary>
        /// A connector counts as a connection only when both ends sit on element symbols, judged by
        /// named values alone. The overload below resolves the actual elements through a
        /// DisplayEventHandler.
        /// </summary>
        internal static bool IsConnection(Symbol symbol)
        {
            if ((symbol == null) || (!AFUtilities.IsConnector(symbol)))
            {
                return (false);
            }
            PBObjLib.IDualConnector connector = (PBObjLib.IDualConnector)symbol;
            return ((connector != null) && ((AFUtilities.IsSourceAnElement(connector)) && (AFUtilities.IsDestinationAnElement(connector))));
        }

        /// <summary>
        /// Both out parameters start null. The source is resolved first, and a null source returns
        /// at once with destinationElement still null. Otherwise the result is true only if the
        /// destination resolves too, in which case both out values are set.
        /// </summary>
        internal static bool IsConnection(PBObjLib.IDualConnector pConnector, DisplayEventHandler deh, out AFElement destinationElement, out AFElement sourceElement)
        {
            sourceElement = null;
            destinationElement = null;
            if ((pConnector == null) || (deh == null))
            {
                return (false);
            }
            bool bFound = false;
            try
            {
                // if we found a source or destination element we are almost done
                sourceElement = GetSourceElement(pConnector, deh);
                if (sourceElement == null)
                {
                    return (false);
                }
                destinationElement = GetDestinationElement(pConnector, deh);
                bFound = (destinationElement != null);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue - may throw an exception, if pConnector is a free-floating connector 
            }

            return (bFound);
        }

        /// <summary>
        /// Raw display-level lookup, with the same null rules as the Layer and Symbol overloads.
        /// </summary>
        internal static object GetNamedValueObject(Display disp, string namedValue)
        {
            if ((disp == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (null);
            }
            PBNamedValues nvs = null;
            object objValue = null;
            try
            {
                nvs = disp.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    objValue = nv.Value;
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                //continue
            }
            MyMarshalRelease.ComRelease(nvs);
            return (objValue);
        }

        /// <summary>
        /// Casts to string, so a non-string value, such as the int written by
        /// UpdateModelRevisionNumber, fails the cast and yields null. Missing names also give null,
        /// while bad arguments give string.Empty.
        /// </summary>
        internal static string GetDisplayNamedValue(Display disp, String namedValue)
        {
            if ((disp == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (string.Empty);
            }
            PBNamedValues nvs = null;
            string pbNamedValue = null;
            try
            {
                nvs = disp.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    pbNamedValue = (string)nv.Value;
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(nvs);
            return (pbNamedValue);
        }

        /// <summary>
        /// A null analysis writes an empty string instead of removing the value, so the name stays
        /// present with no content.
        /// </summary>
        internal static void UpdateDisplayAnalysis(Display disp, AFAnalysis analysis)
        {
            if (disp == null)
            {
                return;
            }
            if (analysis == null)
            {
                UpdateOrAddNamedValue(disp, "AFAnalysis", string.Empty);
                return;
            }
            IPIPersist persist = analysis;
            UpdateOrAddNamedValue(disp, "AFAnalysis", persist.Persist());
        }

        /// <summary>
        /// A symbol is an AF button whenever it carries an AFButton named value, whatever its
        /// content. A lookup that throws reads as false.
        /// </summary>
        internal static bool IsAFButton(Symbol symbol)
        {
            if (symbol == null)
            {
                return (false);
            }
            PBNamedValues pbNamedValues = null;
            bool bIsAFButton = false;
            try
            {
                pbNamedValues = symbol.NamedValues;
                PBNamedValue pbNamedValue = null;
                pbNamedValue = pbNamedValues.Item("AFButton");
                if (pbNamedValue != null)
                {
                    bIsAFButton = true;
                }
                MyMarshalRelease.ComRelease(pbNamedValue);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(pbNamedValues);
            return (bIsAFButton);
        }
        /// <summary>
        /// bName picks which label to look for: a Name label when true, a Description label when
        /// false. Candidates come from FindElementLabelSymbol, so both a composite's children and
        /// attached symbols are searched. A symbol without AFElementName has no labels.
        /// </summary>
        internal static bool ElementLabelSymbolExist(Symbol symbol, bool bName)
        {
            if (symbol == null)
            {
                return false;
            }
            bool bFound = false;
            System.Collections.ArrayList arylabelSymbol = FindElementLabelSymbol(symbol);
            for (int i = 0; i < arylabelSymbol.Count; i++)
            {
                Symbol labelSymbol = arylabelSymbol[i] as Symbol;
                bFound = (bName && IsNameElementLabelSymbol(labelSymbol));
                if (bFound)
                {
                    MyMarshalRelease.ComRelease(labelSymbol);
                    break;
                }
                bFound = (!bName && IsDescriptionElementLabelSymbol(labelSymbol));
                if (bFound)
                {
                    MyMarshalRelease.ComRelease(labelSymbol);
                    break;
                }
                MyMarshalRelease.ComRelease(labelSymbol);
             }
            return bFound;
        }

        internal static bool IsComposite(Symbol symbol)
        {
            if (symbol == null)
            {
                return false;
            }
            return symbol.Type == (int)ConstantsEnum.pbluComposite;
        }

        /// <summary>
        /// Returns the attached symbols that carry an ElementLabel named value, and only for
        /// element symbols. The returned wrappers belong to the caller, and the others are released
        /// here. Connectors keep attachments as records, so the Symbol property is read once to
        /// test it and again to store it.
        /// </summary>
        internal static System.Collections.ArrayList FindAttachedElementLabelSymbol(Symbol symbol)
        {
            System.Collections.ArrayList arylabelSymbol = new System.Collections.ArrayList();
            if (symbol == null)
            {
                return arylabelSymbol;
            }
            string symbolValue = GetSymbolNamedValue(symbol, "AFElementName");
            if ((symbolValue == null) || (symbolValue.Length == 0))
            {
                return arylabelSymbol;
            }
            if (!IsConnector(symbol))
            {
                SymbolAttachments symbolAttachments = symbol.SymbolAttachments;
                if (symbolAttachments != null)
                {
                    for (int i = 1; i <= symbolAttachments.Count; i++)
                    {
                        Symbol attachedSymbol = symbolAttachments.Item(i);
                        if (attachedSymbol != null)
                        {
                            if (IsElementLabelSymbol(attachedSymbol))
                            {
                                arylabelSymbol.Add(attachedSymbol);
                            }
                            else
                            {
                                MyMarshalRelease.ComRelease(attachedSymbol);
                            }
                        }
                    }
                    MyMarshalRelease.ComRelease(symbolAttachments);
                }
            }
            else
            {
                PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)symbol;
                PBSymLib.IDualAttachments attachments = connector.Attachments;
                if (attachments != null)
                {
                    for (int i = 1; i <= attachments.Count; i++)
                    {
                        PBSymLib.IDualAttachment dualAttachment = attachments.Item(i);
                        if (dualAttachment != null)
                        {
                            if (IsElementLabelSymbol((Symbol)dualAttachment.Symbol))
                            {
                                Symbol attachedSymbol = dualAttachment.Symbol as Symbol;
                                arylabelSymbol.Add(attachedSymbol);
                            }
                            MyMarshalRelease.ComRelease(dualAttachment);
                        }
                    }
                    MyMarshalRelease.ComRelease(attachments);
                }
            }
            return arylabelSymbol;
        }

        /// <summary>
        /// Collects the label symbols grouped inside a composite element symbol, then appends the
        /// attached ones. Element symbols that are not composites only yield attached labels. The
        /// caller owns every returned symbol.
        /// </summary>
        internal static System.Collections.ArrayList FindElementLabelSymbol(Symbol symbol)
        {
            System.Collections.ArrayList arylabelSymbol = new System.Collections.ArrayList();
            if (symbol == null)
            {
                return arylabelSymbol;
            }
            string symbolValue = GetSymbolNamedValue(symbol, "AFElementName");
            if ((symbolValue == null) || (symbolValue.Length == 0))
            {
                return arylabelSymbol;
            }

            if (IsComposite(symbol))
            {
                Composite composite = (Composite)symbol;
                GroupedSymbols childSymbols = composite.GroupedSymbols;
                if (childSymbols != null)
                {
                    for (int i = 1; i <= childSymbols.Count; i++)
                    {
                        Symbol childSymbol = childSymbols.Item(i);
                        if (childSymbol != null)
                        {
                            if (IsElementLabelSymbol(childSymbol))
                            {
                                arylabelSymbol.Add(childSymbol);
                            }
                            else
                            {
                                MyMarshalRelease.ComRelease(childSymbol);
                            }
                        }
                    }
                    MyMarshalRelease.ComRelease(childSymbols);
                }
            }
            System.Collections.ArrayList arylabelAttachedSymbol = FindAttachedElementLabelSymbol(symbol);
            arylabelSymbol.AddRange(arylabelAttachedSymbol);
            return arylabelSymbol;
        }

        /// <summary>
        /// The ElementLabel value decides the kind of label: exactly "Name" here and "Description"
        /// below, the two strings UpdateLabelNameValues writes. Any other value is neither.
        /// </summary>
        internal static bool IsNameElementLabelSymbol(Symbol symbol)
        {
            bool bIsNameElementLabelSymbol = false;
            if (IsElementLabelSymbol(symbol))
            {
                try
                {
                    String strText = GetNamedValueObject(symbol, "ElementLabel") as string;
                    bIsNameElementLabelSymbol = (strText != null) && ("Name" == strText);
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }
            return (bIsNameElementLabelSymbol);
        }

        internal static bool IsDescriptionElementLabelSymbol(Symbol symbol)
        {
            bool bIsDescriptionElementLabelSymbol = false;
            if (IsElementLabelSymbol(symbol))
            {
                try
                {
                    String strText = GetNamedValueObject(symbol, "ElementLabel") as string;
                    bIsDescriptionElementLabelSymbol = (strText != null) && ("Description" == strText);
                }
                catch (Exception) // SystemExceptions.ICoreInvalidArgument
                {
                    // continue
                }
            }
            return (bIsDescriptionElementLabelSymbol);
        }

        /// <summary>
        /// Presence of ElementLabel alone makes a label symbol, even with an empty value.
        /// </summary>
        internal static bool IsElementLabelSymbol(Symbol sym)
        {
            bool bIsElementLabel = false;
            if (sym != null)
            {
                bIsElementLabel = SymbolNamedValueExists(sym, "ElementLabel");
            }
            return bIsElementLabel;
        }

        /// <summary>
        /// Writes "Name" or "Description" under ElementLabel, which the two label-kind checks above
        /// compare against.
        /// </summary>
        internal static void UpdateLabelNameValues(Symbol symbol, bool bUseName)
        {
            if (symbol == null)
            {
                return;
            }
            try
            {
                String strValue = bUseName ? "Name" : "Description";
                AFUtilities.UpdateOrAddNamedValue(symbol, "ElementLabel", strValue);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
        }

        /// <summary>
        /// Display-level update-or-add. SetModelValue stores AFModel, AFElementName and
        /// KeepInModelSync through it.
        /// </summary>
        internal static void UpdateOrAddNamedValue(Display disp, String namedValue, Object oValue)
        {
            if ((disp == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return;
            }
            PBNamedValues nvs = null;
            try
            {
                nvs = disp.NamedValues;
                PBNamedValue nv = nvs.Item(namedValue);
                if (nv != null)
                {
                    nv.Value = oValue;
                    MyMarshalRelease.ComRelease(nv);
                }
                else
                {
                    nv = nvs.Add(namedValue, oValue);
                    MyMarshalRelease.ComRelease(nv);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            MyMarshalRelease.ComRelease(nvs);
        }

        /// <summary>
        /// Absent when the lookup throws or returns null. Both wrappers are released before
        /// returning.
        /// </summary>
        internal static bool DisplayNamedValueExists(Display disp, String namedValue)
        {
            if ((disp == null) || (namedValue == null) || (namedValue.Length == 0))
            {
                return (false);
            }
            PBNamedValues nvs = disp.NamedValues;
            PBNamedValue nv = null;
            try
            {
                nv = nvs.Item(namedValue);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }

            bool binPB = (nv != null);
            MyMarshalRelease.ComRelease(nv);
            MyMarshalRelease.ComRelease(nvs);
            return binPB;
        }

        /// <summary>
        /// Stores the number as an int, not a string. Read it back with
        /// GetNamedValueObject(Display, ...), since GetDisplayNamedValue's string cast would yield
        /// null.
        /// </summary>
        internal static void UpdateModelRevisionNumber(Display disp, int modelRevisionNumber)
        {
            UpdateOrAddNamedValue(disp, "AFModelRevisionNumber", modelRevisionNumber);
        }

        /// <summary>
        /// Needs both a non-empty ToConnectionName and a resolvable ToConnection. A throwing
        /// property read counts as invalid.
        /// </summary>
        internal static bool ValidToConnection(PBObjLib.IDualConnector pConnector)
        {
            if (pConnector == null)
            {
                return (false);
            }
            try
            {
                String strToConnectionName = pConnector.ToConnectionName;
                return ((strToConnectionName != null) && (strToConnectionName.Length > 0) && (pConnector.ToConnection != null));
            }
            catch
            {
                // continue
            }
            return (false);
        }

        /// <summary>
        /// Same test as ValidToConnection, on the From end.
        /// </summary>
        internal static bool ValidFromConnection(PBObjLib.IDualConnector pConnector)
        {
            if (pConnector == null)
            {
                return (false);
            }
            try
            {
                String strFromConnectionName = pConnector.FromConnectionName;
                return ((strFromConnectionName != null) && (strFromConnectionName.Length > 0) && (pConnector.FromConnection != null));
            }
            catch
            {
                // continue
            }
            return (false);
        }

        ///<summary>
        ///Return the master symbol (and the index into the master's attachments array) to which the current symbol is attached to
        ///</summary>
        ///<parm name="iAttachmentIndex">This the index into the master's attachments collection. A value of -1 indicates that the symbol is not attached to a master </parm>
        internal static Symbol GetMasterSymbol(Display disp, Symbol symbol, out int iAttachmentIndex)
        {
            iAttachmentIndex = -1;
            if ((disp == null) || (symbol == null))
            {
                return (null);
            }
            // A symbol attached to another symbol needs no index. Only when AttachedToSymbol is
            // null is AttachedToConnector tried, and its 1-based attachment list is scanned by
            // name. Example: if the symbol is the connector's third attachment, iAttachmentIndex
            // becomes 3 and the loop stops.
            Symbol symMaster = symbol.AttachedToSymbol;
            if (symMaster == null)
            {
                symMaster = symbol.AttachedToConnector;
                if (symMaster != null)
                {
                    PBObjLib.Attachments attachments = ((PBObjLib.IDualConnector)symMaster).Attachments;
                    for (int i = 1; (i <= attachments.Count) && (iAttachmentIndex < 0); i++)
                    {
                        PBObjLib.IDualAttachment attachment = attachments.Item(i);
                        Symbol symAttached = attachment.Symbol;
                        if (symAttached.Name == symbol.Name)
                        {
                            iAttachmentIndex = i;
                        }
                        MyMarshalRelease.ComRelease(symAttached);
                        MyMarshalRelease.ComRelease(attachment);
                    }
                    MyMarshalRelease.ComRelease(attachments);
                }
            }
            return (symMaster);
        }

        /// <summary>
        /// Finds the next symbol showing the element after lastSymbol, for repeated find-next
        /// calls. It tries, in order: the symbol named after the element when starting fresh; the
        /// handler's clones after lastSymbol's position; the first clone; the named symbol; then a
        /// scan of the display's symbols after lastSymbol. If none succeed and lastSymbol was
        /// given, bWrapped is set and the search restarts from the beginning. The returned symbol
        /// belongs to the caller.
        /// </summary>
        internal static Symbol FindElement(Connect connect, Display disp, AFElement element, Symbol lastSymbol, out bool bWrapped)
        {
            bWrapped = false; // search can wrap around without reaching the end
            if ((disp == null) || (element == null))
            {
                return (null);
            }

            DisplayEventHandler deh = connect.FindDisplayEventHandler(disp);
            if (deh == null)
            {
                return (null);
            }

            bool bInList = (lastSymbol == null);
            Symbols symbols = disp.Symbols;
            ArrayList aryClones = new ArrayList();
            Symbol symResult = null;
            try
            {
                String strSymbol = AFUtilities.SymbolName(element);
                // first handle the user/AF case
                Symbol symbol = null;
                if (lastSymbol == null)
                {
                    // no check for clones
                    symbol = AFUtilities.FindSymbolByName(disp, strSymbol, null);
                }

                // On a fresh search a symbol carrying the element's computed name wins at once,
                // without checking its named values.
                if ((symbol != null) && (symbol != lastSymbol))
                {
                    return symbol;
                }

                // AF case
                if (deh != null)
                {
                    aryClones = deh.GetSymbols(element);
                }

                // find 'last' item in the list
                int index = 0;
                // Example: with clones [S0, S1, S2], lastSymbol S0 gives index 0, and the loop
                // skips S0 and returns S1 if it matches. lastSymbol S2 sits at Count - 1, so the
                // search wraps to index 0. A lastSymbol missing from the list also starts at 0.
                if (lastSymbol != null)
                {
                    index = aryClones.IndexOf(lastSymbol);
                }
                if (index < 0)
                {
                    index = 0;
                }
                else if (index >= aryClones.Count - 1)
                {
                    index = 0; // wrap arround
                    // treat the case like lastSymbol == null
                }

                for (int i = index; i < aryClones.Count; i++)
                {
                    Symbol symCurrent = aryClones[i] as Symbol;
                    if ((symCurrent != null) && (symCurrent != lastSymbol))
                    {
                        AFBaseElement elementTest = deh.GetElement(symCurrent);
                        // Element label symbols are excluded even when the handler maps them to
                        // the element.
                        if ((elementTest != null) && (elementTest.Equals(element)) && (!IsElementLabelSymbol(symCurrent)))
                        {
                            symResult = symCurrent; // found a match
                            return symResult;
                        }
                    }
                }

                if (symResult != null)
                {
                    return symResult;
                }

                // When no clone matched, the first clone is returned whatever its element, and it
                // may be lastSymbol itself.
                if (aryClones.Count > 0)
                {
                    symResult = aryClones[0] as Symbol;
                    return symResult;
                }

                // next handle the symbol name case - display might have been edited
                symbol = AFUtilities.FindSymbolByName(disp, strSymbol, null);
                if ((symbol != null) && (symbol != lastSymbol))
                {
                    symResult = symbol;
                    return (symResult);
                }

                // bInList starts true for a fresh search. Otherwise symbols are skipped and
                // released until lastSymbol is passed, and only later ones are tested.
                for (int i = 1; i <= symbols.Count; i++)
                {
                    symbol = symbols.Item(i);
                    if (symbol != null)
                    {
                        if (!bInList)
                        {
                            bInList = (symbol == lastSymbol);
                            MyMarshalRelease.ComRelease(symbol);
                        }
                        else
                        {
                            AFBaseElement elementTest = deh.GetElement(symbol);
                            if ((elementTest != null) && (elementTest.Equals(element)) && (!IsElementLabelSymbol(symbol)))
                            {
                                symResult = symbol; // found a match
                                return symResult;
                            }
                            MyMarshalRelease.ComRelease(symbol);
                        }
                    }
                }
            }
            finally
            {
                // assert - do not release clones here!
                MyMarshalRelease.ComRelease(symbols);
                // Every clone from the handler is released except the one being returned, which
                // passes to the caller.
                for (int i = 0; i < aryClones.Count; i++)
                {
                    Symbol sym = aryClones[i] as Symbol;
                    if ((sym != null) && (sym != symResult))
                    {
                        MyMarshalRelease.ComRelease(sym);
                    }
                }
            }

            // Reaching here means nothing after lastSymbol matched. One fresh search follows with
            // lastSymbol null, and its own wrap flag is discarded, so the recursion goes only one
            // level deep.
            if (lastSymbol != null)
            {
                bWrapped = true;
                bool bDummyValue = false;
                return FindElement(connect, disp, element, null, out bDummyValue);
            }
            return (null);
        }

        /// <summary>
        /// Same search order and wrap rule as FindElement, but a candidate matches when
        /// connect.Dataset.ContainsAttribute reports that the symbol shows the attribute, and no
        /// labels are excluded.
        /// </summary>
        internal static Symbol FindAttribute(Connect connect, Display disp, AFAttribute attribute, Symbol lastSymbol, out bool bWrapped)
        {
            bWrapped = false; // search can wrap around without reaching the end
            if ((disp == null) || (attribute == null))
            {
                return (null);
            }

            bool bInList = (lastSymbol == null);
            Symbols symbols = disp.Symbols;
            ArrayList aryClones = new ArrayList();
            Symbol symAttribute = null;
            try
            {
                // first handle the user/AF case
                DisplayEventHandler deh = connect.FindDisplayEventHandler(disp);
                string strSymbol = AFUtilities.SymbolName(attribute);
                Symbol symbol = null;
                if (lastSymbol == null)
                {
                    // no check for clones
                    symbol = AFUtilities.FindSymbolByName(disp, strSymbol, null);
                }

                if ((symbol != null) && (symbol != lastSymbol))
                {
                    return symbol;
                }

                // AF case
                if (deh != null)
                {
                    aryClones = deh.GetSymbols(attribute);
                }

                // find 'last' item in the list
                int index = 0;
                if (lastSymbol != null)
                {
                    index = aryClones.IndexOf(lastSymbol);
                }
                if (index < 0)
                {
                    index = 0;
                }
                else if (index >= aryClones.Count - 1)
                {
                    index = 0; // wrap arround
                    // treat the case like lastSymbol == null
                }

                for (int i = index; i < aryClones.Count; i++)
                {
                    Symbol symCurrent = aryClones[i] as Symbol;
                    if ((symCurrent != null) && (symCurrent != lastSymbol) && connect.Dataset.ContainsAttribute(symCurrent, attribute))
                    {
                        symAttribute = symCurrent; // found a match
                        return symAttribute;
                    }
                }

                if (symAttribute != null)
                {
                    return symAttribute;
                }

                if (aryClones.Count > 0)
                {
                    symAttribute = aryClones[0] as Symbol;
                    return symAttribute;
                }

                // next handle the symbol name case - display might have been edited
                symbol = AFUtilities.FindSymbolByName(disp, strSymbol, null);
                if ((symbol != null) && (symbol != lastSymbol))
                {
                    symAttribute = symbol;
                    return (symAttribute);
                }

                for (int i = 1; i <= symbols.Count; i++)
                {
                    symbol = symbols.Item(i);
                    if (symbol != null)
                    {
                        if (!bInList)
                        {
                            bInList = (symbol == lastSymbol);
                            MyMarshalRelease.ComRelease(symbol);
                        }
                        else
                        {
                            if (connect.Dataset.ContainsAttribute(symbol, attribute))
                            {
                                symAttribute = symbol; // found a match
                                return symAttribute;
                            }
                            MyMarshalRelease.ComRelease(symbol);
                        }
                    }
                }
            }
            finally
            {
                // assert - do not release clones here!
                MyMarshalRelease.ComRelease(symbols);
                for (int i = 0; i < aryClones.Count; i++)
                {
                    Symbol sym = aryClones[i] as Symbol;
                    if ((sym != null) && (sym != symAttribute))
                    {
                        MyMarshalRelease.ComRelease(sym);
                    }
                }
            }

            if (lastSymbol != null)
            {
                bWrapped = true;
                bool bDummyValue = false;
                return FindAttribute(connect, disp, attribute, null, out bDummyValue);
            }
            return (null);
        }

        /// <summary>
        /// Read-only views of the layout constants, each returned unchanged.
        /// </summary>
        internal static int SymbolXOffset
        {
            get
            {
                return (kiXOffset);
            }
        }

        internal static int SymbolYOffset
        {
            get
            {
                return (kiYOffset);
            }
        }

        internal static int MultiplierWidth
        {
            get
            {
                return (kiMultiplierWidth);
            }
        }

        internal static int MultiplierHeight
        {
            get
            {
                return (kiMultiplierHeight);
            }
        }

        #endregion

        #region Transfer Utilities

        /// <summary>
        /// Builds "TR", then the case's start time in local time as an eight-digit year-month-day,
        /// then "-001*". Without a case it uses the current time of day instead, so 14:05:09 gives
        /// TR140509-001*.
        /// </summary>
        internal static String GetNewTransferName(AFCase aCase)
        {
            if (aCase != null)
            {
                return ("TR" + aCase.StartTime.LocalTime.ToString("yyyyMMdd") + "-001*");
            }
            else
            {
                return ("TR" + System.DateTime.Now.ToString("HHmmss") + "-001*");
            }
        }

        #endregion

        #region Memory Tracking

        /// <summary>
        /// The first instance of a type name adds it with count 1, and later ones increment the
        /// count. Errors are swallowed.
        /// </summary>
        internal static void TrackMemoryAddInstance(string typeName)
        {
            try
            {
                if (mTrackMemory.Contains(typeName))
                {
                    int iCount = ((int)(mTrackMemory[typeName])) + 1;
                    mTrackMemory[typeName] = iCount;
                }
                else
                {
                    mTrackMemory.Add(typeName, 1);
                }
            }
            catch
            {
                // continue
            }
        }

        /// <summary>
        /// Decrements the count and drops the entry at zero, so the table lists only types with
        /// live instances. A name that was never added is ignored.
        /// </summary>
        internal static void TrackMemoryRemoveInstance(string typeName)
        {
            try
            {
                if (mTrackMemory.Contains(typeName))
                {
                    int iCount = ((int)(mTrackMemory[typeName])) - 1;
                    if (iCount <= 0)
                    {
                        mTrackMemory.Remove(typeName);
                    }
                    else
                    {
                        mTrackMemory[typeName] = iCount;
                    }
                }
            }
            catch
            {
                // continue
            }
        }

        internal static void TrackMemoryDump(string message)
        {
            try
            {
                foreach (DictionaryEntry de in mTrackMemory)
                {
                }
            }
            catch
            {
                // continue
            }
        }

        /// <summary>
        /// Returns the live table itself, so callers see later changes made through the tracking
        /// methods.
        /// </summary>
        internal static Hashtable TrackMemory
        {
            get
            {
                return (mTrackMemory);
            }
        }

        #endregion Memory Tracking

        #region Error Handling
        /// <summary>
        /// Shows a modal error box with an OK button. A null message or caption shows nothing, and
        /// a failure while showing is swallowed.
        /// </summary>
        internal static void ShowErrorMessage(String message, String caption)
        {
            try
            {
                if ((message == null) || (caption == null))
                {
                    return;
                }
                MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
        }

        /// <summary>
        /// The caption is the ERROR_CAPTION resource when connect is given, otherwise "Error". The
        /// exception text is appended directly after message with no separator, and a null
        /// exception appends nothing.
        /// </summary>
        internal static void ShowErrorMessage(String message, Exception ex, Connect connect)
        {
            try
            {
                if (message == null)
                {
                    return;
                }
                string caption = "Error";
                if (connect != null)
                {
                    caption = connect.ResourceStr("ERROR_CAPTION");
                }
                string exMessage = (ex != null) ? ex.Message : string.Empty;
                MessageBox.Show(message + exMessage, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
        }

        /// <summary>
        /// Shows only the exception's message, under the same caption rule. A null exception shows
        /// nothing.
        /// </summary>
        internal static void ShowErrorMessage(Exception ex, Connect connect)
        {
            try
            {
                if (ex == null)
                {
                    return;
                }
                string caption = "Error";
                if (connect != null)
                {
                    caption = connect.ResourceStr("ERROR_CAPTION");
                }
                string exMessage = (ex != null) ? ex.Message : string.Empty;
                System.Windows.Forms.MessageBox.Show(exMessage, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
        }
        #endregion Error Handling

        #region Symbol Location Calculation and Routines

        /// <summary>
        /// Returns the top most element symbol with the matching element and the x, y location provided. The bOnTop parameter is set to true if the location is exactly on the symbol.
        /// </summary>
        internal static Symbol ElementSymbolUnderneath(Display display, AFElement element, int xPos, int yPos, out bool bOnTop)
        {
            bOnTop = false;
            if ((display == null) || (element == null))
            {
                return (null);
            }
            bool bFound = false;
            Symbol symbol = FindSymbol(display, element);
            if (symbol != null)
            {
                MyRectangle rectSym = SymbolRect(symbol);
                bFound = rectSym.Contains(xPos, yPos);
                bOnTop = bFound;
                // When the point is not on the symbol, the rectangle is inflated by
                // PROXIMITY_DROP_DISTANCE on both axes and tested again, so a near miss still
                // returns the symbol with bOnTop false.
                if (!bOnTop)
                {
                    rectSym.Inflate(PROXIMITY_DROP_DISTANCE, PROXIMITY_DROP_DISTANCE);
                    bFound = rectSym.Contains(xPos, yPos);
                }
            }
            // A symbol that is neither hit nor near is released, so the caller owns only a
            // returned symbol.
            if (!bFound)
            {
                MyMarshalRelease.ComRelease(symbol);
                symbol = null;
            }
            return (symbol);
        }

        /// <summary>
        /// Uses Left and Top directly as the Rectangle's X and Y, with Width and Height, unlike
        /// SymbolRect, which computes Bottom as Top minus Height. A null symbol gives an empty
        /// rectangle at the origin.
        /// </summary>
        internal static Rectangle GetSymbolRectangle(Symbol sym)
        {
            Rectangle rectSymbol = new Rectangle(0, 0, 0, 0);
            if (sym != null)
            {
                rectSymbol = new Rectangle(sym.Left, sym.Top, sym.Width, sym.Height);
            }
            return (rectSymbol);
        }

        internal static int SymbolRight(Symbol symbol)
        {
            if (symbol == null)
            {
                return (0);
            }
            return (symbol.Left + symbol.Width);
        }

        /// <summary>
        /// In these coordinates y grows upward, so Bottom lies numerically below Top. Example: Top
        /// 500 and Height 94 give Bottom 406.
        /// </summary>
        internal static int SymbolBottom(Symbol symbol)
        {
            if (symbol == null)
            {
                return (0);
            }
            return (symbol.Top - symbol.Height);
        }

        /// <summary>
        /// Uses the same upward y: ViewTop 1000 and ViewHeight 600 give Bottom 400, and Right is
        /// ViewLeft plus ViewWidth.
        /// </summary>
        internal static MyRectangle ViewRect(Display display)
        {
            MyRectangle rectView = new MyRectangle();
            if (display == null)
            {
                return rectView;
            }
            rectView.Left = display.ViewLeft;
            rectView.Right = rectView.Left + display.ViewWidth;
            rectView.Top = display.ViewTop;
            rectView.Bottom = rectView.Top - display.ViewHeight;
            return (rectView);
        }

        /// <summary>
        /// Bottom comes from SymbolBottom, so the rectangle follows the upward y convention that
        /// Union relies on.
        /// </summary>
        internal static MyRectangle SymbolRect(Symbol symbol)
        {
            MyRectangle rectSymbol = new MyRectangle();
            if (symbol == null)
            {
                return rectSymbol;
            }
            rectSymbol.Left = symbol.Left;
            rectSymbol.Right = SymbolRight(symbol);
            rectSymbol.Top = symbol.Top;
            rectSymbol.Bottom = SymbolBottom(symbol);
            return (rectSymbol);
        }

        /// <summary>
        /// Null and uninitialized rectangles are ignored, so an empty starting rectangle can be
        /// folded together with real ones. Otherwise Left and Bottom take the minimum and Right and
        /// Top the maximum. Example: Top 100, Bottom 50 and Top 80, Bottom 20 unite to Top 100,
        /// Bottom 20.
        /// </summary>
        internal static MyRectangle Union(MyRectangle rect1, MyRectangle rect2)
        {
            MyRectangle rectUnion = new MyRectangle();
            if ((rect1 == null) && (rect2 == null))
            {
                return (rectUnion);
            }
            if ((rect1 == null) && (rect2 != null))
            {
                return (rect2);
            }
            if ((rect1 != null) && (rect2 == null))
            {
                return (rect1);
            }
            if (!rect1.Initialized && rect2.Initialized)
            {
                return (rect2);
            }
            if (rect1.Initialized && (!rect2.Initialized))
            {
                return (rect1);
            }
            rectUnion.Left = Math.Min(rect1.Left, rect2.Left);
            rectUnion.Right = Math.Max(rect1.Right, rect2.Right);
            rectUnion.Top = Math.Max(rect1.Top, rect2.Top);
            rectUnion.Bottom = Math.Min(rect1.Bottom, rect2.Bottom);
            return (rectUnion);
        }

        /// <summary>
        /// Recursively unites the symbol's rectangle with those of its attachments and their
        /// attachments. Each attachment wrapper is released after its subtree has been measured.
        /// </summary>
        internal static MyRectangle GetAllAttachedSymbolsRectangle(Symbol symbol)
        {
            if (symbol == null)
            {
                return (new MyRectangle());
            }
            MyRectangle rect = SymbolRect(symbol);
            SymbolAttachments attachments = symbol.SymbolAttachments;
            for (int i = 1; i <= attachments.Count; i++)
            {
                Symbol symAttachment = attachments.Item(i);
                if (symAttachment != null)
                {
                    rect = Union(rect, GetAllAttachedSymbolsRectangle(symAttachment));
                }
                MyMarshalRelease.ComRelease(symAttachment);
            }
            MyMarshalRelease.ComRelease(attachments);
            return (rect);
        }

        /// <summary>
        /// Clears attached first, then fills it with the symbol's direct attachments, without
        /// recursing. The caller owns the added symbols. For a connector, the Symbol of each
        /// attachment record is added.
        /// </summary>
        internal static void GetAttachedSymbols(Symbol symbol, ref ArrayList attached)
        {
            attached.Clear();
            if (symbol == null)
            {
                return;
            }
            if (!IsConnector(symbol))
            {
                SymbolAttachments attachments = symbol.SymbolAttachments;
                for (int i = 1; i <= attachments.Count; i++)
                {
                    Symbol symAttachment = attachments.Item(i);
                    if (symAttachment != null)
                    {
                        attached.Add(symAttachment);
                    }
                }
                MyMarshalRelease.ComRelease(attachments);
            }
            else
            {
                PBObjLib.IDualConnector connector = (PBObjLib.IDualConnector)symbol;
                PBObjLib.Attachments attachments = connector.Attachments;
                for (int i = 1; i <= attachments.Count; i++)
                {
                    PBObjLib.IDualAttachment dualAttachment = attachments.Item(i);
                    if ((dualAttachment != null) && (dualAttachment.Symbol != null))
                    {
                        attached.Add(dualAttachment.Symbol);
                    }
                    MyMarshalRelease.ComRelease(dualAttachment);
                }
                MyMarshalRelease.ComRelease(attachments);
            }
        }

        /// <summary>
        /// Offsets the connector's internal coordinates (the endpoints) relative to the connector's Left. 
        /// </summary>
        internal static void UpdateSymbolLeft(Symbol symbol, int xPos)
        {
            if (symbol == null)
            {
                return;
            }
            // Ordinary symbols just move their Left. Only connectors need the endpoint handling
            // below.
            if (!AFUtilities.IsConnector(symbol))
            {
                symbol.Left = xPos;
                return;
            }
            PBSymLib.Connector connector = (PBSymLib.Connector)symbol;
            // The first endpoint moves to xPos and each later endpoint keeps its distance from it.
            // Example: endpoints at x 100, 150 and 300 with xPos 40 have offsets 50 and 200, so
            // they end at 40, 90 and 240. A connector without endpoints is left alone.
            if (1 < connector.Endpoints.Count)
            {
                // the only hack here is the endpoints are basically offset by left
                System.Collections.ArrayList aryDiffXs = new ArrayList();
                PBSymLib.Endpoint endpointStart = connector.Endpoints.Item(1);
                if (endpointStart != null)
                {
                    for (int i = 2; i <= connector.Endpoints.Count; i++)
                    {
                        PBSymLib.Endpoint endpoint = connector.Endpoints.Item(i);
                        if (endpoint != null)
                        {
                            int iDiffX = endpoint.x - endpointStart.x;
                            aryDiffXs.Add(iDiffX);
                        }
                        MyMarshalRelease.ComRelease(endpoint);
                    }
                    endpointStart.x = xPos;
                    for (int i = 2; i <= connector.Endpoints.Count; i++)
                    {
                        PBSymLib.Endpoint endpoint = connector.Endpoints.Item(i);
                        if (endpoint != null)
                        {
                            endpoint.x = endpointStart.x + (int)aryDiffXs[i - 2];
                        }
                        MyMarshalRelease.ComRelease(endpoint);
                    }
                    MyMarshalRelease.ComRelease(endpointStart);
                    return;
                }
            }
            else if (1 == connector.Endpoints.Count)
            {
                PBSymLib.Endpoint endpointStart = connector.Endpoints.Item(1);
                if (endpointStart != null)
                {
                    endpointStart.x = xPos;
                }
                MyMarshalRelease.ComRelease(endpointStart);
            }
        }

        /// <summary>
        /// Offsets the connector's internal coordinates (the endpoints) relative to the connector's Top. 
        /// </summary>
        internal static void UpdateSymbolTop(Symbol symbol, int yPos)
        {
            if (symbol == null)
            {
                return;
            }
            // Ordinary symbols just move their Top. Only connectors need the endpoint handling
            // below.
            if (!AFUtilities.IsConnector(symbol))
            {
                symbol.Top = yPos;
                return;
            }
            PBSymLib.Connector connector = (PBSymLib.Connector)symbol;
            // Same offset rule on y. Example: endpoints at y 500, 450 and 400 with yPos 200 keep
            // offsets -50 and -100 and end at 200, 150 and 100.
            if (1 < connector.Endpoints.Count)
            {
                // the only hack here is the endpoints are basically offset by top
                System.Collections.ArrayList aryDiffYs = new ArrayList();
                PBSymLib.Endpoint endpointStart = connector.Endpoints.Item(1);
                if (endpointStart != null)
                {
                    for (int i = 2; i <= connector.Endpoints.Count; i++)
                    {
                        PBSymLib.Endpoint endpoint = connector.Endpoints.Item(i);
                        if (endpoint != null)
                        {
                            int iDiffY = endpoint.y - endpointStart.y;
                            aryDiffYs.Add(iDiffY);
                        }
                        MyMarshalRelease.ComRelease(endpoint);
                    }
                    endpointStart.y = yPos;
                    for (int i = 2; i <= connector.Endpoints.Count; i++)
                    {
                        PBSymLib.Endpoint endpoint = connector.Endpoints.Item(i);
                        if (endpoint != null)
                        {
                            endpoint.y = endpointStart.y + (int)aryDiffYs[i - 2];
                        }
                        MyMarshalRelease.ComRelease(endpoint);
                    }
                    MyMarshalRelease.ComRelease(endpointStart);
                    return;
                }
            }
            else if (1 == connector.Endpoints.Count)
            {
                PBSymLib.Endpoint endpointStart = connector.Endpoints.Item(1);
                if (endpointStart != null)
                {
                    endpointStart.y = yPos;
                }
                MyMarshalRelease.ComRelease(endpointStart);
            }
        }
        #endregion

        #region SymbolInfo

        // utilities
        internal static bool IsConnector(int symbolType)
        {
            return (symbolType == (int)ConstantsEnum.pbluConnector);
        }

        internal static bool IsConnector(Symbol symbol)
        {
            if (symbol == null)
            {
                return (false);
            }

            return ((AFUtilities.IsConnector(symbol.Type)));
        }

        internal static bool IsToolBoxSymbol(int symbolType)
        {
            return (symbolType == (int)ConstantsEnum.pbluTBSymbol);
        }

        internal static bool IsToolBoxSymbol(Symbol symbol)
        {
            if (symbol == null)
            {
                return (false);
            }
            return (AFUtilities.IsToolBoxSymbol(symbol.Type));
        }

        /// <summary>
        /// A transfer is complete only when both its Source and its Destination are set.
        /// </summary>
        internal static bool TransferCompletelyConnected(AFTransfer transfer)
        {
            return ((transfer != null) && (transfer.Source != null) && (transfer.Destination != null));
        }

        #endregion

        #region Debug
        // debug routines
        internal static void WriteLineSymbol(Symbol symbol)
        {
            if (!mShowSymbolRect) return;
            if (symbol == null)
            {
                return;
            }
            MyRectangle symbolRect = SymbolRect(symbol);
        }

        #endregion

        #region ConnectionPoint
        // connectionpoint routines
        internal static int ConnectorCount(ConnectionPoint connectionPoint)
        {
            if (connectionPoint == null)
            {
                return (0);
            }
            int iConnectorCount = 0;
            PBObjLib.Connectors connectors = connectionPoint.Connectors;
            try
            {
                if (connectors != null)
                {
                    iConnectorCount = connectors.Count;
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue - sometimes exceptions are thrown
            }
            finally
            {
                MyMarshalRelease.ComRelease(connectors);
            }
            return (iConnectorCount);
        }

        /// <summary>
        /// Given one end's connection point, returns the symbol at the connector's other end,
        /// comparing points by reference. Returns null when either end is unset or when
        /// connectionPoint is neither end. The returned symbol belongs to the caller.
        /// </summary>
        private static Symbol FindOppositeConnectedSymbol(PBSymLib.IDualConnector pConnector, ConnectionPoint connectionPoint)
        {
            if ((pConnector == null) || (connectionPoint == null))
            {
                return (null);
            }
            Symbol symConnected = null;
            ConnectionPoint cpFromConnection = (ConnectionPoint)pConnector.FromConnection;
            ConnectionPoint cpToConnection = (ConnectionPoint)pConnector.ToConnection;

            try
            {
                if ((cpFromConnection != null) && (cpToConnection != null))
                {
                    if (cpFromConnection == connectionPoint)
                    {
                        symConnected = cpToConnection.Symbol;
                    }
                    else if (cpToConnection == connectionPoint)
                    {
                        symConnected = cpFromConnection.Symbol;
                    }
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(cpFromConnection);
                MyMarshalRelease.ComRelease(cpToConnection);
            }
            return (symConnected);
        }

        // utilities

        internal static bool ContainsConnectors(ConnectionPoint connectionPoint)
        {
            if (connectionPoint == null)
            {
                return (false);
            }
            int iCount = ConnectorCount(connectionPoint);
            return (0 < iCount);
        }

        /// <summary>
        /// Any exception while reading the name counts as not special.
        /// </summary>
        internal static bool IsSpecialConnectionPoint(ConnectionPoint connectionPoint)
        {
            bool bSpecial = false;
            try
            {
                if (connectionPoint != null)
                {
                    bSpecial = AFUtilities.IsSpecialConnectionPoint(connectionPoint.Name);
                }
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            return (bSpecial);
        }

        /// <summary>
        /// Special means the name contains either the current divider or the old one anywhere.
        /// MatchesSpecialPortName instead requires the current divider plus digits at the end.
        /// </summary>
        internal static bool IsSpecialConnectionPoint(string name)
        {
            if (name == null)
            {
                return (false);
            }
            return ((0 <= name.IndexOf(kpszConnectionPointDivider)) || (0 <= name.IndexOf(kpszOldConnectionPointDivider)));
        }

        /// <summary>
        /// A lookup that throws is treated as a miss, so an unknown name gives null. A point that
        /// is found belongs to the caller.
        /// </summary>
        internal static ConnectionPoint FindConnectionPoint(Symbol symbol, string name)
        {
            if ((symbol == null) || (String.IsNullOrEmpty(name)))
            {
                return (null);
            }
            ConnectionPoint cp = null;
            ConnectionPoints cps = null;
            try
            {
                cps = symbol.ConnectionPoints;
                cp = cps.Item(name);
            }
            catch
            {
                // continue - sometimes exceptions will be thrown
            }
            finally
            {
                MyMarshalRelease.ComRelease(cps);
            }
            return (cp);
        }

        /// <summary>
        /// Renames the point by appending the unique marker and the first free counter, starting at
        /// 0, checked against the point's own symbol. Example: Out becomes Out_0_UNIQUE_0_0, or
        /// Out_0_UNIQUE_0_1 if that name is taken. A name that already contains the marker is left
        /// as it is, so a second call does not stack markers.
        /// </summary>
        internal static void UniquelyName(ConnectionPoint connectionPoint)
        {
            if (connectionPoint == null)
            {
                return;
            }
            String strName = connectionPoint.Name;
            int iPos = strName.IndexOf(kpszUniqueConnectionPointName);
            if (iPos < 0)
            {
                StringBuilder sb = new StringBuilder();
                int i = 0;
                sb.AppendFormat(@"{0}{1}{2}", strName, kpszUniqueConnectionPointName, i.ToString());
                Symbol symbol = connectionPoint.Symbol;
                ConnectionPoint cp = FindConnectionPoint(symbol, sb.ToString());
                while (cp != null)
                {
                    MyMarshalRelease.ComRelease(cp);
                    i++;
                    sb.Length = 0;
                    sb.AppendFormat(@"{0}{1}{2}", strName, kpszUniqueConnectionPointName, i.ToString());
                    cp = FindConnectionPoint(symbol, sb.ToString());
                }
                MyMarshalRelease.ComRelease(symbol);
                connectionPoint.Name = sb.ToString();
            }
        }

        /// <summary>
        /// A null port gives an empty string. Otherwise the port's name goes through the string
        /// overload.
        /// </summary>
        internal static String ConnectionPointName(AFPort port, Symbol symbol)
        {
            if (port == null)
            {
                return (string.Empty);
            }
            return (ConnectionPointName(port.Name, symbol));
        }

        /// <summary>
        /// Builds the first free name of the form port, divider, counter, starting the counter at
        /// 1, on the given symbol. Example: port Inlet with Inlet__AF__1 already present yields
        /// Inlet__AF__2. A null symbol finds no points, so the first candidate is returned.
        /// GetPortName reverses this format.
        /// </summary>
        internal static string ConnectionPointName(string portName, Symbol symbol)
        {
            if (portName == null)
            {
                return (string.Empty);
            }
            portName = HelperClass.GetSanitizedPortName(portName); // unescape the '/' and '&'
            string strName = portName + kpszConnectionPointDivider;
            int i = 1;
            portName = strName + i.ToString();
            ConnectionPoint cp = FindConnectionPoint(symbol, portName);
            while (cp != null)
            {
                MyMarshalRelease.ComRelease(cp);
                i++;
                portName = strName + i.ToString();
                cp = FindConnectionPoint(symbol, portName);
            }
            return (portName);
        }

        internal static string GetPortName(PBSymLib.IDualConnectionPoint connectionPoint)
        {
            return GetPortName((ConnectionPoint)connectionPoint);
        }

        /// <summary>
        /// True only for names that end in the divider plus digits, tested with the compiled regex.
        /// The divider appearing elsewhere in the name does not count.
        /// </summary>
        internal static bool MatchesSpecialPortName(string inPortName)
        {
            if (String.IsNullOrEmpty(inPortName))
            {
                return (false);
            }

            MatchCollection mc = mConnectionPointRegex.Matches(inPortName);
            return ((mc.Count > 0) && (mc[0].Index >= 0));
        }

        /// <summary>
        /// The deleted marker anywhere in the name counts.
        /// </summary>
        internal static bool MarkedAsDeleted(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return (false);
            }
            return (0 <= name.IndexOf(DeletedConnectionPointName));
        }

        /// <summary>
        /// Removes every occurrence of the deleted marker. Names without it come back unchanged.
        /// </summary>
        internal static string StripDeletedMarker(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return (name);
            }
            int i = name.IndexOf(AFUtilities.kpszDeletedConnectionPointName);
            if (i >= 0)
            {
                return (name.Replace(AFUtilities.kpszDeletedConnectionPointName, String.Empty));
            }
            return (name);
        }

        /// <summary>
        /// Recovers the AF port name from a connection point name, reversing ConnectionPointName.
        /// The stored name is unsanitized, any deleted marker is dropped, then a trailing divider
        /// plus digits is cut off, so Inlet__AF__3 gives Inlet. A name using the old divider is
        /// split at it instead. A name with no divider is returned whole.
        /// </summary>
        internal static string GetPortName(ConnectionPoint connectionPoint)
        {
            if (connectionPoint == null)
            {
                return (string.Empty);
            }
            string strPortName = HelperClass.GetUnsanitizedPortName(connectionPoint.Name); // unescape the '/' and '&'
            if (strPortName != null)
            {
                strPortName = AFUtilities.StripDeletedMarker(strPortName);
                MatchCollection mc = mConnectionPointRegex.Matches(strPortName);
                if ((mc.Count > 0) && (mc[0].Index >= 0))
                {
                    strPortName = strPortName.Substring(0, mc[0].Index);
                }
                else if (strPortName.IndexOf(kpszOldConnectionPointDivider) >= 0)
                {
                    // Example: Inlet_0_DELIMITER_0_x becomes Inlet;x, which splits into two parts
                    // and yields Inlet.
                    String strSeparator = ";"; // we want to split the string into 2 parts (Port Name + ';' if any + 'placeholder')
                    strPortName = strPortName.Replace(kpszOldConnectionPointDivider, strSeparator);
                    char[] aSepChars = strSeparator.ToCharArray();
                    String[] astr = strPortName.Split(aSepChars);
                    // A split that does not give exactly two parts keeps the semicolon-joined text
                    // as the result.
                    if (astr.Length == 2)
                    {
                        strPortName = astr[0];
                    }
                }
            }
            return (strPortName);
        }

        /// <summary>
        /// The position is relative to the symbol's left and top, computed from the stored ratios.
        /// Example: WidthRatio 0.5 and HeightRatio 1.0 on a 104 by 94 symbol give (52, 94). A point
        /// without a symbol stays at (0, 0).
        /// </summary>
        internal static PointF GetConnectionPointFPosition(ConnectionPoint connectionPoint)
        {
            PointF pointPosition = new PointF(0.0f, 0.0f);
            if (connectionPoint == null)
            {
                return (pointPosition);
            }
            Symbol symbol = connectionPoint.Symbol;
            if (symbol != null)
            {
                double dWidth = Convert.ToDouble(symbol.Width);
                double dHeight = Convert.ToDouble(symbol.Height);
                pointPosition.X = (float)(connectionPoint.WidthRatio * dWidth);
                pointPosition.Y = (float)(connectionPoint.HeightRatio * dHeight);
                MyMarshalRelease.ComRelease(symbol);
            }
            return (pointPosition);
        }

        /// <summary>
        /// Classifies where a connection point lies on its symbol as a compass direction. The size
        /// is padded by 1, and a core rectangle covers the middle half of each axis. A point inside
        /// the core has no direction. Otherwise the point is tested against top, left, bottom and
        /// right bands around the core, and where two bands overlap at a corner the nearer outer
        /// edge wins.
        /// </summary>
        internal static pbConnectionDirection GetConnectionDirection(ConnectionPoint connectionPoint)
        {
            pbConnectionDirection connectionDirection = pbConnectionDirection.pbluConnectionDirectionNone;
            if (connectionPoint == null)
            {
                return (connectionDirection);
            }
            Symbol symbol = connectionPoint.Symbol;
            if (symbol != null)
            {
                float fgWidth = Convert.ToSingle(symbol.Width) + 1.0f;  // hack
                float fgHeight = Convert.ToSingle(symbol.Height) + 1.0f;  // hack
                // Example: width 103 and height 93 give a padded size of 104 by 94, a core from x
                // 26 to 78 and y 23.5 to 70.5, and bands 26 wide and 23.5 tall.
                RectangleF rectCore = new RectangleF(((float)0.25) * fgWidth, ((float)0.25) * fgHeight, ((float)0.5) * fgWidth, ((float)0.5) * fgHeight);
                PointF pointcp = AFUtilities.GetConnectionPointFPosition(connectionPoint); // relative to the the symbol left/top

                if (rectCore.Contains(pointcp))
                {
                    return (pbConnectionDirection.pbluConnectionDirectionNone);
                }
                float leftToConnectionPoint = (float)(0.0 - rectCore.Left);

                // The bands are tested only when the core's left edge is not zero. Otherwise the
                // direction stays None.
                if (leftToConnectionPoint != 0.0)
                {
                    float gapWidth = (float)((fgWidth - rectCore.Width) / 2.0);
                    float gapHeight = (float)((fgHeight - rectCore.Height) / 2.0);
                    RectangleF rectTop = new RectangleF(0.0f, 0.0f, fgWidth, gapHeight);
                    RectangleF rectLeft = new RectangleF(0.0f, 0.0f, gapWidth, fgHeight);
                    RectangleF rectBottom = new RectangleF(0.0f, rectCore.Bottom, fgWidth, gapHeight);
                    RectangleF rectRight = new RectangleF(rectCore.Right, 0.0f, gapWidth, fgHeight);

                    bool bInTop = rectTop.Contains(pointcp);
                    bool bInRight = rectRight.Contains(pointcp);
                    bool bInBottom = rectBottom.Contains(pointcp);
                    bool bInLeft = rectLeft.Contains(pointcp);

                    // Example with that symbol: a point at (100, 5) is in both the top and right
                    // bands. Its distance to the top edge is 5 and to the right edge 104 - 100 =
                    // 4, so 5 < 4 fails and the result is East. Ties in every corner go to East or
                    // West.
                    if (bInTop && bInRight)
                    {
                        // topright corner
                        float topToPoint = pointcp.Y; // given the rect isn't -ve
                        float rightToPoint = Math.Abs(rectRight.Right - pointcp.X);
                        if (topToPoint < rightToPoint)
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionNorth;
                        }
                        else
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionEast;
                        }
                    }
                    else if (bInRight && bInBottom)
                    {
                        // bottomright corder
                        float bottomToPoint = Math.Abs(rectBottom.Bottom - pointcp.Y);
                        float rightToPoint = Math.Abs(rectRight.Right - pointcp.X);
                        if (bottomToPoint < rightToPoint)
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionSouth;
                        }
                        else
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionEast;
                        }
                    }
                    else if (bInBottom && bInLeft)
                    {
                        // bottomleft corner
                        float bottomToPoint = Math.Abs(rectBottom.Bottom - pointcp.Y);
                        float leftToPoint = pointcp.X; // given rect has been movedto have its left as 0.0
                        if (bottomToPoint < leftToPoint)
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionSouth;
                        }
                        else
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionWest;
                        }
                    }
                    else if (bInLeft && bInTop)
                    {
                        float topToPoint = pointcp.Y;
                        float leftToPoint = pointcp.X;
                        if (topToPoint < leftToPoint)
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionNorth;
                        }
                        else
                        {
                            connectionDirection = pbConnectionDirection.pbluConnectionDirectionWest;
                        }
                    }
                    else if (bInLeft)
                    {
                        connectionDirection = pbConnectionDirection.pbluConnectionDirectionWest;
                    }
                    else if (bInTop)
                    {
                        connectionDirection = pbConnectionDirection.pbluConnectionDirectionNorth;
                    }
                    else if (bInRight)
                    {
                        connectionDirection = pbConnectionDirection.pbluConnectionDirectionEast;
                    }
                    else
                    {
                        connectionDirection = pbConnectionDirection.pbluConnectionDirectionSouth;
                    }
                }

                MyMarshalRelease.ComRelease(symbol);
            }
            return (connectionDirection);
        }

        /// <summary>
        /// Unites the rectangles of the symbols at the far ends of the point's connectors,
        /// releasing each connector and symbol after use. With no connected symbols, the starting
        /// empty rectangle is returned.
        /// </summary>
        internal static MyRectangle FindBoundingRectOfConnectedSymbols(ConnectionPoint connectionPoint)
        {
            MyRectangle rectUnion = new MyRectangle();
            if (connectionPoint == null)
            {
                return rectUnion;
            }

            ArrayList connectorArray = FindAllConnectors(connectionPoint);
            for (int i = 0; i < connectorArray.Count; i++)
            {
                PBSymLib.IDualConnector current = connectorArray[i] as PBSymLib.IDualConnector;
                if (current != null)
                {
                    Symbol connectedSymbol = FindOppositeConnectedSymbol(current, connectionPoint);
                    if (connectedSymbol != null)
                    {
                        rectUnion = MyRectangle.Union(rectUnion, SymbolRect(connectedSymbol));
                        MyMarshalRelease.ComRelease(connectedSymbol);
                    }
                    MyMarshalRelease.ComRelease(current);
                }
            }
            return (rectUnion);
        }

        /// <summary>
        /// Returns the point's connectors cast to PBSymLib.IDualConnector, and the caller owns
        /// them. Only the collection is released here. Exceptions are not caught, so a failing cast
        /// leaves this method.
        /// </summary>
        internal static System.Collections.ArrayList FindAllConnectors(ConnectionPoint connectionPoint)
        {
            System.Collections.ArrayList connectorArray = new ArrayList();
            if (connectionPoint == null)
            {
                return connectorArray;
            }

            PBObjLib.Connectors connectors = null;
            try
            {
                connectors = connectionPoint.Connectors;
                for (int i = 1; i <= connectors.Count; i++)
                {
                    PBSymLib.IDualConnector connector = (PBSymLib.IDualConnector)connectors.Item(i);
                    connectorArray.Add(connector);
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(connectors);
            }
            return (connectorArray);
        }

        /// <summary>
        /// Gathers the connectors from every connection point on the symbol. An exception stops the
        /// walk and returns the connectors gathered so far.
        /// </summary>
        internal static System.Collections.ArrayList FindAllConnectors(Symbol symbol)
        {
            System.Collections.ArrayList connectorArray = new ArrayList();
            if (symbol == null)
            {
                return connectorArray;
            }
            ConnectionPoints connectionPoints = null;
            try
            {
                connectionPoints = symbol.ConnectionPoints;
                for (int i = 1; i <= connectionPoints.Count; i++)
                {
                    ConnectionPoint connectionPoint = connectionPoints.Item(i);
                    if (connectionPoint != null)
                    {
                        connectorArray.AddRange(AFUtilities.FindAllConnectors(connectionPoint));
                        MyMarshalRelease.ComRelease(connectionPoint);
                    }
                }
                return connectorArray;
            }
            catch (Exception) // SystemExceptions.ICoreInvalidArgument
            {
                // continue
            }
            finally
            {
                MyMarshalRelease.ComRelease(connectionPoints);
            }
            return connectorArray;
        }

        internal static bool Connected(PBObjLib.IDualConnector connectorSym, ConnectionPoint connectionPoint)
        {
            return (AFUtilities.Connected((PBSymLib.IDualConnector)connectorSym, connectionPoint));
        }

        /// <summary>
        /// Checks by reference whether connectorSym is among the point's connectors, releasing each
        /// wrapper it fetches.
        /// </summary>
        internal static bool Connected(PBSymLib.IDualConnector connectorSym, ConnectionPoint connectionPoint)
        {
            if ((connectorSym == null) || (connectionPoint == null))
            {
                return (false);
            }
            PBObjLib.Connectors connectors = null;
            try
            {
                connectors = connectionPoint.Connectors;
                for (int i = 1; i <= connectors.Count; i++)
                {
                    PBSymLib.IDualConnector current = (PBSymLib.IDualConnector)connectors.Item(i);
                    if ((current != null) && (connectorSym == current))
                    {
                        MyMarshalRelease.ComRelease(current);
                        return (true);
                    }
                    MyMarshalRelease.ComRelease(current);
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(connectors);
            }
            return (false);
        }

        /// <summary>
        /// An element qualifies when HelperClass reports it as a Measurement type and it has
        /// exactly one port, which must be Generic with MaxConnections 1. A MaxConnections of 0
        /// would count as unlimited under UnlimitedConnections.
        /// </summary>
        internal static bool IsUnattachedMeasurementType(AFBaseElement element)
        {
            if (element == null)
            {
                return (false);
            }
            bool bIsMeasurement = false;
            // first check the correct type
            if ((HelperClass.IsElementType(element, AFElementType.Measurement)) && (element.Ports.Count == 1))
            {
                // check the only port is generic and doesn't allow the connection
                AFPort port = element.Ports[0];

                bIsMeasurement = ((port.Type == AFPortType.Generic) && (port.MaxConnections == 1));
            }
            return (bIsMeasurement);
        }

        #endregion ConnectionPoint

        #region PBConstants

        internal static string TempConnectionPointName
        {
            get
            {
                return kpszTempConnectionPointName;
            }
        }

        internal static string UniqueSVGName
        {
            get
            {
                return kpszUniqueSVGName;
            }
        }

        internal static string DeletedConnectionPointName
        {
            get
            {
                return AFUtilities.kpszDeletedConnectionPointName;
            }
        }

        internal static int PBMaximumTop
        {
            get
            {
                return (AFUtilities.kiPBMaximumTop);
            }
        }

        internal static int PBMinimumBottom
        {
            get
            {
                return (AFUtilities.kiPBMinimumBottom);
            }
        }

        internal static int PBMinimumLeft
        {
            get
            {
                return (AFUtilities.kiPBMinimumLeft);
            }
        }

        internal static int PBMaximumRight
        {
            get
            {
                return (AFUtilities.kiPBMaximumRight);
            }
        }

        internal static int PBMaximumWidth
        {
            get
            {
                return (Math.Abs(AFUtilities.kiPBMaximumRight - AFUtilities.kiPBMinimumLeft));
            }
        }

        internal static int PBMaximumHeight
        {
            get
            {
                return (Math.Abs(AFUtilities.kiPBMaximumTop - AFUtilities.kiPBMinimumBottom));
            }
        }

        #endregion PBConstants

        #region Layers
        // layers routines
        internal static Layer GetLayer(Layers layers, String name)
        {
            if ((layers == null) || (name == null) || (name.Length == 0))
            {
                return (null);
            }
            Layer layer = null;
            try
            {
                layer = layers.Item(name);
            }
            catch
            {
                // continue
            }
            return (layer);
        }
        #endregion Layers

        /// <summary>
        /// Deletes from the display each connector on the symbol's connection points that does not
        /// itself carry AFElementName. Event handling on connect is suppressed throughout. Names
        /// are collected first and removed afterwards, so no collection is changed while it is
        /// being walked.
        /// </summary>
        internal static void RemoveConnectors(Connect connect, Display display, Symbol symbol)
        {
            if ((connect == null) || (display == null) || (symbol == null))
            {
                return;
            }
            // The previous flag is saved rather than reset to false afterwards, so a caller that
            // had already suppressed events keeps them suppressed.
            bool bOldIgnoreEvents = connect.IgnoreEvents;
            connect.SetIgnoreEvents(true);
            PBObjLib.ConnectionPoints connectionPoints = null;
            PBObjLib.Symbols symbols = null;
            try
            {
                symbols = display.Symbols;
                connectionPoints = symbol.ConnectionPoints;
                ArrayList aryConnectors = new ArrayList();
                for (int i = 1; i <= connectionPoints.Count; i++)
                {
                    PBObjLib.ConnectionPoint cp = connectionPoints.Item(i);
                    if (cp != null)
                    {
                        PBObjLib.Connectors connectors = cp.Connectors;
                        if ((connectors != null) && (connectors.Count > 0))
                        {
                            for (int j = 1; j <= connectors.Count; j++)
                            {
                                PBObjLib.IDualConnector connector = connectors.Item(j);
                                if ((connector != null) && (!SymbolIsAnElement(connector as Symbol)))
                                {
                                    aryConnectors.Add(connector.Name);                                                                        
                                }
                            }
                            MyMarshalRelease.ComRelease(connectors);
                            MyMarshalRelease.ComRelease(cp);
                        }
                    }
                }
                for (int i = 0; i < aryConnectors.Count; i++)
                {
                    string strConnectorName = aryConnectors[i] as string;
                    if (!String.IsNullOrEmpty(strConnectorName))
                    {
                        // Removal goes through the display's Symbols by name, which deletes each
                        // connector from the display rather than only detaching it.
                        symbols.Remove(strConnectorName);
                    }
                }
            }
            finally
            {
                MyMarshalRelease.ComRelease(connectionPoints);
                MyMarshalRelease.ComRelease(symbols);
                connect.SetIgnoreEvents(bOldIgnoreEvents);
            }
        }
    }
}
