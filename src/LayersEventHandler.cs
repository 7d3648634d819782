namespace OSIsoft.AFModeler
{
    // Layers Events Handler Declaration
    class LayersEventHandler : System.IDisposable
    {
        /// <summary>
        /// Watches one Layers collection and keeps one LayerSymbolsEventHandler per layer. Dispose
        /// releases both the layer events and those children.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// If set to true, then this class and all its children, will not process events.
        /// </summary>
        private bool mbIgnoreEvents = false;

        //Event handlers added
        private bool mbEventsEstablished = false;

        private bool mShowEventDebug = false;

        // Private events
        private PBObjLib.ELayersEvents_BeforeNewEventHandler mLayersBeforeNewEvent;
        private PBObjLib.ELayersEvents_BeforeDeleteEventHandler mLayersBeforeDeleteEvent;
        private PBObjLib.ELayersEvents_RenameEventHandler mLayersRenameEvent;
        private PBObjLib.ELayersEvents_AfterActiveStateChangeEventHandler mLayersAfterActiveStateChangeEvent;

        /// <summary>
        /// Layer → LayerSymbolsEventHandler. Every value is disposed in Dispose and receives
        /// IgnoreEvents changes.
        /// </summary>
        private System.Collections.Specialized.HybridDictionary mLayerSymbolsEventHandlerCollection = new System.Collections.Specialized.HybridDictionary();

        // Save parent to pass to child events
        private DisplayEventHandler mDisplayEventHandler = null;   // Save parent
        private Connect mConnect = null;
        private PBObjLib.Layers mLayers = null;
        private PBObjLib.Display mDisplay = null;

        // Constructor
        public LayersEventHandler(Connect connect, DisplayEventHandler displayEventHandler, PBObjLib.Layers layers)
        {
            // Paired with TrackMemoryRemoveInstance in Dispose; the disposed flag keeps that
            // removal to one call.
            AFUtilities.TrackMemoryAddInstance(GetType().Name);

            mConnect = connect;
            mLayers = layers;
            //Store the Parent are a variable cause we need to pass it down to our layer symbols children
            mDisplayEventHandler = displayEventHandler;
            if (mDisplayEventHandler != null) {
                // Without a parent handler mDisplay stays null, and ArmCurrentLayers then does
                // nothing.
                mDisplay = mDisplayEventHandler.PBDisplay;
            }
        }

        /// <summary>
        /// This method is used to obtain the associated layer symbols event object and 
        /// save it in a local hash table.
        /// </summary>
        /// <param name="layer"></param>
        private void AddLayerEventHandler(PBObjLib.Layer layer)
        {

            if (layer == null)
                return;

            // A layer already in the table keeps its handler, so arming twice never makes a second
            // one.
            if (!mLayerSymbolsEventHandlerCollection.Contains(layer))
            {
                LayerSymbolsEventHandler layerSymbolsEventHandler = new LayerSymbolsEventHandler(mConnect, mDisplayEventHandler, layer.LayerSymbols);
                mLayerSymbolsEventHandlerCollection[layer] = layerSymbolsEventHandler;
            }
        }

        /// <summary>
        /// Arms all the layers on the canvas
        /// </summary>
        public void ArmCurrentLayers() {
            if (disposed) {
                throw new System.ObjectDisposedException(ToString());
            }

            if(mDisplay != null) {
                PBObjLib.Layers layers = mDisplay.Layers;

                // Iterate through all the layers on the display
                for (int i = 1; i <= layers.Count; i++) {
                    PBObjLib.Layer layer = layers.Item(i);
                    if(layer != null) {
                        AddLayerEventHandler(layer);
                        // The reference taken from Item is released once its handler has been
                        // made.
                        MyMarshalRelease.ComRelease(layer);
                    }
                }
                MyMarshalRelease.ComRelease(layers);
            }
        }

        //Destructor
        ~LayersEventHandler()
        {
            //Call Dispose to release memory, or Else it hangs
            if (disposed == false)
            {
                // The finalizer runs only if Dispose was never called, because Dispose suppresses
                // finalization.
                Dispose();
            }
        }

        /// <summary>
        /// This method releases all unmanaged resources used by this class.
        /// </summary>
        public void Dispose()
        {
            if (disposed == true)
                return;

            AFUtilities.TrackMemoryRemoveInstance(GetType().Name);

            // Release events
            if (mLayersBeforeNewEvent != null)
                mLayers.BeforeNew -= mLayersBeforeNewEvent;

            if (mLayersBeforeDeleteEvent != null)
                mLayers.BeforeDelete -= mLayersBeforeDeleteEvent;

            if (mLayersRenameEvent != null)
                mLayers.Rename -= mLayersRenameEvent;

            if (mLayersAfterActiveStateChangeEvent != null)
                mLayers.AfterActiveStateChange -= mLayersAfterActiveStateChangeEvent;

            mLayersBeforeNewEvent = null;
            mLayersBeforeDeleteEvent = null;
            mLayersRenameEvent = null;
            mLayersAfterActiveStateChangeEvent = null;

            //Release Layer Symbol Events
            foreach (System.Collections.DictionaryEntry entry in mLayerSymbolsEventHandlerCollection)
            {
                LayerSymbolsEventHandler layerEvents = entry.Value as LayerSymbolsEventHandler;
                // Children are disposed before the table is cleared and dropped, so none outlive
                // this handler.
                layerEvents.Dispose();
            }

            mLayerSymbolsEventHandlerCollection.Clear();
            mLayerSymbolsEventHandlerCollection = null;
            // Set last so any later call fails on the disposed check before touching the null
            // fields.
            mConnect = null;   // Don't destroy.  We didn't allocate it.
            disposed = true;
            // Dispose has done the cleanup, so the finalizer must not run it again.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This method sets the event handlers to the add-in callbacks.
        /// </summary>
        public void EstablishEvents()
        {
            if (disposed == true)
                throw new System.ObjectDisposedException(ToString());

            try
            {
                if (mbEventsEstablished == false) //Only set the event once
                {
                    // Set before subscribing, so a call that fails part-way is never retried by a
                    // later call.
                    mbEventsEstablished = true;

                    mLayers.BeforeNew += mLayersBeforeNewEvent;
                    mLayers.BeforeDelete += mLayersBeforeDeleteEvent;
                    mLayers.Rename += mLayersRenameEvent;
                    mLayers.AfterActiveStateChange += mLayersAfterActiveStateChangeEvent;
                }
            }
            catch (System.Exception e)
            {
                // Failures are shown to the user, not thrown to the caller.
                System.Windows.Forms.MessageBox.Show(e.ToString(), "AF Display Builder Add-in");
            }
        }

        /// <summary>
        /// When set to TRUE, this class and all its children, will not process events.
        /// </summary>
        internal bool IgnoreEvents
        {
            get
            {
                if (disposed == true)
                    throw new System.ObjectDisposedException(ToString());

                return mbIgnoreEvents;
            }
            set
            {
                if (disposed == true)
                    throw new System.ObjectDisposedException(ToString());

                // Pushed to every existing child so their layer symbol events are ignored too.
                mbIgnoreEvents = value;

                //Allow the children to ignore events as well.
                foreach (System.Collections.DictionaryEntry entry in mLayerSymbolsEventHandlerCollection)
                {
                    LayerSymbolsEventHandler layerEvents = entry.Value as LayerSymbolsEventHandler;
                    if (layerEvents != null)
                    {
                        layerEvents.IgnoreEvents = value;
                    }
                }
            }
        }
    }
}
