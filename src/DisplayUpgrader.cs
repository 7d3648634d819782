/*
 * Rewrites tag references in ProcessBook displays from the "AF." form to the "AF2." form. It
 * listens to application events through a connection point. UpgradeDisplayIfNeeded checks a marker
 * named value on a display; if the marker is absent, it passes every symbol through UpgradeSymbol,
 * which picks a per-type routine by symbol type. Each routine calls UpgradeTagName and writes back
 * only the names it changed. The routines report true when anything changed, and that result sets
 * the element view's upgraded indicator. Display activation clears the indicator, and Dispose
 * releases the connection point.
 */
using System;
using System.Collections.Generic;
using OSIsoft.PB.Utilities.Events;
using OSIsoft.ProcessBook.BatchView;

namespace OSIsoft.AFModeler
{
    class DisplayUpgrader : PBObjLib.EApplication, IDisposable
    {
        /// <summary>
        /// Name of the marker added to a display once it has been scanned or created;
        /// UpgradeDisplayIfNeeded checks only that the marker exists, never its value.
        /// </summary>
        private const string upgradeNVName = "AFDisplayBuilder.Upgraded";
        private PBObjLib.Application application = null;
        /// <summary>
        /// Hooks this object into the application's EApplication event source so the handlers below
        /// are called; released in Dispose.
        /// </summary>
        private ConnectionPoint cpApplication = null;
        private Connect mConnect = null;
        private bool disposed = false;

        public DisplayUpgrader(Connect connect)
        {
            this.application = connect.PBApp;
            this.cpApplication = new ConnectionPoint(this.application, this, typeof(PBObjLib.EApplication));
            this.mConnect = connect;

            // The indicator starts cleared and is set only by UpgradeDisplayIfNeeded when at least
            // one tag was rewritten.
            mConnect.ElementView.SetUpgraded(false);
        }

        void PBObjLib.EApplication.AfterModeChange(bool bRunMode)
        {
            // not implemented
        }

        void PBObjLib.EApplication.BeforeConnection(string Server, ref string UserName, ref string Password, ref string ConnectionString, ref object MyDataset)
        {
            // not implemented
        }

        void PBObjLib.EApplication.BeforeConvert(PBObjLib.ConvertOption pOption, PBObjLib.Display aDisplay)
        {
            // not implemented
        }

        void PBObjLib.EApplication.BeforeModeChange(ref bool bCancel)
        {
            // not implemented
        }

        void PBObjLib.EApplication.BeforeNodeMap(ref string node, ref string Tag, ref bool bDefault)
        {
            // not implemented
        }

        void PBObjLib.EApplication.ConnectionFailed(string Server, ref string UserName, ref string Password, ref string ConnectionString, ref PBObjLib.pbConnectEnum Retry, ref object MyDataset)
        {
            // not implemented
        }

        void PBObjLib.EApplication.DisplayActivate(PBObjLib.Display aDisplay)
        {
            // After Dispose the handler returns before touching mConnect.
            if (disposed)
                return;

            // Each activation clears the indicator, so it reflects only the upgrade pass of the
            // display being shown rather than accumulating across displays.
            mConnect.ElementView.SetUpgraded(false);
        }

        void PBObjLib.EApplication.DisplayDeactivate(PBObjLib.Display aDisplay)
        {
            // not implemented
        }

        void PBObjLib.EApplication.NewDisplay(PBObjLib.Display aNewDisplay)
        {
            // New displays get the marker at creation, so UpgradeDisplayIfNeeded never scans them.
            aNewDisplay.NamedValues.Add(upgradeNVName, "1");
        }

        void PBObjLib.EApplication.NewProcbook(PBObjLib.ProcBook aNewProcbook)
        {
            // not implemented
        }

        void PBObjLib.EApplication.OnIdle()
        {
            // not implemented
        }

        void PBObjLib.EApplication.OpenDisplay(PBObjLib.Display aDisplay)
        {
            // not implemented
        }

        void PBObjLib.EApplication.OpenProcbook(PBObjLib.ProcBook aProcbook)
        {
            // not implemented
        }

        void PBObjLib.EApplication.ProcbookActivate(PBObjLib.ProcBook aProcbook)
        {
            // not implemented
        }

        void PBObjLib.EApplication.ProcbookDeactivate(PBObjLib.ProcBook aProcbook)
        {
            // not implemented
        }

        void PBObjLib.EApplication.TabWindowToolTipText(ref string ToolTip, PBObjLib.PBTabWindow TabWindow, int TabIndex)
        {
            // not implemented
        }

        void PBObjLib.EApplication.TerminateDisplay(PBObjLib.Display aDisplay)
        {
            // not implemented
        }

        /// <summary>
        /// Converts an "AF." tag name to an "AF2." tag name, separating the attribute name with '|'
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private string UpgradeTagName(string tag)
        {
            // Every caller reads a null result as "leave this tag unchanged", so any tag without
            // the "AF." prefix passes through untouched.
            if (tag.StartsWith("AF."))
            {
                // Swaps the three-character "AF." prefix for "AF2." and keeps the rest of the
                // name.
                tag = tag.Remove(0, 3);
                tag = tag.Insert(0, "AF2.");

                // Example: "AF.a\b\c\d" becomes "AF2.a\b\c\d", which splits into 4 parts, so the
                // last backslash is replaced, giving "AF2.a\b\c|d"; with 3 or fewer parts, such as
                // "AF2.a\b\c", the backslashes are left as they are.
                string[] parts = tag.Split(new char[] { '\\' });
                if (parts.GetLength(0) > 3)
                {
                    // replace '\' with '|' before attribute name
                    int attrLength = parts[parts.GetUpperBound(0)].Length;
                    // Length minus the last part's length minus 1 is the index of the final
                    // backslash; in the example, 11 - 1 - 1 = 9.
                    tag = tag.Remove(tag.Length - attrLength - 1, 1);
                    // After the removal the string is one character shorter, so length minus
                    // attrLength is again the slot where the backslash was.
                    tag = tag.Insert(tag.Length - attrLength, "|");
                }

                return tag;
            }

            // only interested in converting AF tags
            return null;
        }

        private bool UpgradeValue(PBSymLib.Value sym)
        {
            bool bUpgraded = false;
            if (null != sym)
            {
                // Only the symbol's first tag, at index 1, is examined.
                string tag = this.UpgradeTagName(sym.GetTagName(1));
                if (null != tag)
                {
                    sym.SetTagName(tag);
                    bUpgraded = true;
                }
            }

            return bUpgraded;
        }

        private bool UpgradeBar(PBSymLib.Bar sym)
        {
            bool bUpgraded = false;
            if (null != sym)
            {
                string tag = this.UpgradeTagName(sym.GetTagName(1));
                if (null != tag)
                {
                    sym.SetTagName(tag);
                    bUpgraded = true;
                }
            }

            return bUpgraded;
        }

        private bool UpgradeTrend(PBSymLib.Trend trend)
        {
            bool bUpgraded = false;
            if (null != trend)
            {
                // Trace indexes run from 1 to TraceCount inclusive; each trace is renamed on its
                // own, and the result is true if any one was.
                for (int i = 1; i <= trend.TraceCount; ++i)
                {
                    string tag = this.UpgradeTagName(trend.GetTagName(i));
                    if (null != tag)
                    {
                        trend.SetTagName(i, tag);
                        bUpgraded = true;
                    }
                }
            }

            return bUpgraded;
        }

        private bool UpgradeXYPlot(XYPlot.XYPlot xyplot)
        {
            bool bUpgraded = false;
            // Edits go into this definition object, and nothing reaches the plot until
            // SetDefinition at the end.
            XYPlot.XYDefinition xydef = xyplot.GetDefinition();

            System.Collections.Generic.List<XYTagInfo> info = new System.Collections.Generic.List<XYTagInfo>();
            // Every tag's settings are copied out first, because RemoveAll below discards the tag
            // objects along with their settings.
            foreach (XYPlot.XYTag tag in xydef.Tags)
            {
                XYTagInfo tInfo;
                tInfo.TagName = tag.TagName;
                tInfo.IsXTag = tag.IsXTag;
                tInfo.RetrievalMethod = tag.RetrievalMethod;
                // The autorange bounds are converted to double and then truncated to int, so 12.7
                // is stored as 12.
                tInfo.AutorangeMin = (int)Convert.ToDouble(tag.AutorangeMin);
                tInfo.AutorangeMax = (int)Convert.ToDouble(tag.AutorangeMax);
                tInfo.AbsoluteMin = Convert.ToDouble(tag.AbsoluteMin);
                tInfo.AbsoluteMax = Convert.ToDouble(tag.AbsoluteMax);
                tInfo.StartTime = tag.StartTime;
                tInfo.EndTime = tag.EndTime;
                tInfo.TimeInterval = tag.TimeInterval;
                info.Add(tInfo);
            }

            xydef.Tags.RemoveAll();

            foreach (XYTagInfo tInfo in info)
            {
                XYPlot.XYTag newTag = null;

                try
                {
                    // The ?? keeps non-AF names as they were. If Add rejects the upgraded name,
                    // the original name is retried; if that fails too, newTag stays null and the
                    // tag is dropped from the plot.
                    newTag = xydef.Tags.Add(this.UpgradeTagName(tInfo.TagName) ?? tInfo.TagName, tInfo.IsXTag);
                }
                catch
                {
                    // keep the tag as it was rather than lose it
                    try { newTag = xydef.Tags.Add(tInfo.TagName, tInfo.IsXTag); } catch {}
                }

                if (null == newTag)
                    continue;
                
                // Counts as upgraded only when the name really changed, so a tag restored under
                // its old name by the fallback does not set the result.
                if (newTag.TagName != tInfo.TagName)
                {
                    bUpgraded = true;
                }
                
                // COMException
                try
                {
                    // Each setting is reapplied in its own try, so a COMException on one still
                    // lets the others be applied.
                    newTag.SetRetrievalMethod(tInfo.RetrievalMethod);
                }
                catch (System.Runtime.InteropServices.COMException){}

                // COMException
                try
                {
                    newTag.SetScaleConfiguration(false, tInfo.AutorangeMin, tInfo.AbsoluteMin, tInfo.AutorangeMax, tInfo.AbsoluteMax);
                }
                catch (System.Runtime.InteropServices.COMException) { }

                // COMException
                try
                {
                    newTag.SetTimeRange(false, tInfo.StartTime, tInfo.EndTime, tInfo.TimeInterval);
                }
                catch (System.Runtime.InteropServices.COMException) { }
            }

            // Writes the rebuilt tag list back to the plot; this happens even when no name
            // changed.
            xyplot.SetDefinition(xydef);
            return bUpgraded;
        }

        /// <summary>
        /// Holds one tag's settings between RemoveAll and the re-Add; every field must be set
        /// before the copy is added to the list.
        /// </summary>
        private struct XYTagInfo
        {
            public string TagName;
            public bool IsXTag;
            public XYPlot.pbRetrievalMethod RetrievalMethod;
            public int  AutorangeMin;
            public int  AutorangeMax;
            public double AbsoluteMin;
            public double AbsoluteMax;
            public object StartTime;
            public object EndTime;
            public object TimeInterval;
        }

        private bool UpgradeSQCLimit(SQCSymbol.SQCSymbol SQC, SQCSymbol.SQCSymbolDefinition SQCDef, SQCSymbol.LimitEnum limitEnum)
        {
            int iLimitType;
            object oLimitValues;
            
            bool bUpgraded = false;

            // The limit type comes back as an int and the value as an object; only a NonStaticTag
            // limit holds a tag name.
            SQCDef.GetLimit(limitEnum, out iLimitType, out oLimitValues);

            if ((SQCSymbol.LimitTypeEnum)iLimitType == SQCSymbol.LimitTypeEnum.NonStaticTag)
            {
                // COMException
                try
                {
                    // The as cast yields null when the limit value is not a string.
                    string tag = this.UpgradeTagName(oLimitValues as string);
                    if (null != tag)
                    {
                        bUpgraded = true;

                        // Writes back the same limit type with the new tag into SQCDef only; the
                        // symbol sees it when UpgradeSQCSymbol calls SetDefinition.
                        SQCDef.SetLimit(limitEnum, (SQCSymbol.LimitTypeEnum)iLimitType, tag);
                    }
                }
                catch (System.Runtime.InteropServices.COMException) { }
            }

            return bUpgraded;
        }

        private bool UpgradeSQCSymbol(SQCSymbol.SQCSymbol SQC)
        {
            bool bUpgraded = false;

            if (null != SQC)
            {
                SQCSymbol.SQCSymbolDefinition SQCDef = SQC.GetDefinition();
                {
                    // COMException
                    try
                    {
                        string tag = this.UpgradeTagName(SQCDef.ChartTag);
                        if (null != tag)
                        {
                            SQCDef.ChartTag = tag;
                            bUpgraded = true;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException) { }
                }

                // The |= operator still runs each call after bUpgraded is true, so all five limits
                // are always processed.
                bUpgraded |= UpgradeSQCLimit(SQC, SQCDef, SQCSymbol.LimitEnum.High);
                bUpgraded |= UpgradeSQCLimit(SQC, SQCDef, SQCSymbol.LimitEnum.Low);
                bUpgraded |= UpgradeSQCLimit(SQC, SQCDef, SQCSymbol.LimitEnum.Target);
                bUpgraded |= UpgradeSQCLimit(SQC, SQCDef, SQCSymbol.LimitEnum.UpperControl);
                bUpgraded |= UpgradeSQCLimit(SQC, SQCDef, SQCSymbol.LimitEnum.LowerControl);

                {
                    int iStartType = -1;
                    object oStartValue, oLocation;
                    // The plot start value is treated as a tag name only for a point-in-time event
                    // start; it is rewritten with a null location.
                    SQCDef.GetPlotTime(ref iStartType, out oStartValue, out oLocation);
                    if ((SQCSymbol.StartTypeEnum)iStartType == SQCSymbol.StartTypeEnum.PointInTimeEvent)
                    {
                        // COMException
                        try
                        {
                            string tag = this.UpgradeTagName(oStartValue as string);
                            if (null != tag)
                            {
                                SQCDef.SetPlotTime(SQCSymbol.StartTypeEnum.PointInTimeEvent, tag, null);
                                bUpgraded = true;
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException) { }
                    }
                }

                //COMException
                try
                {
                    // All edits made to SQCDef above reach the symbol here, in a single write.
                    SQC.SetDefinition(SQCDef);
                }
                catch (System.Runtime.InteropServices.COMException) { }
            }

            return bUpgraded;
        }

        private bool UpgradeBatch(OSIsoft.ProcessBook.BatchView.BatchGroup batchgrp)
        {
            bool bUpgraded = false;

            if (null != batchgrp)
            {
                foreach (OSIsoft.ProcessBook.BatchView.BatchTrend BtwTrend in batchgrp.Trends)
                {
                    // Tags are renamed inside each trend's definition, and every definition is
                    // written back, whether or not it changed.
                    OSIsoft.ProcessBook.BatchView.BatchTrendDef BtwTrendDef = BtwTrend.GetDefinition() as OSIsoft.ProcessBook.BatchView.BatchTrendDef;
                    foreach (OSIsoft.ProcessBook.BatchView.Tag BtwTrendTagDef in BtwTrendDef.Tags)
                    {
                        string tag = BtwTrendTagDef.Name;
                        if (null != tag)
                        {
                            tag = UpgradeTagName(tag);
                            if (null != tag)
                            {
                                BtwTrendTagDef.Name = tag;
                                bUpgraded = true;
                            }
                        }
                    }
                    BtwTrend.SetDefinition(BtwTrendDef);
                }
            }

            return bUpgraded;
        }

        private bool UpgradeMultiState(PBObjLib.MultiState ms)
        {
            bool bUpgraded = false;
            if (null != ms)
            {
                string tag = this.UpgradeTagName(ms.GetPtTagName());
                if (null != tag)
                {
                    // COMException
                    try
                    {
                        // Failure to set the name is swallowed, and bUpgraded then stays false.
                        ms.SetPtTagName(tag);
                        bUpgraded = true;
                    }
                    catch (System.Runtime.InteropServices.COMException) { }
                }
            }

            return bUpgraded;
        }

        private bool UpgradeComposite(PBObjLib.Composite comp)
        {
            bool bUpgraded = false;
            if (null != comp)
            {
                // GroupedSymbols is indexed from 1; each member goes back through UpgradeSymbol,
                // so composites nested inside composites are handled recursively.
                int count = comp.GroupedSymbols.Count;
                for (int j = 1; j <= count; ++j)
                {
                    PBObjLib.Symbol sym = comp.GroupedSymbols.Item(j);

                    if (null != sym)
                    {
                        bUpgraded |= UpgradeSymbol(sym);
                    }
                }
            }

            return bUpgraded;
        }

        private bool UpgradeSymbol(PBObjLib.Symbol sym)
        {
            bool bUpgraded = false;

            // COMException
            try
            {
                // Dispatches on the symbol type; any type not listed leaves the result false. An
                // as cast that does not match gives null, which each routine treats as "nothing to
                // do".
                switch (sym.Type)
                {
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEeVALUE:
                        bUpgraded = UpgradeValue(sym as PBSymLib.Value);
                        break;
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEeBAR:
                        bUpgraded = UpgradeBar(sym as PBSymLib.Bar);
                        break;
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEePENTRANSIENT:
                        bUpgraded = UpgradeTrend(sym as PBSymLib.Trend);
                        break;
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEeXYPLOT:
                        bUpgraded = UpgradeXYPlot(sym as XYPlot.XYPlot);
                        break;
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEeSQC:
                        bUpgraded = UpgradeSQCSymbol(sym as SQCSymbol.SQCSymbol);
                        break;
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEeBATCH:
                        bUpgraded = UpgradeBatch(sym as BatchGroup);
                        break;
                    case (int)PBSymLib.pbSYMBOLTYPE.pbSympbSYMBOLTYPEeCOMPOSITE:
                        bUpgraded = UpgradeComposite(sym as PBObjLib.Composite);
                        break;
                }
            }
            catch (System.Runtime.InteropServices.COMException) { }

            try
            {
                // Runs in a separate try so a COMException in the type-specific step does not skip
                // it; every symbol reaching UpgradeSymbol, composite members included, has its
                // multistate checked.
                bUpgraded |= UpgradeMultiState(sym.GetMultiState());
            }
            catch (System.Runtime.InteropServices.COMException) { }

            return bUpgraded;
        }

        public void UpgradeDisplayIfNeeded(PBObjLib.Display disp)
        {
            bool bUpgraded = false;

            PBObjLib.PBNamedValue nv = null;

            // must save the modified state
            bool disp_mod = disp.Modified;
            nv = disp.NamedValues.Item(upgradeNVName);

            if (null == nv)
            {
                foreach (PBObjLib.Symbol sym in disp.Symbols)
                {
                    bUpgraded |= UpgradeSymbol(sym);
                }
                // The marker is added whether or not any tag changed, so each display is scanned
                // at most once.
                disp.NamedValues.Add(upgradeNVName, "1");
            }

            disp.Modified = disp_mod;

            if (bUpgraded)
            {
                // The indicator is only ever set here; clearing it is left to activation and
                // construction.
                mConnect.ElementView.SetUpgraded(true);
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;

            // Releasing the connection point stops event delivery; the flag then makes
            // DisplayActivate return early and makes a second Dispose do nothing.
            cpApplication.Dispose();
            cpApplication = null;
            disposed = true;
            System.GC.SuppressFinalize(this);
        }
    }
}
