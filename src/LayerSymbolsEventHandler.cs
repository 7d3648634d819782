namespace OSIsoft.AFModeler
{
    class LayerSymbolsEventHandler : System.IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// If set to true, then this class and all its children, will not process events.
        /// </summary>
        private bool mbIgnoreEvents = false;

        //Run once for all the Event handlers added
        private bool mbEventsEstablished = false;

        private bool mShowEventDebug = false;

        // Save parent to pass to child events
        private DisplayEventHandler mDisplayEventHandler = null;   // Save parent
        private Connect mConnect = null;
        private PBObjLib.Display mDisplay = null;
        private PBObjLib.LayerSymbols mLayerSymbols = null;

        // Private events
        private PBObjLib.ELayerSymbolsEvents_BeforeAddEventHandler mBeforeLayerSymbolAddedEvent;
        private PBObjLib.ELayerSymbolsEvents_BeforeDeleteEventHandler mBeforeLayerSymbolDeletedEvent;

        public LayerSymbolsEventHandler(Connect connect, DisplayEventHandler deh, PBObjLib.LayerSymbols layerSymbols)
        {
            // Paired with the removal in Dispose; the disposed guard keeps the tracked count from
            // dropping twice.
            AFUtilities.TrackMemoryAddInstance(GetType().Name);

            mConnect = connect;
            mLayerSymbols = layerSymbols;

            //Store the Parent are a variable cause we need to pass it down to our layer symbols children
            mDisplayEventHandler = deh;
            if (mDisplayEventHandler != null) {
                // mDisplay stays null when no parent handler is given.
                mDisplay = mDisplayEventHandler.PBDisplay;
            }
            EstablishEvents();
        }

        //Destructor
        ~LayerSymbolsEventHandler()
        {
            //Call Dispose to release memory, or Else it hangs
            if (disposed == false)
            {
                Dispose();
            }
        }

        /// <summary>
        /// This method releases all unmanaged resources used by this class.
        /// </summary>
        public void Dispose()
        {
            // Repeat calls, including the one from the finalizer, return here, so detaching and
            // untracking happen once.
            if (disposed == true)
                return;

            AFUtilities.TrackMemoryRemoveInstance(GetType().Name);

            //Detach layer symbol events
            if (mBeforeLayerSymbolAddedEvent != null)
                mLayerSymbols.BeforeAdd -= mBeforeLayerSymbolAddedEvent;

            if (mBeforeLayerSymbolDeletedEvent != null)
                mLayerSymbols.BeforeDelete -= mBeforeLayerSymbolDeletedEvent;

            mBeforeLayerSymbolAddedEvent = null;
            mBeforeLayerSymbolDeletedEvent = null;

            // Only references are dropped here; the parent handler and display are not disposed by
            // this class.
            mDisplayEventHandler = null;
            mDisplay = null;
            mLayerSymbols = null;
            mConnect = null;   // Don't destroy.  We didn't allocate it.
            disposed = true;
            // Everything is already released, so the finalizer has nothing left to do.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This method sets the event handlers to the add-in callbacks.
        /// </summary>
        private void EstablishEvents()
        {
            try
            {
                if (mbEventsEstablished == false) //Only set the event once
                {
                    // The flag is set before attaching, so if attaching throws, the error is
                    // reported once and later calls never retry.
                    mbEventsEstablished = true;

                    mLayerSymbols.BeforeDelete += mBeforeLayerSymbolDeletedEvent;
                    mLayerSymbols.BeforeAdd += mBeforeLayerSymbolAddedEvent;
                }
            }
            catch (System.Exception e)
            {
                // Errors are shown rather than rethrown, so the constructor still returns a usable
                // object.
                AFUtilities.ShowErrorMessage(e, mConnect);
            }
        }

        /// <summary>
        /// When set to TRUE, this class will not process events.
        /// </summary>
        internal bool IgnoreEvents
        {
            get
            {
                // After Dispose, both getting and setting throw instead of working on released
                // state.
                if (disposed == true)
                    throw new System.ObjectDisposedException(ToString());

                return mbIgnoreEvents;
            }
            set
            {
                if (disposed == true)
                    throw new System.ObjectDisposedException(ToString());

                mbIgnoreEvents = value;
            }
        }
    }
}
