/*
 * Acts as the add-in object the host loads through IDTExtensibility2, and ties the host
 * application's displays to AF systems and databases. OnConnection checks the host name and
 * version, then builds the application event handler, the docked element and property views, the
 * menu and the context menu; OnDisconnection saves state, offers to check in pending AF edits,
 * then disposes those helpers and finally this object. Between the two, most members only check
 * the disposed flag and forward to the menu, the views or the event handler. The current PISystem
 * and AFDatabase are shared state, chosen from the registry, from the default system or through a
 * selection dialog, and written back to the registry. Displays whose graphics carry an older link
 * timestamp than their AF element can be rebuilt in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using PBObjLib;
using OSIsoft.AF;
using OSIsoft.AF.Analysis;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Modeling;
using OSIsoft.AF.UI;
using OSIsoft.AFModeler.HelperRoutines;

namespace OSIsoft.AFModeler
{

  [GuidAttribute("0476EAB7-50DA-4708-AA1E-941ABA01BD9A"),
  ProgId("OSIsoft.AFDisplayBuilder.Connect")]

  public class Connect : IDTExtensibility2,IDisposable, OSIsoft.PB.AF2.IAFConnect, OSIsoft.PB.FoundationAFControls.IAFDBConnect
  {

    /// <summary>
    /// Severity levels for WriteMessageLog; the enum name itself is written into the log line.
    /// </summary>
    internal enum enmSeverity
    {
      Unknown,
      Message, 
      Warning, 
      Error
    }; 

    private const string AF_MODELER_MENU_TAG = "cbcAFModeler";

    /// <summary>
    /// Host application root, cast from the OnConnection argument; its COM reference is released in
    /// Dispose.
    /// </summary>
    private PBObjLib.Application mPBApp;
    private bool mShowDebug;
    private AFModel mModel;
    private AppEventHandler mPBAppEventHandler;
    private ContextMenu mContextMenu;
    private OSIsoft.PB.AF2.AFDatasetController datasetController;
    private ElementView mElementView;
    private PropertyView mPropertyView;
    private AFModelerMenu mAFMenu;
    private ResourceManager rm;
    private TimeUtility mTimeUtility;
    private ApplicationSettings appSet;
    private PISystem mLastSystem;
    private AFDatabase mLastDatabase;
    /// <summary>
    /// True only when the host's Name matches "ProcBook" ignoring case; gates creation of the
    /// docked views and the context menu.
    /// </summary>
    internal bool mCreateMenusAndDockedWindows;
    private OSIsoft.PB.AF2.AFDataSet mDataSet;
    /// <summary>
    /// Static, so the value is shared by every instance even though it is reached through the
    /// instance IgnoreAsserts property.
    /// </summary>
    internal static bool m_bIgnoreAsserts;
    internal static bool m_bShowDebug;
    internal static bool bControlsInitialized;

    static Connect() 
    {
    }

    /// <summary>
    /// Throws when the assembly of the method calling this carries an AssemblyTimeOutDateAttribute
    /// whose date has passed; with no attribute there is no limit. OnConnection calls it, and its
    /// outer catch turns the throw into a silent failed load.
    /// </summary>
    private static void CheckTimeOut()
    {
      System.Reflection.Assembly a = System.Reflection.Assembly.GetCallingAssembly();
      AssemblyTimeOutDateAttribute aAttr = Attribute.GetCustomAttribute(a, typeof(AssemblyTimeOutDateAttribute)) as AssemblyTimeOutDateAttribute;

      if (aAttr != null && DateTime.Now > aAttr.TimeOutDate)
      {
        throw new InvalidOperationException(String.Format(System.Globalization.CultureInfo.CurrentCulture,"The PI AF Display Builder Add-In {0} has timed out.", GetVersionString()));
      }
    }

    /// <summary>
    /// One PISystems collection per instance; SaveUncommittedAF walks it, and OnDisconnection
    /// disconnects it and sets it to null.
    /// </summary>
    private OSIsoft.AF.PISystems mAFSystems = new PISystems();

    /// <summary>
    /// Implements the constructor for the Add In object.
    /// </summary>
    public Connect()
    {
      // Backs AFResources and therefore ResourceStr; released at the end of Dispose.
      rm = new ResourceManager("OSIsoft.AFModeler.Resources", this.GetType().Assembly);
      mTimeUtility = new TimeUtility();
    }

    /// <summary>
    /// Finalizer path: runs Dispose only when OnDisconnection or another caller has not already
    /// done so.
    /// </summary>
    ~Connect()
    {
      if (!disposed)
      {
        Dispose();
      }
    }

    /// <summary>
    /// Idempotent: a second call returns at once. After it runs, nearly every member that checks
    /// the disposed flag throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
      if (disposed)
      {
        return;  // already disposed
      }

      if (mPBApp != null)
      {
        // Releases the host COM reference held in mPBApp rather than waiting for finalization of
        // the runtime wrapper.
        MyMarshalRelease.ComRelease(mPBApp);
        mPBApp = null;
      }
      if (svgConverter != null)
      {
        svgConverter = null;
      }


      disposed = true;
      // The finalizer has nothing left to do once the disposed flag is set, so it is removed from
      // the finalization queue.
      GC.SuppressFinalize(this);
      rm.ReleaseAllResources();
    }
    internal void LoadComboBox(ComboBox cb, bool bShowCenterChoice)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      // Items go in a fixed order of top, bottom, left, right, then center only when asked;
      // GetPosString maps the chosen text back to a position token.
      cb.Items.Clear();
      cb.Items.Add(ResourceStr("TOP_POS"));
      cb.Items.Add(ResourceStr("BOTTOM_POS"));
      cb.Items.Add(ResourceStr("LEFT_POS"));
      cb.Items.Add(ResourceStr("RIGHT_POS"));
      if (bShowCenterChoice)
      {
        cb.Items.Add(ResourceStr("CENTER_POS"));
      }
    }

    /// <summary>
    /// Reattaches display handlers to every display already open in the host, so displays opened
    /// before the add-in connected are covered too.
    /// </summary>
    private void ReestablishDisplayEventHandlers()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      // Without an application event handler there is nothing to attach handlers to.
      if (mPBAppEventHandler == null)
      {
        return;
      }
      // The host's Displays collection is indexed from 1 to Count inclusive.
      for (int i = 1; i <= mPBApp.Displays.Count; i++)
      {
        PBObjLib.Display disp = mPBApp.Displays.Item(i);
        if (disp != null)
        {
          mPBAppEventHandler.SetupDisplay(disp);
        }
      }
    }

    /// <summary>
    /// Forwards a host selection change to the context menu; any exception it raises is swallowed
    /// so the host's event is not disturbed.
    /// </summary>
    public void SelectionChanged(PBObjLib.Display disp)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      try
      {
        if (mContextMenu != null)
        {
          mContextMenu.SelectionChanged(disp);
        }
      }
      catch
      {

      }
    }

    /// <summary>
    /// Looks up a localized string by key and falls back to the key itself when the resource is
    /// missing or empty, so a missing "TOP_POS" yields "TOP_POS"; a null key stays null.
    /// </summary>
    public string ResourceStr(string str)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      string ret = String.Empty;

      if (str != null)
      {
        ret = AFResources.GetString(str);
      }
      if (ret == null || ret.Length == 0)
      {
        ret = str;
      }
      return ret;
    }

    /// <summary>
    ///     Implements the OnConnection method of the IDTExtensibility2 interface.
    ///     Receives notification that the Add-In is being loaded.
    /// </summary>
    /// <param name='application'>
    ///     Root object of the host application.
    /// </param>
    /// <param name='connectMode'>
    ///     Describes how the Add-In is being loaded.
    /// </param>
    /// <param name='addInInst'>
    ///     Object representing this Add-In.
    /// </param>
    /// <seealso class='IDTExtensibility2' />
    public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
    {
      // Runs the connection steps in order; any exception, including a host object that is not a
      // PBObjLib.Application, is swallowed and leaves the add-in partly set up.
      GC.Collect();
      try
      {
        Cursor.Current = Cursors.WaitCursor;
        mPBApp = (PBObjLib.Application)application;

        //if we're not running inside of ProcBook, return.
        if (String.Compare(mPBApp.Application.Name, "PROCBOOK", true) != 0)
        {
          return;
        }

        //Check if the PB version is new enough for AFDisplayBuilder
        string sFullVersion = mPBApp.Version;
        // Only the first two dot-separated parts are joined and parsed with the invariant culture,
        // so later parts are ignored; a string with no dot makes info[1] throw, which the outer
        // catch absorbs.
        string[] info = sFullVersion.Split(new char [] { '.' });

        string sVersion = info[0] + "." + info[1];

        double dVersion = 0.0;
        try
        {
          // An unparseable version leaves dVersion at 0.0, which is below the 3.1 threshold and so
          // shows the version message and stops the load.
          dVersion = Convert.ToDouble(sVersion, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
          //It will catch configurations where the PB is unknown and will prevent this error from stopping the load.
        }

        if (dVersion < 3.1)
        {
          MessageBox.Show(rm.GetString("BAD_PB_VERSION"), rm.GetString("BAD_PB_VERSION_CAPTION"), MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        // The timeout check comes only after the host and version tests have passed.
        CheckTimeOut();

        appSet = new ApplicationSettings(this);

        if (mPBAppEventHandler == null)
        {
          // The event handler is created once and kept if OnConnection runs again.
          mPBAppEventHandler = new AppEventHandler(this);
        }
        mCreateMenusAndDockedWindows = string.Compare(mPBApp.Name, "ProcBook", true) == 0;
        if (mCreateMenusAndDockedWindows)
        {
          // Each view is built in its own try, so a failure in one still lets the other, the menu
          // and the context menu be created.
          try
          {
            mPropertyView = new PropertyView(this);
          }
          catch (Exception) { }

          try
          {
            mElementView = new ElementView(this);
            mElementView.DisplayUpgrader = new DisplayUpgrader(this);
          }
          catch (Exception) 
          {
          }
        }

        // The menu is created whether or not docked windows are allowed; many forwarding members
        // below depend on mAFMenu being set.
        mAFMenu = new AFModelerMenu(this, true);
        if (mCreateMenusAndDockedWindows && mContextMenu == null)
        {
          mContextMenu = new ContextMenu(this);
        }
        // Needs mPBAppEventHandler, created above; otherwise it returns without doing anything.
        ReestablishDisplayEventHandlers();
        if (mCreateMenusAndDockedWindows)
        {
          // A null display restores the docked window layout without a display context.
          RestoreDockedWindowState(null);
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        // The wait cursor set at the start is reset even when a step throws or returns early.
        Cursor.Current = Cursors.Default;
      }
    }
        
    /// <summary>
    /// Forwards to the menu, which holds the per-display handlers; a null menu is skipped.
    /// </summary>
    internal void CleanupRemovedDisplayHandlers()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.mAFMenu != null)
      {
        this.mAFMenu.CleanupRemovedDisplayHandlers();
      }
    }

    /// <summary>
    /// For every connected PISystem, asks once for each checked-out database whether to check it
    /// in, then undoes any remaining checkout.
    /// </summary>
    private void SaveUncommittedAF()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      try
      {
        if (mAFSystems != null)
        {
          for (int i = 0; i < mAFSystems.Count; i++)
          {
            PISystem aPISys = mAFSystems[i];
            if (aPISys != null)
            {
              if (aPISys.ConnectionInfo.IsConnected)
              {
                AFDatabases dbs = aPISys.Databases;
                if (dbs != null)
                {
                  for (int j = 0; j < dbs.Count; j++)
                  {
                    AFDatabase afdb = dbs[j];
                    if (afdb != null)
                    {
                      try
                      {
                        // A database that is not checked out gets no prompt, but still goes
                        // through UndoCheckOut below.
                        if (HelperClass.CheckedOut(afdb))
                        {
                          DialogResult result = MessageBox.Show(rm.GetString("COMMIT_CHANGES_DATABASE"), rm.GetString("COMMIT_CHANGES_CAPTION"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                          // OK is accepted too, although the dialog offers only Yes and No.
                          if (result == DialogResult.OK || result == DialogResult.Yes)
                          {
                            afdb.CheckIn();
                          }
                        }
                        // Runs whatever the answer; after a CheckIn there is nothing left checked
                        // out, and after No the pending edits are dropped.
                        afdb.UndoCheckOut(false);
                      }
                      catch
                      {
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch
      {
      }
    }

        
    /// <summary>
    ///     Implements the OnDisconnection method of the IDTExtensibility2 interface.
    ///     Receives notification that the Add-In is being unloaded.
    /// </summary>
    /// <param name='disconnectMode'>
    ///     Describes how the Add-In is being unloaded.
    /// </param>
    /// <param name='custom'>
    ///     Array of parameters that are host application specific.
    /// </param>
    /// <seealso class='IDTExtensibility2' />
    public void OnDisconnection(ext_DisconnectMode disconnectMode, ref System.Array custom)
    {
      // Keeps the caller's IgnoreEvents value so it can be restored before this object is
      // disposed.
      bool bSaveIgnoreEvents = IgnoreEvents;
      try
      {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // We need to save the last system/db we edited...
        if (mLastSystem != null && mLastDatabase != null)
        {
          // Writes the last system and database names to the registry so AttemptAFSystemConnect
          // can reopen them next time.
          SetLastLoggedInSystem(mLastSystem.Name, mLastDatabase.Name);
        }
        // Saved while the host display and the views still exist, before the views are disposed
        // below.
        SaveDockedWindowState(this.ActiveDisplay);

        // Host events raised while check-in prompts and teardown run are flagged for the handlers
        // to ignore.
        SetIgnoreEvents(true);
        SaveUncommittedAF();
        GC.Collect();
        // Handler cleanup runs before mAFMenu is disposed, because the menu owns those handlers.
        CleanupRemovedDisplayHandlers();
        
        if (mPBAppEventHandler != null)
        {
          mPBAppEventHandler.Dispose();
          mPBAppEventHandler = null;
        }
        if (mElementView != null)
        {
          mElementView.Dispose();
          mElementView = null;
        }
        if (mPropertyView != null)
        {
          mPropertyView.Dispose();
          mPropertyView = null;
        }
        if (mAFMenu != null)
        {
          mAFMenu.Dispose();
          mAFMenu = null;
        }
        if (datasetController != null)
        {
          datasetController.Dispose();
          datasetController = null;
        }

        if (mAFSystems != null)
        {
          // The model and database references are dropped before DisconnectAll so no field keeps a
          // disconnected database.
          mModel = null;
          mLastDatabase = null;
          mAFSystems.DisconnectAll();
          mAFSystems = null;
        }
        if (mContextMenu != null)
        {
          mContextMenu.Dispose();
          mContextMenu = null;
        }
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // Must run before this.Dispose(), since SetIgnoreEvents throws ObjectDisposedException
        // afterwards.
        SetIgnoreEvents(bSaveIgnoreEvents);
        // Disposes this object last; after this point the properties in this class throw.
        this.Dispose();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        AFUtilities.TrackMemoryDump("Connect.OnDisconnection");
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    ///     Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
    ///     Receives notification when the collection of Add-Ins has changed.
    /// </summary>
    /// <param name='custom'>
    ///     Array of parameters that are host application specific.
    /// </param>
    /// <seealso class='IDTExtensibility2' />		
    public void OnAddInsUpdate(ref System.Array custom)
    {
    }

    /// <summary>
    ///     Implements the OnStartupComplete method of the IDTExtensibility2 interface.
    ///     Receives notification that the host application has completed loading.
    /// </summary>
    /// <param name='custom'>
    ///     Array of parameters that are host application specific.
    /// </param>
    /// <seealso class='IDTExtensibility2' />
    public void OnStartupComplete(ref System.Array custom)
    {
    }

    /// <summary>
    ///     Implements the OnBeginShutdown method of the IDTExtensibility2 interface.
    ///     Receives notification that the host application is being unloaded.
    /// </summary>
    /// <param name='custom'>
    ///     Array of parameters that are host application specific.
    /// </param>
    /// <seealso class='IDTExtensibility2' />
    public void OnBeginShutdown(ref System.Array custom)
    {
    }

    internal PBObjLib.Display ActiveDisplay
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        try
        {
          // Host errors while reading the active display are turned into null instead of
          // propagating.
          return (mPBApp != null) ? mPBApp.ActiveDisplay : null;
        }
        catch
        {
          return null;
        }
      }
    }

    internal PBObjLib.Displays Displays
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPBApp.Displays;
      }
    }

    /// <summary>
    /// Returns null for a null display or when no menu exists; otherwise the menu decides which
    /// handler owns the display.
    /// </summary>
    internal DisplayEventHandler FindDisplayEventHandler(PBObjLib.Display display)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (display == null || mAFMenu == null)
      {
        return null;
      }
      return mAFMenu.FindDisplayEventHandler(display);
    }

    internal DisplayEventHandler RepairDisplayEventHandler(PBObjLib.Display disp, AFModel model)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (mAFMenu != null)
      {
        return mAFMenu.RepairDisplayEventHandler(disp);
      }
      return null;
    }

    internal void SetupDisplayEvents(PBObjLib.Display disp)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (mAFMenu != null)
      {
        mAFMenu.SetupDisplayEvents(disp);
      }
    }

    /// <summary>
    /// Returns an empty list rather than null when there is no menu, so callers can iterate without
    /// a check.
    /// </summary>
    internal System.Collections.ArrayList GetDisplayHandlers()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (mAFMenu != null)
      {
        return mAFMenu.GetDisplayHandlers();
      }
      return new System.Collections.ArrayList();
    }

    public void RemoveDisplayFromCollection(PBObjLib.Display disp)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (mAFMenu != null)
      {
        mAFMenu.RemoveDisplayFromCollection(disp);
      }
    }

    internal bool RunMode
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPBApp.RunMode;
      }
    }
    internal bool Redraw
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPBApp.Redraw;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        mPBApp.Redraw = value;
      }
    }

    internal void Refresh()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      mPBApp.Refresh();
    }

    /// <summary>
    /// False when no application event handler exists, as in a host rejected by OnConnection.
    /// </summary>
    public bool DockedWindowRegEntriesExist(string name)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      return (this.AppEventHandler != null ? this.AppEventHandler.DockedWindowRegEntriesExist(name) : false);
    }

    public void GetRegistryDockedWindowsPosition(PBDockWindow dw, bool bSetVisibleFirst)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.GetRegistryDockedWindowsPosition(dw, bSetVisibleFirst);
      }
    }

    /// <summary>
    /// Overload for the dual interface; the object is cast to PBDockWindow before being passed on.
    /// </summary>
    public void GetRegistryDockedWindowsPosition(IDualDockWindow dw, bool bSetVisibleFirst)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.GetRegistryDockedWindowsPosition((PBDockWindow) dw, bSetVisibleFirst);
      }
    }

    public void HideDockedWindows()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
        this.AppEventHandler.HideDockedWindows();
      }
    }

    public void RestoreDockedWindowState(PBObjLib.Display display)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.RestoreDockedWindowState(display);
      }
    }

    public void SaveDockedWindowState(PBObjLib.Display display)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.SaveDockedWindowState(display);
      }
    }

    /// <summary>
    /// The Open, DisplayActivate and DisplayDeactivate methods pass host display events to the
    /// application event handler's Local methods, doing nothing when it is absent.
    /// </summary>
    public void Open(PBObjLib.Display display)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.LocalOpen(display);
      }
    }

    public void DisplayActivate(PBObjLib.Display display)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.LocalDisplayActivate(display);
      }
    }

    public void DisplayDeactivate(PBObjLib.Display display)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.AppEventHandler != null)
      {
          this.AppEventHandler.LocalDisplayDeactivate(display);
      }
    }

    internal PBCommandBars CommandBars
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPBApp.CommandBars;
      }
    }

    public PISystems PISystems
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mAFSystems; 
      }
    }

    /// <summary>
    /// The setter has no disposed check, so SetPISystem still works after disposal while the getter
    /// throws.
    /// </summary>
    internal PISystem PISystem
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mLastSystem;
      }
      set
      {
        mLastSystem = value;
      }
    }

    public PISystem GetPISystem()
    {
      return PISystem;
    }

    public void SetPISystem(PISystem sys)
    {
      PISystem = sys;
    }

    /// <summary>
    /// Public entry point: searches the active display, updating the property view, and stores both
    /// the AF object and the symbol found (possibly null) on the menu as the last search result.
    /// </summary>
    public object FindAndSelectObject(AFObject afObject)
    {
      PBObjLib.Symbol sym = FindAndSelectObject(afObject, true, false);
      this.mAFMenu.LastSymbolFoundObject = afObject;
      this.mAFMenu.LastSymbolFound = sym;
      return sym;
    }

    internal PBObjLib.Symbol FindAndSelectObject(AFObject afObject, Display disp)
    {
      return FindAndSelectObject(afObject, disp, true, false);
    }

    internal PBObjLib.Symbol FindAndSelectObject(AFObject afObject, bool bUpdatePropertyView, bool bDoNotReactivateDisplay)
    {
      return FindAndSelectObject(afObject, this.ActiveDisplay, bUpdatePropertyView, bDoNotReactivateDisplay);
    }

    /// <summary>
    /// Returns the selected symbol for an element or attribute shown on disp, or null.
    /// bUpdatePropertyView false suspends property view updates during the search, and the previous
    /// suspend state is restored afterwards.
    /// </summary>
    internal PBObjLib.Symbol FindAndSelectObject(AFObject afObject, Display disp, bool bUpdatePropertyView, 
      bool bDoNotReactivateDisplay)
    {
      if (disp == null)
      {
        return null;
      }
      bool bOldPropChange = false;
      if (this.PropertyView != null)
      {
        bOldPropChange = this.SuspendPropertyViewChange;
        this.SuspendPropertyViewChange = !bUpdatePropertyView;
      }

      // Displays with no event handler are not searched at all, so the finally block below does
      // not run for them.
      DisplayEventHandler deh = this.FindDisplayEventHandler(disp);
      if (deh != null)
      {
        try
        {
          // An analysis result is searched through the attribute it refers to.
          if (afObject is AFResult)
          {
            AFResult afr = afObject as AFResult;
            afObject = afr.Attribute;
          }
          if (afObject is AFBaseElement || afObject is AFAttribute)
          {
            bool bWrappedMessage;
            //if we find the element, we're golden
            PBObjLib.Symbol sym = this.FindAndSelectObject(afObject, disp, null, out bWrappedMessage);
            //If we don't find the attribute, attempt to find the attribute's element.
            if (sym == null && afObject is AFAttribute)
            {
              AFAttribute attr = afObject as AFAttribute;
              sym = this.FindAndSelectObject(attr.Element, disp, null, out bWrappedMessage);
              if (sym != null)
              {
                this.setPropertyObject(attr);
              }
            }
            // Other AFObject types skip this branch and reach the null return after the finally
            // block.
            return sym;
          }
        }
        finally
        {
          // Restores the suspend flag even when the search throws, so the property view is not
          // left frozen.
          if (this.PropertyView != null)
          {
            SuspendPropertyViewChange = bOldPropChange;
          }
          SelectionChanged(disp);
        }
      }
      return null;
    }

    /// <summary>
    /// Searches from lastSymbol on the given display through the element view; bWrapped comes back
    /// from ElementView and is false when there is no element view. The context menu is always told
    /// about the selection afterwards.
    /// </summary>
    internal PBObjLib.Symbol FindAndSelectObject(AFObject afObject, PBObjLib.Display disp, PBObjLib.Symbol lastSymbol, out bool bWrapped)
    {
      bWrapped = false;
      PBObjLib.Symbol ret = null;
      if (this.mElementView != null)
      {
        ret = this.mElementView.FindAndSelectObject(afObject, this, disp, lastSymbol, out bWrapped);
      }
      SelectionChanged(disp);
      return ret;
    }
    /// <summary>
    /// Same search without a display argument and without the context menu notification.
    /// </summary>
    internal PBObjLib.Symbol FindAndSelectObject(AFObject afObject, PBObjLib.Symbol lastSymbol, out bool bWrapped)
    {
      bWrapped = false;
      PBObjLib.Symbol ret = null;
      if (this.mElementView != null)
      {
        ret = this.mElementView.FindAndSelectObject(afObject, this, lastSymbol, out bWrapped);
      }
      return ret;
    }

    internal DialogResult ShowProperties(object obj, object context)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      try
      {
        // Errors from the AF properties dialog are traced and reported as Cancel.
        return AFOperations.ShowProperties(null, obj, context, string.Empty, null, false, AFIdentity.Unknown);
      }
      catch (Exception e)
      {
        System.Diagnostics.Trace.WriteLine("Unable to show properties: " + e.Message);
      }
      return DialogResult.Cancel;
    }

    internal DialogResult ShowList(object obj, ref object selection)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      return AFOperations.ShowList(null, "Title", obj, null, string.Empty, null, false, ref selection);
    }

    internal void ShowElementView(bool bShow)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.ElementView != null)
      {
        this.ElementView.Visible = bShow;
      }
    }

    internal void ShowPropertyView(bool bShow)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.PropertyView != null)
      {
        this.PropertyView.Visible = bShow;
      }
    }

    internal void ShowPropertyView(bool bShow, bool bSetFocus)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.PropertyView != null)
      {
        this.PropertyView.Visible = bShow;
        if (bSetFocus)
        {
          this.PropertyView.SetFocus();
        }
      }
    }
 
    internal void UpdatePropertyView()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.PropertyView != null)
      {
        this.PropertyView.UpdatePropertyView();
      }
    }

    /// <summary>
    /// Reads false and ignores writes when no property view exists; there is no disposed check
    /// here, but the PropertyView getter throws after disposal.
    /// </summary>
    internal Boolean SuspendPropertyViewChange
    {
      get
      {
        return (this.PropertyView != null ? this.PropertyView.SuspendUpdate : false);
      }
      set
      {
        if (this.PropertyView != null)
        {
          this.PropertyView.SuspendUpdate = value;
        }
      }
    }

    internal void setPropertyObject(AFAttribute obj)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.PropertyView != null)
      {
        this.PropertyView.setObject(obj);
      }
    }
    internal void setPropertyObjects(AFNamedCollection<AFAttribute> objs)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.PropertyView != null)
      {
        this.PropertyView.setObject(objs);
      }
    }

    internal Boolean ShowDefinition
    {
      get 
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return (this.AppSet != null ? this.AppSet.ShowDefinition : false);
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (this.AppSet != null)
        {
          this.AppSet.ShowDefinition = value;
        }
      }
    }

    /// <summary>
    /// Lets the property view save pending edits into the AF objects; CheckIn calls this first so
    /// those edits are part of what gets checked in.
    /// </summary>
    internal void IssueSaveOnDockedWindows()
    {
      if (this.mPropertyView != null)
      {
        this.mPropertyView.Save();
      }
    }

    internal void CheckIn()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      IssueSaveOnDockedWindows();
      // Reading Database may open the login dialog when no database has been chosen yet; the same
      // holds for UndoCheckOut and RefreshDatabase.
      if (this.Database != null)
      {
        this.Database.CheckIn();
      }
    }

    internal void UndoCheckOut()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.Database != null)
      {
        this.Database.UndoCheckOut(false);
      }
    }

    internal void RefreshDatabase()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (this.Database != null)
      {
        this.Database.Refresh();
      }
    }
    /// <summary>
    /// The getter prompts for a login once when no database is set; after a failed login,
    /// loginFailed makes later reads return null without a prompt. The setter pushes a changed
    /// value to the element view.
    /// </summary>
    internal OSIsoft.AF.AFDatabase Database
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (mLastDatabase != null)
        {
          return mLastDatabase;
        }
        LoginPopup(false);
        return mLastDatabase;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        // Assigning the same database again leaves the element view untouched.
        if (mLastDatabase != value)
        {
          mLastDatabase = value;
          if (this.ElementView != null)
          {
            this.ElementView.Database = mLastDatabase;
          }
        }
      }
    }

    /// <summary>
    /// Raw field read with no login prompt and no disposed check.
    /// </summary>
    internal OSIsoft.AF.AFDatabase LastDatabase
    {
      get
      {
        return mLastDatabase;
      }
    }

    public AFDatabase GetAFDatabase()
    {
      return Database;
    }

    public void SetAFDatabase(AFDatabase db)
    {
      Database = db;
    }

    internal ElementView ElementView
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mElementView;
      }
    }

    internal PropertyView PropertyView
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPropertyView; 
      }
    }

    internal ResourceManager AFResources
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return rm;
      }
    }

    internal TimeUtility TimeUtility
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mTimeUtility;
      }
    }

    internal AppEventHandler AppEventHandler
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPBAppEventHandler;
      }
    }

    internal ApplicationSettings AppSet
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return appSet;
      }
    }
    /// <summary>
    /// Finds the host dataset named exactly "AF2" (case-sensitive) and caches its provider; until
    /// one is found the search repeats on each read, and errors leave the value null.
    /// </summary>
    internal OSIsoft.PB.AF2.AFDataSet Dataset
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (mDataSet == null)
        {
          try
          {
            foreach (PBObjLib.Dataset ds in this.PBApp.Datasets)
            {
              if (string.Compare(ds.Name, "AF2") == 0)
              {
                mDataSet = ds.DatasetProvider as OSIsoft.PB.AF2.AFDataSet;
                break;
              }
            }
          }
          catch (Exception)
          { }
        }
        return mDataSet;
      }
    }

    /// <summary>
    /// The host's Layers.Item signals a missing name by throwing, so an exception counts as "not
    /// present".
    /// </summary>
    internal bool LayerExists(Layers layers, string layerName)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (layers == null || layerName == null)
      {
        return false;
      }

      Layer layer = null;
      bool layerExists = true;
      
      try
      {
        layer = layers.Item(layerName);
        layerExists = (layer != null);
      }
      catch
      {
        layerExists = false;
      }
      return layerExists;
    }

    /// <summary>
    /// Scans layers 1..Count for a "UniqueID" named value equal to uniqueID, ignoring case; layer
    /// is reset after each miss, so no match or any error returns null.
    /// </summary>
    internal Layer FindLayerByUniqueID(Layers layers, string uniqueID)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if ((layers == null) || (uniqueID == null))
      {
        return null;
      }
      
      Layer layer = null;
      try
      {
        for (int i = 1; i <= layers.Count; i++)
        {
          layer = layers.Item(i);
          if (layer != null)
          {
            string strId = AFUtilities.GetNamedValueObject(layer, "UniqueID") as string;
            if (!string.IsNullOrEmpty(strId) && (string.Compare(uniqueID, strId, true) == 0))
            {
              break;
            }
            layer = null;
          }
        }
      }
      catch
      {
        layer = null;
      }
      return layer;
    }

    /// <summary>
    /// The source port decides when present; the destination port is checked only when there is no
    /// source port, and a connection with neither counts as directed.
    /// </summary>
    internal bool IsUndirected(AFConnection connection)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      if (connection == null)
      {
        return false;
      }
      if (connection.SourcePort != null)
      {
        return (connection.SourcePort.Type == AFPortType.Undirected);
      }
      if (connection.DestinationPort != null)
      {
        return (connection.DestinationPort.Type == AFPortType.Undirected);
      }
      return false;
    }

    /// <summary>
    /// Read by the event handlers through IgnoreEvents; that getter still works after disposal,
    /// while the setter throws.
    /// </summary>
    bool m_bIgnoreEvents = false;

    internal bool IgnoreEvents
    {
      get
      { 
        return m_bIgnoreEvents; 
      }
    }

    internal void SetIgnoreEvents(bool bIgnoreEvents)
    {
      if (disposed)
      {
        throw new ObjectDisposedException(this.ToString());
      }
      m_bIgnoreEvents = bIgnoreEvents;
    }

    bool mbDoNotRemoveCase = false;
    bool mbIgnoreUpdates = false;

    internal bool IgnoreUpdates
    {
      get
      {
        return mbIgnoreUpdates;
      }
      set
      {
        mbIgnoreUpdates = value;
      }
    }

    internal const string ksBrowserViewName = "AF Browser";
    private string msBrowserViewName = null;
    /// <summary>
    /// The four view and toolbar names are looked up once from resources and cached in their
    /// backing fields.
    /// </summary>
    internal string BrowserViewName
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (msBrowserViewName == null)
        {
          msBrowserViewName = ResourceStr("BROWSER_VIEW_NAME");
        }
        if (String.IsNullOrEmpty(msBrowserViewName))
        {
          msBrowserViewName = ksBrowserViewName;
        }
        return msBrowserViewName;
      }
    }

    internal const string ksPropertyViewName = "AF Property";
    private string msPropertyViewName = null;
    internal string PropertyViewName
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (msPropertyViewName == null)
        {
          msPropertyViewName = ResourceStr("PROPERTY_VIEW_NAME");
        }
        if (String.IsNullOrEmpty(msPropertyViewName))
        {
          msPropertyViewName = ksPropertyViewName;
        }
        return msPropertyViewName;
      }
    }

    internal const string ksSystemBarName = "AF System Toolbar";
    private string msSystemBarName = null;
    internal string SystemBarName
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (msSystemBarName == null)
        {
          msSystemBarName = ResourceStr("SYSTEM_TOOLBAR_NAME");
        }
        if (String.IsNullOrEmpty(msSystemBarName))
        {
          msSystemBarName = ksSystemBarName;
        }
        return msSystemBarName;
      }
    }

    internal const string ksPropertiesViewName = "Properties";
    private string msPropertiesViewName = null;
    internal string PropertiesViewName
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (msPropertiesViewName == null)
        {
          this.msPropertiesViewName = this.ResourceStr("PROPERTIES_VIEW_NAME");
        }
        if (String.IsNullOrEmpty(msPropertiesViewName))
        {
          msPropertiesViewName = ksPropertiesViewName;
        }
        return msPropertiesViewName;
      }
    }

    internal bool IgnoreAsserts
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return m_bIgnoreAsserts;
      }
      set
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        m_bIgnoreAsserts = value;
      }
    }

    internal PBObjLib.Application PBApp
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        return mPBApp;
      }
    }

    /// <summary>
    /// Builds a per-user config path under the roaming application data folder, creating the two
    /// subfolders when missing; the file name is the assembly name plus ".dll.config". A failure
    /// caches an empty string, so the build is not retried.
    /// </summary>
    private string mConfigFileName = null;
    internal string ConfigFileName
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (mConfigFileName == null)
        {
          try
          {
            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path = System.IO.Path.Combine(path, "PISystem");
            if (!System.IO.Directory.Exists(path))
            {
              System.IO.Directory.CreateDirectory(path);
            }
            path = System.IO.Path.Combine(path, "PI-ProcessBook");
            if (!System.IO.Directory.Exists(path))
            {
              System.IO.Directory.CreateDirectory(path);
            }
            mConfigFileName = System.IO.Path.Combine(path, this.GetType().Assembly.GetName().Name + ".dll.config");
          }
          catch (Exception)
          {
            this.mConfigFileName = string.Empty;
          }
        }
        return mConfigFileName;
      }
    }

    object svgConverter = null;
    /// <summary>
    /// Before the first creation the add-in's svg subfolder under the host start-up directory is
    /// added to the current domain's private probing path, so the converter assembly can be
    /// resolved from there. The converter is then created once and kept.
    /// </summary>
    internal object SvgConverter
    {
      get
      {
        if (disposed)
        {
          throw new ObjectDisposedException(this.ToString());
        }
        if (svgConverter == null)
        {
          AppDomainSetup config = new AppDomainSetup();
          string sPath = config.PrivateBinPath;
          if (sPath == null || sPath.IndexOf("svg_addin.NET") < 0)
          {
            config.PrivateBinPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "svg_addin.NET");
            AppDomain.CurrentDomain.AppendPrivatePath(config.PrivateBinPath);
          }
          svgConverter = LoadSvgConverter();
        }
        return svgConverter;
      }
    }

    /// <summary>
    /// The converter type is referenced only here, so it is resolved when this method first runs,
    /// after SvgConverter has added the probing path.
    /// </summary>
    private object LoadSvgConverter()
    {
      return new global::SvgConverter.PbConverter();
    }

    internal void SetUserCalculateDefault(PBSymLib.Connector connector)
    {
      if (connector == null)
      {
        return;
      }
      // Manual routing is on exactly when object avoidance is off in the application settings.
      connector.UserCalculate = !this.AppSet.ObjectAvoidanceOn;
    }

    /// <summary>
    /// Reads the PISystem and AFDatabase values from a Connect subkey of the current user's AF
    /// settings path; CreateSubKey makes the key if it is absent, and missing values come back as
    /// null, which AttemptAFSystemConnect treats as empty.
    /// </summary>
    internal void GetLastLoggedInSystem(out string sAFSystem, out string sAFDatabase)
    {
      string regPath = OSIsoft.AF.UI.UserSettings.AFCommonRegPath + "\\Connect";
      try
      {
        Microsoft.Win32.RegistryKey currUser = Microsoft.Win32.Registry.CurrentUser;
        Microsoft.Win32.RegistryKey connectSubKey = currUser.CreateSubKey(regPath);
        if (connectSubKey != null)
        {
          sAFSystem = connectSubKey.GetValue("PISystem") as string;
          sAFDatabase = connectSubKey.GetValue("AFDatabase") as string;
          connectSubKey.Close();
        }
        else
        {
          sAFSystem = string.Empty;
          sAFDatabase = string.Empty;
        }
      }
      catch (Exception)
      {
        sAFSystem = string.Empty;
        sAFDatabase = string.Empty;
      }
    }

    /// <summary>
    /// Unlike the reader, this has no catch, so a registry failure reaches the caller;
    /// OnDisconnection and LoginPopup both catch it.
    /// </summary>
    internal void SetLastLoggedInSystem(string sAFSystem, string sAFDatabase)
    {
      string regPath = OSIsoft.AF.UI.UserSettings.AFCommonRegPath + "\\Connect";
      Microsoft.Win32.RegistryKey currUser = Microsoft.Win32.Registry.CurrentUser;
      Microsoft.Win32.RegistryKey connectSubKey = currUser.CreateSubKey(regPath);
      if (connectSubKey != null)
      {
        connectSubKey.SetValue("PISystem", sAFSystem);
        connectSubKey.SetValue("AFDatabase", sAFDatabase);
        connectSubKey.Close();
      }
    }

    /// <summary>
    /// Returns true after setting mLastSystem and mLastDatabase from the registry names or, when
    /// either name is empty, from the default PISystem and its default database, which are then
    /// saved back to the registry. Fields are assigned directly, so the element view is not updated
    /// here.
    /// </summary>
    internal bool AttemptAFSystemConnect()
    {
      //grab the PI System from the Registry.
      //attempt connecting to it

      string lastConnectedSystem = string.Empty;
      string lastConnectedDatabase = string.Empty;
      GetLastLoggedInSystem(out lastConnectedSystem, out lastConnectedDatabase);

      if (string.IsNullOrEmpty(lastConnectedSystem) || string.IsNullOrEmpty(lastConnectedDatabase))
      {
        //No connection information can be found so we'll attempt to have a connection established for us
        //for this example we're assuming that we automatically log into the Default PI System with the local windows
        //account. There are many ways to do this, this is just one of them.

        try
        {
          // A default system that cannot be reached, or that has no default database, makes this
          // throw, and the method returns false so the caller can fall back to the dialog.
          OSIsoft.AF.PISystems systems = new PISystems();
          lastConnectedSystem = systems.DefaultPISystem.Name;
          if (!systems.DefaultPISystem.ConnectionInfo.IsConnected)
          {
            systems.DefaultPISystem.Connect();
          }
          lastConnectedDatabase = systems.DefaultPISystem.Databases.DefaultDatabase.Name;
          SetLastLoggedInSystem(lastConnectedSystem, lastConnectedDatabase);
        }
        catch (Exception)
        {
          //we don't care to do anything here, if we can't connect we want to ask the user
          //for a connection type.
          return false;
        }
      }

      try
      {
        // Names are looked up in a new PISystems collection, not in mAFSystems; a failed lookup
        // clears both fields and returns false.
        OSIsoft.AF.PISystems systems = new PISystems();
        mLastSystem = systems[lastConnectedSystem];
        mLastDatabase = mLastSystem.Databases[lastConnectedDatabase];

        return true;
      }
      catch (Exception)
      {
        mLastSystem = null;
        mLastDatabase = null;
      }

      return false;
    }

    /// <summary>
    /// Shows the database selection dialog seeded with the current choice; on OK it sets the system
    /// and database through their properties and saves the names to the registry. Cancel or any
    /// error sets loginFailed, and later non-retry calls then return false without showing the
    /// dialog.
    /// </summary>
    internal bool LoginPopup(bool retry)
    {
      if (!retry && loginFailed)
      {
        return false;
      }
      try
      {
        using (frmSelectDatabase frmSD = new frmSelectDatabase(mLastSystem, mLastDatabase))
        {
          if (frmSD.ShowDialog() == DialogResult.OK)
          {
            this.PISystem = frmSD.afSystem;
            this.Database = frmSD.afDatabase;
            //save the setting
            SetLastLoggedInSystem(mLastSystem.Name, mLastDatabase.Name);
            return true;
          }
        }
      }
      catch (Exception)
      {
      }
      loginFailed = true;
      return false;
    }

    private bool loginFailed = false;
    private bool disposed = false;
    /// <summary>
    /// Command codes used as the command argument of the HtmlHelp entry points declared below.
    /// </summary>
    private const int HH_DISPLAY_TOPIC = 0x0000;
    private const int HH_DISPLAY_TOC = 0x0001;
    private const int HH_DISPLAY_INDEX = 0x0002;
    private const int HH_DISPLAY_SEARCH = 0x0003;
    private const int HH_HELP_CONTEXT = 15;
    private const string ksHelpFile = "AFDisplayBuilderUser.chm";
    static private string sResolvedHelpFile = null;

    /// <summary>
    /// Resolved once per process: a relative default first, then the Help folder next to the parent
    /// of the registered installation path, then a fixed install location when that file is
    /// missing. If the registry value is absent, GetParent throws and the relative default is kept.
    /// </summary>
    internal static string HelpFile
    {
      get
      {
        if (sResolvedHelpFile == null)
        {
          sResolvedHelpFile = "..\\Help\\AFDisplayBuilderUser.chm";
          try
          {
            using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(OSIsoft.AF.UI.UserSettings.AFCommonRegPath))
            {
              if (rk != null)
              {
                sResolvedHelpFile = System.IO.Directory.GetParent(rk.GetValue("CurrentInstallationPath") as string).FullName;
                sResolvedHelpFile += "\\Help\\AFDisplayBuilderUser.chm";

                if (!File.Exists(sResolvedHelpFile)
                      &&  File.Exists("C:\\Program Files\\PIPC\\Help\\AFDisplayBuilderUser.chm")
                      )
                {
                  sResolvedHelpFile = "C:\\Program Files\\PIPC\\Help\\AFDisplayBuilderUser.chm";
                }
              }
            }
          }
          catch
          {
          }
        }
        return sResolvedHelpFile;
      }
    }

    [DllImport("hhctrl.ocx")]
    private static extern bool HtmlHelp(IntPtr handle, string file, int command, string dwData);

    [DllImport("hhctrl.ocx")]
    private static extern bool HtmlHelp(IntPtr hwndCaller, string file, int command, int dwData);

    static private string GetVersionString()
    {
      return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    /// <summary>
    /// Writes one line to the SDK message log, for example Warning with "x" gives "DataDictionary:
    /// Warning : x".
    /// </summary>
    internal void WriteMessageLog(enmSeverity oSeverity, string sMessage)
    {
      PISDK.PISDK oPISDK = null;
      if (oPISDK == null)
      {
        oPISDK = new PISDK.PISDKClass();
      }
      
      oPISDK.MessageLog.PutString("DataDictionary: " + oSeverity.ToString() + " : " + sMessage);

    }

    //Attempts to connect to an existing PI System.
    //if we are unsuccessful due to it not being properly 
    //defined in the registry, the user is prompted to connect.
    internal bool InitializeDatabase()
    {
      // Tries the saved or default connection first and shows the selection dialog only when that
      // fails; a refused dialog marks the element view as not connected.
      if (!AttemptAFSystemConnect())
      {
        //if we're unable to log in with the app settings, we fail back 
        //to the connection window
        if (!LoginPopup(false))
        {
          this.ElementView.ConnectStatus(false);
          return false;
        }
      }
      return true;

    }

    /// <summary>
    /// Checks every symbol on the active display against its AF element and rebuilds the ones whose
    /// link timestamp differs; errors stop the pass silently.
    /// </summary>
    public void UpgradeSymbols()
    {
      System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

      PBObjLib.Display aDisp = null;
      try
      {
        aDisp = this.mPBApp.ActiveDisplay;
      }
      catch
      {
      }
      if (aDisp == null)
      {
        return;
      }
      try
      {
        PBObjLib.Symbols syms = this.mPBApp.ActiveDisplay.Symbols;
        // Symbols are copied into a list first because rebuilding removes and adds symbols in the
        // live collection during the loop.
        List<PBObjLib.Symbol> theSyms = new List<PBObjLib.Symbol>();
        foreach (PBObjLib.Symbol sym in syms)
        {
          theSyms.Add(sym);
        }
        foreach (PBObjLib.Symbol sym in theSyms)
        {
          // A symbol whose name now maps to a different object, or to nothing, was already removed
          // as an attachment of an earlier rebuilt symbol, so it is skipped.
          if (syms.Item(sym.Name) != sym) continue;   // removed with a symbol rebuilt before it
          UpgradeSymbol(sym, true);

          // Each COM wrapper is released once handled, so the host objects do not wait for garbage
          // collection.
          MyMarshalRelease.ComRelease(sym);
        }

        MyMarshalRelease.ComRelease(syms);
      }
      catch(Exception)
      {
      }
      System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
    }

    /// <summary>
    /// Returns true when the symbol was replaced by a fresh one built from its element. A composite
    /// with recurse set is handled once more as a single symbol, since the recursive call passes
    /// false.
    /// </summary>
    internal bool UpgradeSymbol(PBObjLib.Symbol sym, bool recurse)
    {
      if (sym.Type == (int)ConstantsEnum.pbluComposite && recurse)
      {
        UpgradeSymbol(sym, false);    
      }
      else
      {
        try
        {
          // Without a handler for the active display the element behind the symbol cannot be
          // found.
          DisplayEventHandler deh = this.FindDisplayEventHandler(this.mPBApp.ActiveDisplay);
          if (deh == null)
          {
            return false;
          }

          double symTime = 0;
          PBObjLib.PBNamedValue namedValue = sym.NamedValues.Item("ProcessBook.AFDisplayBuilder.UTCChanged");

          if (namedValue != null)
          {
            object mostRecentLinkUpdateUTC = namedValue.Value;
            if (mostRecentLinkUpdateUTC != null)
            {
              string symUTCTime = mostRecentLinkUpdateUTC.ToString();
              symTime = Convert.ToDouble(symUTCTime);
            }
          }
          // Symbols without a timestamp still qualify when they carry the graphic marker, and are
          // then compared with symTime 0.
          if (namedValue == null)
          {
            namedValue = sym.NamedValues.Item("ProcessBook.AFModeler.Graphic");
          }


          if (namedValue != null)
          {
            //get the element time
            double elementTime = 0.0;
            AFElement aElement = deh.GetElement(sym);
            if (aElement != null)
            {
              // The element's own timestamp is used first, and its template's only when the
              // element has none; with neither, elementTime stays 0.
              object UTCChanged = aElement.ExtendedProperties["ProcessBook.AFDisplayBuilder.UTCChanged"];
              if (UTCChanged != null)
              {
                string mostRecentLinkUpdateUTC = UTCChanged.ToString();
                elementTime = Convert.ToDouble(mostRecentLinkUpdateUTC);
              }
              else
              {
                //check the template
                if (aElement.Template != null)
                {
                  UTCChanged = aElement.Template.ExtendedProperties["ProcessBook.AFDisplayBuilder.UTCChanged"];
                  if (UTCChanged != null)
                  {
                    string mostRecentLinkUpdateUTC = UTCChanged.ToString();
                    elementTime = Convert.ToDouble(mostRecentLinkUpdateUTC);
                  }
                }
              }
            }

            // Any difference triggers a rebuild: a symbol at 100.5 and an element at 101 are
            // replaced, while 0 against 0 (no timestamp on either) leaves the symbol alone.
            if (aElement != null && symTime != elementTime)
            {
              ReplaceSymbol(sym, aElement, deh);
              return true;
            }

            return false;
          }
        }
        catch (Exception)
        { }
      }
      return false;
    }

    internal void UpgradeSymbolInGroup(PBObjLib.Symbol sym, PBObjLib.GroupedSymbols syms, bool recurse)
    {
    }

    /// <summary>
    /// Depth-first: attachments and their own attachments are removed before the symbol itself, by
    /// name from the display's collection.
    /// </summary>
    private void RemoveSymbolAndAttached(Display disp, DisplayEventHandler deh, PBObjLib.Symbol sym)
    {
      //Attached will be only in symbols. May need to revisit this as it 
      //is possibly only groups or icons that support attached symbols
      foreach (PBObjLib.Symbol attached in sym.SymbolAttachments)
      {
        RemoveSymbolAndAttached(disp,deh,attached);
      }
      disp.Symbols.Remove(sym.Name);
    }

    /// <summary>
    /// Rebuilds a symbol at the same spot: keeps its top edge and horizontal center, for example
    /// Left 100 and Width 51 give 100 + 25 = 125 by integer division. The old symbol and its
    /// attachments are removed, then the element path is parsed back into a new symbol at that
    /// point.
    /// </summary>
    private void ReplaceSymbol(PBObjLib.Symbol sym, AFElement elem, DisplayEventHandler deh)
    {
      int top = sym.Top;
      int centerX = sym.Left + (sym.Width / 2);
      PBObjLib.Display disp =  this.mPBApp.ActiveDisplay;
      //Delete any symbols attached to the current symbol
      RemoveSymbolAndAttached(disp, deh, sym);
      string sSearchPath = elem.GetPath();
      PBObjLib.Symbol newSym;
      deh.ParseString(sSearchPath, centerX, top, false, out newSym);
    }

    /// <summary>
    /// Objects that are not AFBaseElement, and calls made with no element view, are ignored.
    /// </summary>
    public void ShowElement(object element, bool bShowMessageBox)
    {
      if (this.ElementView != null)
      {
        AFBaseElement elem = element as AFBaseElement;

        if (elem != null)
        {
          this.ElementView.ShowElement(elem, bShowMessageBox);       
        }
      }
    }

    internal void SetLastSymbol(PBObjLib.Symbol sym, AFBaseElement elem)
    {
      this.mAFMenu.LastSymbolFound = sym;
      this.mAFMenu.LastSymbolFoundObject = elem;
    }

    /// <summary>
    /// Maps localized combo text back to the position token used in configuration; any text that
    /// matches none of top, bottom, left or center becomes "Right".
    /// </summary>
    internal string GetPosString(string comboText)
    {
      if (comboText == ResourceStr("TOP_POS"))
      {
        return "Top";
      }
      else
        if (comboText == ResourceStr("BOTTOM_POS"))
        {
          return "Bottom";

        }
        else
        {
          if (comboText == ResourceStr("LEFT_POS"))
          {
            return "Left";
          }
          else
          {
            if (comboText == ResourceStr("CENTER_POS"))
            {
              return "Center";
            }
            else
            {
              return "Right";
            }
          }
        }
    }

    /// <summary>
    /// Reverse of GetPosString: a configuration token becomes localized text, and any unknown token
    /// gives the localized right position.
    /// </summary>
    internal string GetTranslatedPosString(string configText)
    {
      if (configText == "Top")
      {
        return ResourceStr("TOP_POS");
      }
      else
        if (configText == "Bottom")
        {
          return ResourceStr("BOTTOM_POS");

        }
        else
        {
          if (configText == "Left")
          {
            return ResourceStr("LEFT_POS");
          }
          else
          {
            if (configText == "Center")
            {
              return ResourceStr("CENTER_POS");
            }
            else
            {
              return ResourceStr("RIGHT_POS");
            }
          }
        }
    }
  };

}
