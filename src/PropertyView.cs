using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

// PI API Libraries
using PBObjLib;
using PBSymLib;
using OSIsoft.PB.Utilities;
using OSIsoft.PB.Utilities.Events;
using ConnectionPoint = OSIsoft.PB.Utilities.Events.ConnectionPoint;

//Added for AF
using OSIsoft.AF;
using OSIsoft.AF.Asset;	
using OSIsoft.PB.FoundationAFControls;
using OSIsoft.AFModeler.Win32;

namespace OSIsoft.AFModeler
{
	/// <summary>
	/// Summary description for PropertyView.
	/// </summary>
    internal class PropertyView : IDisposable, EPBDockWindow
	{
		#region Fields
		/// <summary>
		/// The disposed flag guards Dispose, SetFocus, Visible and UpdatePropertyView. Once it is
		/// true, the accessors throw ObjectDisposedException and Dispose does nothing.
		/// </summary>
		private bool disposed = false;
		private bool controlsInitialized = false;
		private Connect mConnect;
		private IDualDockWindow mDockWindow;
		private OSIsoft.PB.FoundationAFControls.ctlPropertyView propertyControl;
		private bool mbViewControlInUse;
		private bool mbSuspendUpdate;
		private ActiveXBaseControl.AFCtlEventHandler viewDblClickEventHandler;
		private HelpEventHandler viewHelpPressedEventHandler;
        ConnectionPoint cpDockWindow;
		#endregion  // Field

		#region De/Constructors
		/// <summary>
		/// Constructor - Required for IDisposable implementation
		/// </summary>
		public PropertyView(Connect connect)
		{
            // This count is paired with TrackMemoryRemoveInstance in Dispose. The disposed flag
            // keeps the removal to a single time.
            AFUtilities.TrackMemoryAddInstance(GetType().Name);
			try
			{
				// mConnect must be set before CreatePropertyView, which reads PBApp and the view
				// names through it. Failures are reported in a message box rather than thrown, so
				// construction always returns.
				mConnect = connect;
				CreatePropertyView();
			}
			catch(Exception e)
			{
				System.Windows.Forms.MessageBox.Show("PropertyView constructor:" + e.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Creates the DualDockWindow that holds the content view of our Symbol Information Panel
		/// </summary>
		private void CreatePropertyView()
		{
			try
			{
                this.mDockWindow = mConnect.PBApp.DockWindows.Add(pbDockWindowType.pbSolarWindow, mConnect.PropertyViewName,
                    pbDockPosition.pbDockLeft, false);

				if (this.mDockWindow != null)
				{
					// With no saved placement the window gets defaults: docked at the bottom and
					// hidden, 1.5 times as wide and 1.25 times as tall. For example, 400 x 200
					// becomes 600 x 250.
					if (!mConnect.DockedWindowRegEntriesExist(mConnect.PropertyViewName))
					{
						this.mDockWindow.Visible = false;
                        this.mDockWindow.Position = pbDockPosition.pbDockBottom;
                        this.mDockWindow.Width = (int)(this.mDockWindow.Width * 1.5);
                        this.mDockWindow.Height = (int)(this.mDockWindow.Height * 1.25);

						AdjustInitialPosition();
					}
					else
					{
						mConnect.GetRegistryDockedWindowsPosition(mDockWindow, false);	// False says don't sonity check postion now
					}
					// Both branches leave the window hidden. It is shown later through the Visible
					// property.
					mDockWindow.Visible = false;
					// Routes EPBDockWindow notifications such as Show from the dock window to this
					// object. It is released in Dispose.
					cpDockWindow = new ConnectionPoint(this.mDockWindow, this, typeof(EPBDockWindow));

					// ControlView must be set before PropertyControl is first read, because that
					// getter creates the control through it.
					this.ControlView =
                        (IDualControlView)this.mDockWindow.Views.Add(pbViewType.pbSolarView, mConnect.PropertiesViewName);

					// The handlers are only created here. They are attached on the first
					// EPBDockWindow.Show and detached in Dispose.
					if(viewDblClickEventHandler == null)
					{
						viewDblClickEventHandler =
							new ActiveXBaseControl.AFCtlEventHandler(this.ItemDblClick);
					}

					if (viewHelpPressedEventHandler == null)
					{
						viewHelpPressedEventHandler = new HelpEventHandler(OnHelpPressed);
					}

					this.ControlView.Enabled = true;
				}
			}
			catch(Exception e)
			{
				MessageBox.Show("CreatePropertyView:" + e.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
			}
		}

		internal void Save()
		{
		}

		/// <summary>
		/// Moves the window to the right edge of the work area of the monitor nearest its current
		/// rectangle. Any exception is swallowed so placement can never abort creation.
		/// </summary>
		private void AdjustInitialPosition()
		{
			// Make sure we have flyout window before moving it.
			if(mDockWindow == null)
				return;
			// For example, a work area with right = 1920 and a window width of 600 gives Left =
			// 1920 - 608 = 1312, which leaves an 8-pixel margin.
			try
			{
				// Get the actual dimensions of the work area
				// RECT object for holding the rect of Flyout window
				RECT workArea = new RECT();
				RECT dwWndRect = new RECT();
				dwWndRect.left = mDockWindow.Left;
				dwWndRect.right = mDockWindow.Left + mDockWindow.Width;
				dwWndRect.top = mDockWindow.Top;
				dwWndRect.bottom = mDockWindow.Top + mDockWindow.Height;

				// Get the monitor settings for multi-monitor support
				MONITORINFO monitor_info = new MONITORINFO();
				// GetMonitorInfo rejects the struct unless cbSize holds its marshalled size.
				monitor_info.cbSize = (uint)Marshal.SizeOf(monitor_info);

				// MONITOR_DEFAULTTONEAREST makes a window lying fully off-screen still map to a
				// monitor.
				uint monitorHandle = User32.MonitorFromRect(
					ref dwWndRect, User32.MONITOR_DEFAULTTONEAREST);

				if(!User32.GetMonitorInfo(monitorHandle, ref monitor_info))
				{
                    // Falls back to the primary monitor's work area.
                    User32.SystemParametersInfo(User32.SPI_GETWORKAREA, 0, ref workArea, 0);
				}
				else
				{
					workArea = monitor_info.rcWork;
				}

				// Try moving it to the right side of primary monitor
				mDockWindow.Left = workArea.right - (mDockWindow.Width + 8);
			}
			catch(Exception) {}
		}

		// Dispose function in the IDisposable interface
		public bool Disposed
		{
			get	{ return disposed; }
			set { disposed = value; }
		}

		/// <summary>
		/// The finalizer runs the same teardown when Dispose was never called.
		/// </summary>
		~PropertyView()
		{
			if(!disposed)
				Dispose();
		}

		/// <summary>
		/// The views are cleared before the dock window is removed by name. The handlers are
		/// detached through the field, not the property, so no control is created just to
		/// unsubscribe. disposed is set last, so if a step throws, a later call runs the teardown
		/// again.
		/// </summary>
		public void Dispose()
		{
			if (disposed)
				return;

            AFUtilities.TrackMemoryRemoveInstance(GetType().Name);

			if(mDockWindow != null)
				mDockWindow.Views.Clear();
			mConnect.PBApp.DockWindows.Remove(mConnect.PropertyViewName);
			mDockWindow = null;

			if (propertyControl != null && viewDblClickEventHandler != null)
			{
				this.propertyControl.ItemDoubleClick -= viewDblClickEventHandler;
			}
			viewDblClickEventHandler = null;

			if (propertyControl != null && viewHelpPressedEventHandler != null)
			{
				this.propertyControl.HelpRequested -= viewHelpPressedEventHandler;
			}

			if (cpDockWindow != null)
				cpDockWindow.Dispose();

			disposed = true;
			// Stops the finalizer from repeating the teardown.
			GC.SuppressFinalize(this);
		}

		// Public method used by AFBrowser to put the focus on the property view control
		internal void SetFocus()
		{
			if(disposed)
			{
				throw (new ObjectDisposedException(this.ToString()));
			}

			// Reading PropertyControl creates the control if it does not exist yet.
			if(PropertyControl != null)
				PropertyControl.SetViewFocus();
		}

		public bool Visible
		{
			get
			{
				if(disposed)
					throw (new ObjectDisposedException(this.ToString()));

				return mDockWindow.Visible;
			}
			set
			{
				if(disposed)
					throw (new ObjectDisposedException(this.ToString()));

				mDockWindow.Visible = value;
			}

		}

		/// <summary>
		/// Update the Property window's title and the content
		/// </summary>
		public void UpdatePropertyView()
		{
			if(disposed)
				throw (new ObjectDisposedException(this.ToString()));
		}

		/// <summary>
		/// Updates the Property Flyout Window with the AFAttribute list passed in.
		/// </summary>
		public void setObject(AFNamedCollection<AFAttribute> list)
		{
			// While updates are suspended, the list is dropped, not queued, and the view keeps its
			// previous content.
			if(SuspendUpdate)
				return;
			
			try
			{
				// Create a new AFNamedCollectionList object for displaying list
				AFNamedCollectionList<AFAttribute> modifiedList = new AFNamedCollectionList<AFAttribute>();
								
				// Iterate through elements of passed AFNamedCollection, making
				// sure to only add Visible attributes
				foreach (AFAttribute elemAttr in list)
				{
					// Hidden attributes are left out of a new list; the collection passed in is
					// not changed. An empty or all-hidden input shows an empty view.
					if (!elemAttr.IsHidden)
					{
						modifiedList.Add(elemAttr);
					}
				}

				// Pass modified AFNamedCollection to PropertyControl.
				PropertyControl.afObject = modifiedList; 
			}
			catch (Exception e)
			{
				MessageBox.Show("setObject:" + e.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
			}
		}

        /// <summary>
        /// Updates the Property Flyout Window with the AFAttribute list passed in.
        /// </summary>
        public void setObject(AFAttribute elemAttr)
        {
            // This overload shows every visible attribute of the element that owns elemAttr, not
            // just elemAttr itself.
            if (SuspendUpdate)
                return;
            try
            {
                Display ActiveDisplay = mConnect.ActiveDisplay;

                // Create a new AFNamedCollectionList object for displaying list
                AFNamedCollectionList<AFAttribute> modifiedList = new AFNamedCollectionList<AFAttribute>();

                // Iterate through elements of passed AFNamedCollection, making
                // sure to only add Visible attributes
                foreach (AFAttribute listAttr in elemAttr.Element.Attributes)
                {
                    if (!listAttr.IsHidden)
                    {
                        modifiedList.Add(listAttr);
                    }
                }

                // Pass modified AFNamedCollection to PropertyControl.
                PropertyControl.afObject = modifiedList;
            }
            catch (Exception e)
            {
                MessageBox.Show("setObject:" + e.ToString(), Resources.TITLE_AF_MODELER_ADDIN);
            }

        }

		private void OnHelpPressed(object sender, HelpEventArgs hlpevent)
		{
		}

		private void ItemDblClick(object sender, AFCtlEventArgs e)
		{
            // Called when the user double-clicks on a surface, or AFObject...
            // This method will look for symbols on the display that goes
            // along with that object and selects those symbols.
            mConnect.FindAndSelectObject(e.afObject, false, true);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Only the setObject overloads read this flag.
		/// </summary>
		internal bool SuspendUpdate
		{
			get { return mbSuspendUpdate; }
			set { mbSuspendUpdate = value; }
		}
		#endregion

		#region EPBDockWindow Interface Implementation

		#region Events		
        /// <summary>
        /// Called on every show and hide. Database initialization and the handler hookup happen
        /// only on the first call with Show true. Reading PropertyControl here creates the control.
        /// </summary>
        void EPBDockWindow.Show(bool Show, bool Pinned)
		{
			if(Show && !controlsInitialized)
			{
                mConnect.InitializeDatabase();

				// Event Handler hooked up on control creation
				this.PropertyControl.ItemDoubleClick += viewDblClickEventHandler;
				this.PropertyControl.HelpRequested += viewHelpPressedEventHandler;
				
				controlsInitialized = true;
			}
		}
		#endregion
		#endregion

		#region Controls

		private IDualControlView ControlView
		{
			get;
			set;
		}

		private OSIsoft.PB.FoundationAFControls.ctlPropertyView PropertyControl
		{
			get
			{
				// The control is created lazily on first read and reused afterwards.
				if(propertyControl == null)
				{
					this.propertyControl = (OSIsoft.PB.FoundationAFControls.ctlPropertyView)
						ControlView.CreateControl("FoundationAFControls.ctlPropertyView");
				}
				return propertyControl;
			}
			set { this.propertyControl = value; }
		}

		#endregion
	}

      
}
