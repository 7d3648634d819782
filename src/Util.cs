/*
 * Two helpers are defined here. SymbolInfo pairs a main symbol with an AF object, optionally holds
 * two label symbols, and collects child SymbolInfo entries to form a tree. TimeUtility checks time
 * strings through the PI time-format object and converts strings to DateTime values.
 */
using OSIsoft.AF.Asset;
using OSIsoft.AF.UI;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;

namespace OSIsoft.AFModeler
{
    class SymbolInfo
    {
        private PBObjLib.Symbol m_mainSymbol = null;
        private PBObjLib.Symbol m_label1 = null;
        private PBObjLib.Symbol m_label2 = null;
        private object m_AFObject = null;

        /// <summary>
        /// Child entries are appended only through Add, but the SymbolInfoList getter exposes this
        /// same list.
        /// </summary>
        private ArrayList m_symbolInfoList = new ArrayList();

        public SymbolInfo(PBObjLib.Symbol mainSymbol, object AFObject)
        {
            m_mainSymbol = mainSymbol;
            // When Connect.m_bIgnoreAsserts is set, the check is skipped, and null is still stored
            // either way.
            if (Connect.m_bIgnoreAsserts) { }
            else
                Debug.Assert(m_mainSymbol != null);
            m_AFObject = AFObject;
            if (Connect.m_bIgnoreAsserts) { }
            else
                Debug.Assert(m_AFObject != null);
        }

        public PBObjLib.Symbol Label1
        {
            get { return m_label1; }
            set { m_label1 = value; }
        }

        public PBObjLib.Symbol Label2
        {
            get { return m_label2; }
            set { m_label2 = value; }
        }

        public PBObjLib.Symbol MainSymbol
        {
            get { return m_mainSymbol; }
        }

        public object AFObject
        {
            get { return m_AFObject; }
        }

        public void Add(SymbolInfo symbolInfo)
        {
            if (Connect.m_bIgnoreAsserts) { }
            else
                Debug.Assert(symbolInfo != null);
            // Even when the assert is skipped or compiled out, a null argument is dropped rather
            // than added.
            if (symbolInfo != null)
                m_symbolInfoList.Add(symbolInfo);
        }

        public int SymbolInfoListCount
        {
            get { return m_symbolInfoList.Count; }
        }

        /// <summary>
        /// This returns the live list rather than a copy, so changes made by callers alter this
        /// object.
        /// </summary>
        public ArrayList SymbolInfoList
        {
            get { return m_symbolInfoList; }
        }
    }

    //----------------------------------------------------------------------------
    class TimeUtility
    {
        private System.ComponentModel.DateTimeConverter dtc = new System.ComponentModel.DateTimeConverter();
        public TimeUtility()
        {}

        public bool ValidTime(string timeToValidate)
        {
            try
            {
                // Any exception, whether from creating the object or from assigning InputString,
                // makes the method return false.
                PITimeServer.PITimeFormat timeFormat = new PITimeServer.PITimeFormatClass();
                timeFormat.InputString = timeToValidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public System.DateTime ToDateTime(string stringDateTime)
        {
            // Unlike ValidTime, an unparsable string throws here instead of returning a failure
            // value.
            return (System.DateTime)dtc.ConvertFromString(stringDateTime);
        }
    }
}
