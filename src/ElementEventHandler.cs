/*
 * Keeps one AF element in step with the ProcessBook symbols that show it on one display. The
 * constructor records the element, an optional first symbol and the display, then subscribes to
 * the element's Changed event. On a rename, OnChange goes through the tracked symbols: it gives
 * each one a unique name based on the element, refreshes its named values, and asks the display's
 * DisplayEventHandler to reattach values and fix composites. It then updates the element's name
 * and description labels. A symbol that throws during this is dropped and released. Dispose
 * detaches the event handler and releases every tracked symbol.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using OSIsoft.AF;

namespace OSIsoft.AFModeler
{
    /// <summary>
    /// Summary description for ElementEventHandler.
    /// </summary>
    internal class ElementEventHandler : IDisposable
    {
        bool disposed = false;

        /// <summary>
        /// Per-handler switch checked by OnChange in addition to the connection-wide one; it is
        /// read and written through IgnoreEvents.
        /// </summary>
        private bool mbIgnoreEvents = false;
        /// <summary>
        /// Keeps EstablishEvents from subscribing the handler twice.
        /// </summary>
        private bool mbEventsEstablished = false;

        private bool mShowEventDebug = false;

        private AFElement mElement = null;          // AF element

        private Connect mConnect = null;

        /// <summary>
        /// Used as a set: symbols are the keys and every value is null, so Contains and Remove work
        /// on the symbol reference.
        /// </summary>
        private HybridDictionary mSymbols = new HybridDictionary();
        PBObjLib.Display mDisplay = null;

        /// <summary>
        /// The delegate that was subscribed, kept so Dispose can detach it from the element.
        /// </summary>
        private EventHandler<AFChangedEventArgs> elementChangedHandler = null;

        public ElementEventHandler(Connect connect, AFElement element, PBObjLib.IDualSymbol sym, PBObjLib.Display display)
        {
            AFUtilities.TrackMemoryAddInstance(this.GetType().Name);
            this.mConnect = connect;
            this.mElement = element;

            if (null != sym)
                this.AddSymbol((PBObjLib.Symbol)sym);

            this.mDisplay = display;

            this.EstablishEvents();
        }

        /// <summary>
        /// Runs Dispose when the handler was never disposed explicitly.
        /// </summary>
        ~ElementEventHandler()
        {
            if (!this.disposed)
                this.Dispose();
        }

        public void Dispose()
        {
            if (!disposed)
            {
                AFUtilities.TrackMemoryRemoveInstance(this.GetType().Name);

                // Detaches from the element before the references are cleared, so no further
                // rename reaches a disposed handler.
                if (null != mElement && null != elementChangedHandler)
                    mElement.Changed -= elementChangedHandler;
                elementChangedHandler = null;

                // Every tracked symbol is passed to ComRelease before the set is cleared.
                foreach (DictionaryEntry de in mSymbols)
                {
                    PBObjLib.Symbol sym = de.Key as PBObjLib.Symbol;
                    MyMarshalRelease.ComRelease(sym);
                }

                mSymbols.Clear();
                mDisplay = null;
                mConnect = null;
                mElement = null;
                disposed = true;
                System.GC.SuppressFinalize(this);
            }
        }

        // internal methods

        private bool GuidMatches(Guid id)
        {

            if (null == mElement)
                return false;

            // Compares with the element's ID; gives false once Dispose has cleared mElement.
            return Guid.Equals(mElement.ID, id);
        }

       

        private void EstablishEvents()
        {
            if (null != mElement && !mbEventsEstablished)
            {
                elementChangedHandler = new EventHandler<AFChangedEventArgs>(OnChanged);
                mbEventsEstablished = true;
                mElement.Changed += elementChangedHandler;
            }
        }
        private void OnChanged(object sender, AFChangedEventArgs e)
        {
            if (mConnect.IgnoreEvents)
                return;

            if (!AFHelper.AFValid(mElement))
                return;

            // Only renames are acted on; the element itself is passed on as the sender, and
            // OnChange reads it back from there.
            if (e.Action == AFChangeAction.Rename)
            {
                
                OnChange(mElement, e);
            }
        }
        internal void AddSymbol(PBObjLib.Symbol symbol)
        {
            // Adding a symbol that is already tracked, or a null symbol, does nothing.
            if (null != symbol)
                if (!this.mSymbols.Contains(symbol))
                    this.mSymbols[symbol] = null;
        }

        internal void SwapSymbols(PBObjLib.Symbol oldSymbol, PBObjLib.Symbol newSymbol)
        {
            // Passing the same reference twice leaves the set untouched; otherwise the old symbol
            // is dropped and a non-null new one is added once.
            if (!object.ReferenceEquals(oldSymbol, newSymbol))
            {
                if (this.mSymbols.Contains(oldSymbol))
                    this.mSymbols.Remove(oldSymbol);
                if (null != newSymbol)
                    if (!this.mSymbols.Contains(newSymbol))
                        this.mSymbols[newSymbol] = null;
            }
        }
        internal void RemoveSymbol(PBObjLib.Symbol symbol)
        {
            if (null != symbol)
                if (this.mSymbols.Contains(symbol))
                    this.mSymbols.Remove(symbol);
        }

        internal ArrayList Symbols()
        {
            // Returns a copy of the keys, so a caller can loop over it while the set changes.
            return new ArrayList(this.mSymbols.Keys);
        }

        internal int SymbolCount { get { return this.mSymbols.Count; } }



        /// <summary>
        /// The element associated with the symbol
        /// </summary>
        public AFElement Element
        {
            get
            {
                // Element, Display and IgnoreEvents all throw ObjectDisposedException after
                // Dispose.
                if (this.disposed)
                    throw new ObjectDisposedException(this.ToString());
                return this.mElement; 
            }
        }

        /// <summary>
        /// The ProcessBook display containing the symbol
        /// </summary>
        public PBObjLib.Display Display
        {
            get
            {
                if (this.disposed)
                    throw new ObjectDisposedException(this.ToString());
                return this.mDisplay;
            }
        }


        private void OnChange(object sender, AFChangedEventArgs e)
        {
            if (mConnect.IgnoreEvents)
                return;
            // Both switches are checked: the connection-wide one and this handler's own.
            if (this.IgnoreEvents)
                return;
            if (this.mShowEventDebug)
                System.Diagnostics.Debug.WriteLine(string.Format("{0}.OnChange() element {1} {2} {3}", this.GetType().Name, e.Action, this.Element.ID, this.Element.Name));


            AFElement el = sender as AFElement;

            if (null == el)
                return;

            // Failing symbols are collected and removed after the loop, because removing keys from
            // mSymbols while enumerating it would throw.
            ArrayList symbolsToRemove = new ArrayList();
            foreach (DictionaryEntry de in mSymbols)
            {
                PBObjLib.Symbol sym = de.Key as PBObjLib.Symbol;
                try
                {
                    if (sym.Name != el.Name)
                    {
                        // A new name is only sought when the symbol's name differs from the
                        // element's. An empty result or the current name leaves the symbol as it
                        // is.
                        string name = AFUtilities.FindElementSymbolUniqueName(this.mDisplay, el, sym);
                        try
                        {
                            if (!string.IsNullOrEmpty(name))
                                if (name != sym.Name)
                                {
                                    sym.Name = name;
                                }
                        }
                        catch (System.Exception)
                        {
                            // A rename failure is caught here, so the named values, attachments
                            // and labels below are still updated.
                            if (!Connect.m_bIgnoreAsserts)
                                System.Diagnostics.Debug.Assert(false, "Catch error on element symbol rename");
                        }
                    }

                    AFUtilities.SetElementNamedValues(sym, el);
                    DisplayEventHandler deh = mConnect.FindDisplayEventHandler(this.mDisplay);
                    // The DisplayEventHandler for this display points value symbols at the
                    // element's new path and fixes up composite contents.
                    deh.RepairAttachments(sym, el);     // value symbols to the new path
                    deh.FixupCompositeSymbol(sym, el);  // and the values inside a composite

                    // refresh the name and description labels of the element symbol
                    ArrayList labels = AFUtilities.FindElementLabelSymbol(sym);
                    // Only text-field labels are changed; name labels get the element name and
                    // description labels get its description.
                    if (null != labels && 0 < labels.Count)
                    {
                        for (int k = 0; k < labels.Count; k++)
                        {
                            PBObjLib.Symbol label = labels[k] as PBObjLib.Symbol;
                            if (null != label && label.Type == (int)PBObjLib.pbSYMBOLTYPE.pbSymbolTextField)     // text symbol
                            {
                                if (AFUtilities.IsNameElementLabelSymbol(label))
                                {
                                    PBSymLib.IDualText text = (PBSymLib.IDualText)label;
                                    text.Contents = el.Name;
                                }
                                else if (AFUtilities.IsDescriptionElementLabelSymbol(label))
                                {
                                    PBSymLib.IDualText text = (PBSymLib.IDualText)label;
                                    text.Contents = el.Description;
                                }
                            }
                            // Each label is passed to ComRelease after use, whether or not it was
                            // updated.
                            MyMarshalRelease.ComRelease(label);
                        }
                    }
                }
#pragma warning disable 168
                catch (System.Exception uie)
                {
                    // Any exception from a symbol's update marks it for removal; the other symbols
                    // are still processed.
                    symbolsToRemove.Add(sym);
                }
#pragma warning restore 168
            }


            foreach (object o in symbolsToRemove)
            {
                mSymbols.Remove(o);
                // Removed symbols are also passed to ComRelease, matching what Dispose does for
                // the ones still tracked.
                MyMarshalRelease.ComRelease(o as PBObjLib.Symbol);
            }
        }
        internal bool IgnoreEvents
        {
            get
            {
                if (this.disposed)
                    throw new ObjectDisposedException(this.ToString());
                return this.mbIgnoreEvents;
            }
            set
            {
                if (this.disposed)
                    throw new ObjectDisposedException(this.ToString());
                this.mbIgnoreEvents = value;
            }
        }
    }
}
