/*
 * Provides three small helpers: releasing COM wrappers for display, symbol, command-bar and AF
 * picker objects, timing code in milliseconds, and doing geometry on rectangles whose edges may be
 * stored in reversed order. MyMarshalRelease holds no state apart from two static flags. Every
 * ComRelease overload follows one pattern: a null check, a release only when the shared
 * mbReleaseObject flag is set, and a catch that turns any exception into a result of 0.
 * MyPerformance keeps a start tick that each Difference read resets, so successive reads measure
 * consecutive intervals. MyRectangle tracks whether any coordinate has been set, and its static
 * comparisons and Union work on normalized copies, so reversed edges in the arguments are never
 * changed.
 */
namespace OSIsoft.AFModeler
{
    using System.Drawing;
    using System;    
    using System.Text;

	using PBObjLib;
	using PBSymLib;
	using IDualConnector = PBObjLib.IDualConnector;

	#region MyMarshalRelease
	/// <summary>
	/// Static-only utility; the private constructor keeps it from being instantiated, so its flags
	/// are shared by every caller in the process.
	/// </summary>
	public sealed class MyMarshalRelease
	{
		public static bool mShowDebug;
		/// <summary>
		/// Defaults to false, so until some caller sets it every ComRelease overload returns 0 and
		/// leaves the wrapper's reference count untouched; setting it turns on real releases for
		/// all overloads at once.
		/// </summary>
		public static bool mbReleaseObject;

		private MyMarshalRelease()
		{
		}

		/// <summary>
		/// Delete a CommandBarControl
		/// </summary>
		/// <param name="controls">controls in which the control belongs</param>
		/// <param name="title">name of the command bar control</param>
		public static void DeleteCommandBarControl(PBCommandBarControls controls,String title)
		{
			// Any exception from the Item lookup or from Delete is caught and discarded. A missing
			// title, a failed delete or a null collection all return normally with no signal to
			// the caller.
			try
			{
				if (controls != null)
				{
					PBCommandBarControl controlToDelete	= controls.Item(title);
					if (controlToDelete != null)
					{
						controlToDelete.Delete();
					}
				}
			}
			catch (Exception ex)
			{
				String sMessage		= ex.Message;
			}
		}

		#region ComRelease Routines
        /// <summary>
        /// Returns the value from Marshal.ReleaseComObject, which is the wrapper's reference count
        /// left after one decrement. 0 also comes back for a null argument, when mbReleaseObject is
        /// false, and when the call throws (for example ArgumentException if the argument is not a
        /// COM object), so a 0 result alone cannot tell these cases apart. Once the count reaches
        /// 0, calls through the passed reference fail and it must not be used again.
        /// </summary>
        public static int ComRelease(OSIsoft.AF.UI.PISystemPicker axDlgCtrl)
        {
            int iReleaseValue = 0;
            if (axDlgCtrl != null)
            {
                try
                {
                    if (mbReleaseObject)
                    {
                        // One call removes one reference only: a wrapper whose count is 3 returns
                        // 2 here and stays alive until further releases bring it to 0.
                        iReleaseValue = System.Runtime.InteropServices.Marshal.ReleaseComObject(axDlgCtrl);
                    }

                }
                catch (Exception)
                {
                }
            }
            return iReleaseValue;
        }

        /// <summary>
        /// Overload resolution picks this by the argument's static type; its behaviour is identical
        /// to the PISystemPicker overload above.
        /// </summary>
        public static int ComRelease(OSIsoft.AF.UI.AFDatabasePicker axDlgCtrl)
        {
            int iReleaseValue = 0;
            if (axDlgCtrl != null)
            {
                try
                {
                    if (mbReleaseObject)
                    {
                        iReleaseValue = System.Runtime.InteropServices.Marshal.ReleaseComObject(axDlgCtrl);
                    }

                }
                catch (Exception)
                {
                }
            }
            return iReleaseValue;
        }


		/// <summary>
		/// Releasing this wrapper does not release wrappers obtained through it; collections,
		/// displays and symbols fetched from it each need their own ComRelease call.
		/// </summary>
		public static int ComRelease(Application application)
		{
			int iReleaseValue   = 0;
			if (application != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(application);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		/// <summary>
		/// Collection wrappers are released separately from the item wrappers taken out of them, so
		/// releasing one has no effect on the count of the other.
		/// </summary>
		public static int ComRelease(PBCommandBarControls commandBarControls)
		{
			int iReleaseValue   = 0;
			if (commandBarControls != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(commandBarControls);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualCommandBarControl commandBarControl)
		{
			int iReleaseValue   = 0;
			if (commandBarControl != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(commandBarControl);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualCommandBarButton commandBarButton)
		{
			int iReleaseValue   = 0;
			if (commandBarButton != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(commandBarButton);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(Layers layers)
		{
			int iReleaseValue   = 0;
			if (layers != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(layers);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualLayer layer)
		{
			int iReleaseValue   = 0;
			if (layer != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(layer);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(LayerSymbols layerSymbols)
		{
			int iReleaseValue   = 0;
			if (layerSymbols != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(layerSymbols);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(PBCommandBars commandBars)
		{
			int iReleaseValue   = 0;
			if (commandBars != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(commandBars);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualCommandBar commandBar)
		{
			int iReleaseValue   = 0;
			if (commandBar != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(commandBar);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(PBNamedValues namedValues)
		{
			int iReleaseValue   = 0;
			if (namedValues != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(namedValues);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualNamedValue namedValue)
		{
			int iReleaseValue   = 0;
			if (namedValue != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(namedValue);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		/// <summary>
		/// Symbols, SelectedSymbols and GroupedSymbols are distinct parameter types, and no
		/// overload here takes a plain object, so each collection type needs its own overload.
		/// </summary>
		public static int ComRelease(Symbols symbols)
		{
			int iReleaseValue   = 0;
			if (symbols != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(symbols);
					}

				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(SelectedSymbols symbols)
		{
			int iReleaseValue   = 0;
			if (symbols != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(symbols);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}
		public static int ComRelease(GroupedSymbols symbols)
		{
			int iReleaseValue   = 0;
			if (symbols != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(symbols);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualCommandBarComboBox commandBarComboBox)
		{
			int iReleaseValue   = 0;
			if(commandBarComboBox != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(commandBarComboBox);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualDockWindow dockedWindow)
		{
			int iReleaseValue   = 0;
			if (dockedWindow != null)
			{
				try 
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dockedWindow);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualConnectionPoint connectionPoint)
		{
			int iReleaseValue   = 0;
			if (connectionPoint != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(connectionPoint);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(ConnectionPoints connectionPoints)
		{
			int iReleaseValue   = 0;
			if (connectionPoints != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(connectionPoints);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		/// <summary>
		/// Fully qualified because both interop libraries are imported; this overload takes the
		/// PBObjLib interface, the PBSymLib one further down takes the other, and the compiler
		/// chooses by the argument's static type.
		/// </summary>
		public static int ComRelease(PBObjLib.IDualAttachment dualAttachment)
		{
			int iReleaseValue   = 0;
			if (dualAttachment != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dualAttachment);
					}				
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(Connectors connectors)
		{
			int iReleaseValue   = 0;
			if (connectors != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(connectors);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		/// <summary>
		/// IDualConnector is the alias declared at the top of the file, which binds to
		/// PBObjLib.IDualConnector ahead of any same-named type brought in by the namespace
		/// imports.
		/// </summary>
		public static int ComRelease(IDualConnector dualConnector)
		{
			int iReleaseValue   = 0;
			if (dualConnector != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dualConnector);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(SymbolAttachments symbolAttachments)
		{
			int iReleaseValue   = 0;
			if (symbolAttachments != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(symbolAttachments);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualAttachments dualAttachments)
		{
			int iReleaseValue   = 0;
			if (dualAttachments != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dualAttachments);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		/// <summary>
		/// Counterpart of the PBObjLib IDualAttachment overload, taking the PBSymLib interface of
		/// the same name.
		/// </summary>
		public static int ComRelease(PBSymLib.IDualAttachment dualAttachment)
		{
			int iReleaseValue   = 0;
			if (dualAttachment != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dualAttachment);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(Attachments attachments)
		{
			int iReleaseValue   = 0;
			if (attachments != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}
		public static int ComRelease(Attachment attachment)
		{
			int iReleaseValue   = 0;
			if (attachment != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualSymbol dualSymbol)
		{
			int iReleaseValue   = 0;
			if (dualSymbol != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dualSymbol);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualDisplay display)
		{
			int iReleaseValue   = 0;
			if (display != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(display);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(Displays displays)
		{
			int iReleaseValue   = 0;
			if (displays != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(displays);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualEndpoint endpoint)
		{
			int iReleaseValue   = 0;
			if (endpoint != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(endpoint);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualEndpoints endpoints)
		{
			int iReleaseValue   = 0;
			if (endpoints != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(endpoints);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(Endpoint endpoint)
		{
			int iReleaseValue   = 0;
			if (endpoint != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(endpoint);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		public static int ComRelease(IDualDataPoint dp)
		{
			int iReleaseValue   = 0;
			if (dp != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(dp);
					}

				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}

		/// <summary>
		/// A new interop type needs its own copy of this null-check, flag-gated,
		/// exception-swallowing pattern, because no overload accepts a plain object.
		/// </summary>
		public static int ComRelease(Placeholders ph)
		{
			int iReleaseValue   = 0;
			if (ph != null)
			{
				try
				{
					if (mbReleaseObject)
					{
						iReleaseValue	= System.Runtime.InteropServices.Marshal.ReleaseComObject(ph);
					}
				}
				catch (Exception) 
				{
				}
			}
			return iReleaseValue;
		}
	  #endregion
	  }
	#endregion 
	#region MyPerformance
	/// <summary>
	/// Millisecond interval timer with two independent clocks: an Environment.TickCount start used
	/// by Difference and WriteDifference, and a DateTime start used by MarkStart and MarkEnd.
	/// </summary>
	class MyPerformance
	{
		bool				mbDisplayDebugText	= false;
		int					miStartTime			= 0;
		String				msStartText			= String.Empty;
		System.DateTime		mdtStartTime		= System.DateTime.Now;

		public MyPerformance()
		{
			// TickCount counts milliseconds since system start as an int; taking it here makes the
			// first Difference measure from construction.
			miStartTime		= System.Environment.TickCount;
		}
		internal String Difference
		{
			get
			{
				// Under default unchecked arithmetic the subtraction still gives the right elapsed
				// count after TickCount wraps: start 2147483000 and a wrapped now of -2147483000
				// give 1296.
				int iTime			= System.Environment.TickCount - miStartTime;
				String sDifference		= iTime.ToString();
				// Reading Difference has a side effect: it restarts the interval, so two reads in
				// a row give the time since the previous mark and then a value near 0.
				miStartTime			= System.Environment.TickCount;
				return sDifference;
			}
		}
		internal void WriteDifference(int iID)
		{
			WriteDifference(iID,null);
		}
		/// <summary>
		/// Difference already restarts the interval, and it is restarted again at the end so time
		/// spent formatting is left out of the next interval. With text "Load" and iID 3 the built
		/// text is "Load:Difference(3):125".
		/// </summary>
		internal void WriteDifference(int iID, String text)
		{
			String sDifference	= Difference;
			if (mbDisplayDebugText)
			{
				StringBuilder	sb	= new StringBuilder();
				if (text != null && text.Length > 0)
				{
					sb.AppendFormat("{0}:",text);
				}
				sb.AppendFormat("Difference({0}):{1}",iID,sDifference);
			}
			miStartTime		= System.Environment.TickCount;
		}
		/// <summary>
		/// Unlike the overload with an ID, this one relies only on Difference for the restart, so
		/// the next interval includes the time spent formatting here.
		/// </summary>
		internal void WriteDifference(String text)
		{
			String sDifference	= Difference;
			if (mbDisplayDebugText)
			{
				StringBuilder	sb	= new StringBuilder();
				if (text != null && text.Length > 0)
				{
					sb.AppendFormat("{0}:",text);
				}
				sb.AppendFormat("Difference:{0}",sDifference);
			}
		}

		/// <summary>
		/// Uses the DateTime clock, so calling it does not disturb the tick start that Difference
		/// measures from. A null text keeps the previous start text instead of clearing it.
		/// </summary>
		internal void MarkStart(String text,bool bShowStartMessage)
		{
			if (text != null)
			{
				msStartText			= text;
			}
			mdtStartTime		= System.DateTime.Now;
		}

		internal void MarkStart(String text)
		{
			MarkStart(text,true);
		}

		internal void MarkEnd()
		{
			// If MarkStart was never called, the span runs from construction, because mdtStartTime
			// is initialised when the object is created.
			DateTime	dtEndTime		= System.DateTime.Now;
			TimeSpan	ts				= dtEndTime - mdtStartTime;
		}
		#region Properties
		internal bool DisplayDebugText
		{
			get
			{
				return mbDisplayDebugText;
			}
			set
			{
				mbDisplayDebugText	= value;
			}
		}
		#endregion
	}
	#endregion
	#region MyRectangle
	/// <summary>
	/// Integer rectangle stored as four edges that are not kept ordered: Left may exceed Right and
	/// Top may exceed Bottom until Normalize swaps them.
	/// </summary>
	class MyRectangle
	{
		protected int		m_iLeft;
		protected int		m_iTop;
		protected int		m_iRight;
		protected int		m_iBottom;
		/// <summary>
		/// True through the field initializer for every constructor except the parameterless one.
		/// Any edge setter, Offset or Normalize sets it back to true.
		/// </summary>
		protected bool		bInitialized		= true;

		/// <summary>
		/// Constructor for MyRectangle
		/// </summary>
		public MyRectangle()
		{
			bInitialized		= false;
		}

		public MyRectangle(System.Drawing.Rectangle rect)
		{
			m_iLeft				= rect.Left;
			m_iTop				= rect.Top;
			m_iRight			= rect.Right;
			m_iBottom			= rect.Bottom;
		}

		public MyRectangle(MyRectangle rect)
		{
			// Copies the flag too, so a copy of an uninitialized rectangle stays uninitialized.
			bInitialized		= rect.bInitialized;
			m_iLeft				= rect.m_iLeft;
			m_iTop				= rect.m_iTop;
			m_iRight			= rect.m_iRight;
			m_iBottom			= rect.m_iBottom;
		}

		public MyRectangle(int iLeft,int iTop,int iRight,int iBottom)
		{
			m_iLeft				= iLeft;
			m_iTop				= iTop;
			m_iRight			= iRight;
			m_iBottom			= iBottom;
		}

		public static bool VerticalLessThan(MyRectangle inRect1,MyRectangle inRect2)
		{
			// Returns false whenever either rectangle is uninitialized, so VerticalLessThan and
			// VerticalGreaterThan can both be false for the same pair. Example: Top=0/Bottom=10
			// (centre 5) against Top=20/Bottom=4 (centre 12) gives true.
			if (!inRect1.Initialized || !inRect2.Initialized)
			{
				return false;
			}

			MyRectangle	rect1	= new MyRectangle(inRect1);
			MyRectangle	rect2	= new MyRectangle(inRect2);

			rect1.Normalize();
			rect2.Normalize();

			return (rect1.VerticalCenter < rect2.VerticalCenter);
		}

		/// <summary>
		/// Strictly greater; equal centres make both this and VerticalLessThan return false.
		/// </summary>
		public static bool VerticalGreaterThan(MyRectangle inRect1,MyRectangle inRect2)
		{
			if (!inRect1.Initialized || !inRect2.Initialized)
			{
				return false;
			}

			MyRectangle	rect1	= new MyRectangle(inRect1);
			MyRectangle	rect2	= new MyRectangle(inRect2);

			rect1.Normalize();
			rect2.Normalize();

			return (rect1.VerticalCenter > rect2.VerticalCenter);
		}

		/// <summary>
		/// Same rules as VerticalLessThan, comparing (Left+Right)/2 instead.
		/// </summary>
		public static bool HorizontalLessThan(MyRectangle inRect1,MyRectangle inRect2)
		{
			if (!inRect1.Initialized || !inRect2.Initialized)
			{
				return false;
			}

			MyRectangle	rect1	= new MyRectangle(inRect1);
			MyRectangle	rect2	= new MyRectangle(inRect2);

			rect1.Normalize();
			rect2.Normalize();

			return (rect1.HorizontalCenter < rect2.HorizontalCenter);
		}

		public static bool HorizontalGreaterThan(MyRectangle inRect1,MyRectangle inRect2)
		{
			if (!inRect1.Initialized || !inRect2.Initialized)
			{
				return false;
			}

			MyRectangle	rect1	= new MyRectangle(inRect1);
			MyRectangle	rect2	= new MyRectangle(inRect2);

			rect1.Normalize();
			rect2.Normalize();

			return (rect1.HorizontalCenter > rect2.HorizontalCenter);
		}

		public static MyRectangle Union(MyRectangle inRect1,MyRectangle inRect2)
		{
			// If neither rectangle is initialized, a fresh uninitialized rectangle is returned. If
			// only one is initialized, that argument itself is returned.
			if (!inRect1.Initialized && !inRect2.Initialized)
			{
				return new MyRectangle();
			}
			else if (!inRect1.Initialized)
			{
				// Returns the same instance, not a normalized copy, so later changes to the result
				// also change inRect2.
				return inRect2;
			}
			else if (!inRect2.Initialized)
			{
				return inRect1;
			}
			else
			{
				MyRectangle	rect1	= new MyRectangle(inRect1);
				MyRectangle	rect2	= new MyRectangle(inRect2);

				rect1.Normalize();
				rect2.Normalize();

				// After normalizing, each edge takes the outer value: (0,0,10,10) with (5,-5,20,8)
				// as Left,Top,Right,Bottom gives (0,-5,20,10).
				if (rect2.m_iLeft < rect1.m_iLeft)
				{
					rect1.m_iLeft	= rect2.m_iLeft;
				}

				if (rect2.m_iRight > rect1.m_iRight)
				{
					rect1.m_iRight	= rect2.m_iRight;
				}

				if (rect2.m_iTop < rect1.m_iTop)
				{
					rect1.m_iTop	= rect2.m_iTop;
				}

				if (rect2.m_iBottom > rect1.m_iBottom)
				{
					rect1.m_iBottom	= rect2.m_iBottom;
				}

				return rect1;
			}
		}

		public bool Initialized
		{
			get
			{
				return bInitialized;
			}
		}

		public void Offset(int iOffsetX,int iOffsetY)
		{
			// Marks the rectangle initialized even when it came from the parameterless
			// constructor: Offset(3,4) on one gives (3,4,3,4).
			bInitialized	= true;
			m_iLeft			+= iOffsetX;
			m_iTop			+= iOffsetY;
			m_iRight		+= iOffsetX;
			m_iBottom		+= iOffsetY;
		}
    
		public static MyRectangle Copy(MyRectangle inRect)
		{
			return new MyRectangle(inRect);
		}
    
		public override string ToString()
		{
			StringBuilder		sb		= new StringBuilder();

			sb.AppendFormat(
				"Left={0},Top={1},Right={2},Bottom={3}",
				Left,Top,Right,Bottom
				);

			return sb.ToString();
		}

		public MyRectangle CreateVerticalCombination(MyRectangle inRect)
		{
			// Keeps this rectangle's Left and Right and takes Top and Bottom from inRect. Neither
			// rectangle is normalized or checked for Initialized, and the result is always
			// initialized.
			return new MyRectangle(Left,inRect.Top,Right,inRect.Bottom);
		}

		public MyRectangle CreateHorizontalCombination(MyRectangle inRect)
		{
			return new MyRectangle(inRect.Left,Top,inRect.Right,Bottom);
		}

		public System.Drawing.Rectangle GetRectangle()
		{
			// Orders the edges without changing this object: Left=30, Right=10, Top=5, Bottom=25
			// yields Rectangle(10,5,20,20).
			int				minX		= Math.Min(m_iLeft,m_iRight);
			int				maxX		= Math.Max(m_iLeft,m_iRight);
			int				minY		= Math.Min(m_iTop,m_iBottom);
			int				maxY		= Math.Max(m_iTop,m_iBottom);

			return new System.Drawing.Rectangle(
				minX,
				minY,
				maxX - minX,
				maxY - minY);
		}

		public int HorizontalCenter 
		{
			get 
			{
				// Integer division truncates toward zero: Left=1, Right=4 gives 2, and Left=-3,
				// Right=0 gives -1.
				return (Right + Left)/2;
			}
		}
		public int VerticalCenter 
		{
			get 
			{
				return (Top + Bottom)/2;
			}
		}

		public void Normalize()
		{
			// Sets the flag even when no edges need swapping, so normalizing an empty rectangle
			// makes it an initialized zero rectangle at the origin.
			bInitialized	= true;

			NormalizeHorizontal();

			NormalizeVertical();
		}

		public void NormalizeHorizontal()
		{
			bInitialized	= true;
			if (m_iRight < m_iLeft)
			{
				int		iTmp	= m_iLeft;
				m_iLeft			= m_iRight;
				m_iRight		= iTmp;
			}
		}

		public void NormalizeVertical()
		{
			bInitialized	= true;
			if (m_iBottom < m_iTop)
			{
				int		iTmp	= m_iTop;
				m_iTop			= m_iBottom;
				m_iBottom		= iTmp;
			}
		}

		public bool ContainsX(int x)
		{
			// Both edges are inclusive in either orientation: Left=10, Right=20 contains 20, and
			// reversed Left=20, Right=10 contains 15.
			if (Left <= Right)
			{
				return (Left <= x && x <= Right);
			}
			else
			{
				return ((Right <= x && x <= Left));
			}
		}

		public bool ContainsY(int y)
		{
			if (Bottom <= Top)
			{
				return ((Bottom <= y && y <= Top));
			}
			else
			{
				return ((Top <= y && y <= Bottom));
			}
		}

		public bool Contains(int x,int y)
		{
			return ContainsX(x) && ContainsY(y);		
		}

		/// <summary>
		/// A negative expand shrinks the rectangle, and the clamp stops the edges from crossing:
		/// Left=10, Right=20, expand=-8 gives Left=18, Right=12, then Right becomes 18 for zero
		/// width.
		/// </summary>
		public void InflateX(int expand)
		{
			if (Left <= Right)
			{
				Left	-= expand;
				Right	+= expand;
				if (Right < Left)
				{
					Right		= Left;
				}
			}
			else
			{
				Right	-= expand;
				Left	+= expand;
				// In the reversed branch, crossing is detected the other way round and Right is
				// again pulled to Left, leaving zero width.
				if (Left < Right)
				{
					Right		= Left;
				}
			}
		}

		public void InflateY(int expand)
		{
			// The orientation test is mirrored from InflateX: Bottom<=Top counts as reversed,
			// including zero height. Top=5, Bottom=15, expand=2 takes the else branch and gives
			// Top=3, Bottom=17.
			if (Bottom <= Top)
			{
				Bottom	-= expand;
				Top		+= expand;
				if (Top < Bottom)
				{
					Top		= Bottom;
				}
			}
			else
			{
				Top		-= expand;
				Bottom	+= expand;
				if (Bottom < Top)
				{
					Top		= Bottom;
				}
			}
		}

		/// <summary>
		/// Order does not matter here, because each axis touches only its own two edges.
		/// </summary>
		public void Inflate(int expandX,int expandY)
		{
			InflateX(expandX);
			InflateY(expandY);
		}

		#region Properties
		/// <summary>
		/// X is only an alias for Left, so setting it moves the left edge alone and changes Width,
		/// unlike System.Drawing.Rectangle, whose X moves the whole rectangle.
		/// </summary>
		public int X
		{
			get
			{
				return Left;
			}
			set
			{
				bInitialized	= true;
				Left			= value;
			}
		}
		public int Y
		{
			get
			{
				return Top;
			}
			set
			{
				bInitialized	= true;
				Top				= value;
			}
		}

		public int Left
		{
			get
			{
				return m_iLeft;
			}
			set
			{
				bInitialized	= true;
				m_iLeft			= value;
			}
		}

		public int Right
		{
			get
			{
				return m_iRight;
			}
			set
			{
				bInitialized	= true;
				m_iRight		= value;
			}
		}
		public int Top
		{
			get
			{
				return m_iTop;
			}
			set
			{
				bInitialized	= true;
				m_iTop			= value;
			}
		}

		public int Bottom
		{
			get
			{
				return m_iBottom;
			}
			set
			{
				bInitialized	= true;
				m_iBottom		= value;
			}
		}

		public int Width
		{
			get
			{
				// Absolute difference, so a reversed rectangle still reports a positive width.
				return System.Math.Abs(m_iRight - m_iLeft);
			}
			set 
			{
				bInitialized	= true;
				// Always places Right at or after Left, which un-reverses the horizontal edges:
				// Left=30, Right=10, Width=5 gives Right=35. A negative value is treated as its
				// absolute value.
				m_iRight		= m_iLeft + System.Math.Abs(value);
			}
		}

		public int Height
		{
			get
			{
				return System.Math.Abs(m_iBottom - m_iTop);
			}
			set 
			{
				bInitialized	= true;
				// Same rule vertically: Bottom becomes Top plus the absolute height, whatever the
				// previous orientation was.
				m_iBottom		= m_iTop + System.Math.Abs(value);
			}
		}
		#endregion

		public String ToStringCenter()
		{
			StringBuilder		sb		= new StringBuilder();

			// Uses the truncating centres: Left=0, Right=5, Top=0, Bottom=3 gives "Center X 2
			// Center Y 1".
			sb.AppendFormat("Center X {0} Center Y {1}",HorizontalCenter,VerticalCenter);

			return sb.ToString();
		}
	  }	
	#endregion
}
