/*
 * Keeps the add-in's options in memory as key/value strings read from an XML configuration file,
 * and writes them back on request. The constructor makes sure the file exists, loads it and copies
 * every add element into the in-memory collection. Typed properties parse those strings on each
 * read and fall back to built-in defaults, so a missing or malformed entry never surfaces as an
 * error. Some flags and one position can be overridden temporarily through Temporary/Restore pairs
 * backed by per-setting stacks. SaveSettings pushes the whole collection into the loaded XML
 * document and saves it to the same file.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using OSIsoft.AFModeler.Config;
using OSIsoft.PITimeServer;

namespace OSIsoft.AFModeler {
  /// <summary>
  /// ApplicationSettings stores and retrieves settings.
  /// Settings are read from an XML-based configuration file.
  /// </summary>

  internal class ApplicationSettings {
    #region Fields

    /// <summary>
    /// Supplies ConfigFileName, the path used both for loading in the constructor and for saving in
    /// SaveSettings.
    /// </summary>
    private Connect mConnect;
    /// <summary>
    /// Live values keyed by the add element's key attribute; every property getter and setter reads
    /// and writes here rather than in the XML document.
    /// </summary>
    private NameValueCollection settings = new NameValueCollection();
    /// <summary>
    /// Stays loaded for the object's lifetime so SaveSettings can edit existing elements in place
    /// instead of rebuilding the file.
    /// </summary>
    private XmlDocument configFile = new XmlDocument();

    private XmlNodeList appSettingNodes;
    private ArrayList tempLabelPositions = new ArrayList();
    private ArrayList tempAttributePositions = new ArrayList();
    private ArrayList tempAttributeLabelPositions = new ArrayList();
    /// <summary>
    /// Saved-value stacks for the Temporary/Restore pairs; the newest saved value sits at index 0,
    /// so nested overrides unwind in reverse order.
    /// </summary>
    private ArrayList tempShowLabel = new ArrayList();
    private ArrayList tempElementLabels = new ArrayList();
    private ArrayList tempShowDescriptionLabel = new ArrayList();
    private ArrayList tempShowAttributeNameLabel = new ArrayList();
    private ArrayList tempAttributeLabels = new ArrayList();

    /// <summary>
    /// Always false, so the asserts in the Restore methods fire in debug builds whenever a restore
    /// has no matching temporary call.
    /// </summary>
    bool mbShowRestoreAsserts = false;

    #endregion

    #region AppSettings

    /// <summary>
    /// Any failure here, such as an unreadable file or a malformed document, is only traced; the
    /// collection then stays empty and every property returns its default.
    /// </summary>
    public ApplicationSettings(Connect connect) {
      mConnect = connect;

      try {
        // A missing file is replaced by an empty configuration/appSettings skeleton, which gives
        // SaveSettings a parent element to append new entries to.
        if (! System.IO.File.Exists(mConnect.ConfigFileName)) {
          // I will create one!
          System.IO.StreamWriter sw = System.IO.File.CreateText(mConnect.ConfigFileName);
          sw.WriteLine("<configuration>");
          sw.WriteLine("  <appSettings>");
          sw.WriteLine("  </appSettings>");
          sw.WriteLine("</configuration>");
          sw.Close();
        }

        configFile.Load(mConnect.ConfigFileName);
        // Collects every element named add anywhere in the document, not only those under
        // appSettings.
        appSettingNodes = configFile.GetElementsByTagName("add");
        LoadSettings(appSettingNodes);
      } catch (Exception e) {
        System.Diagnostics.Trace.WriteLine("Unable to load configuration settings: " + e.ToString());
      }
    }

    private void LoadSettings(XmlNodeList nodeList) {
      for (int i = 0; i < nodeList.Count; i++) {
        XmlNode n = nodeList[i];
        // Takes the first attribute as the key and the second as the value, so it depends on
        // attribute order rather than on names. NameValueCollection.Add on a key already present
        // keeps both values, and reading that key returns them joined by a comma.
        settings.Add(n.Attributes.Item(0).InnerText, n.Attributes.Item(1).InnerText);
      }
    }

    /// <summary>
    /// Entries already in the file are updated in place and new keys are appended, while elements
    /// in the file with no counterpart in the collection are left alone. Any exception is shown in
    /// a message box, and the file is not saved if it happens before the Save call.
    /// </summary>
    public void SaveSettings() {
      try {
        XPathNavigator nav = configFile.CreateNavigator();
        XPathNodeIterator it = null;
        XmlElement XmlNd = null;
        string path = string.Empty;

        for (int i = 0; i < settings.Count; i++) {
          // The key is spliced into the XPath expression without escaping.
          path = "/configuration/appSettings/add[@key='" + settings.Keys[i] + "']";
          it = nav.Select(path);
          it.MoveNext();
          XmlNd = it.Current.UnderlyingObject as XmlElement;
          if (XmlNd != null) {
            XmlNd.SetAttribute(@"value", settings[i]);
          } else {
            path = "/configuration/appSettings";
            it = nav.Select(path);
            it.MoveNext();
            XmlNd = it.Current.UnderlyingObject as XmlElement;
            if (XmlNd != null) {
              XmlElement elem = configFile.CreateElement("add");
              elem.SetAttribute(@"key", settings.Keys[i]);
              elem.SetAttribute(@"value", settings[i]);
              XmlNd.AppendChild(elem);
            }
          }
        }
        // Temporary overrides are saved too, because they live in the same collection; restore
        // them before saving to persist the user's own values.
        configFile.Save(mConnect.ConfigFileName);
      } catch (Exception e) {
        MessageBox.Show(e.Message, "AF Display Builder Add-in");
      }
    }

    #endregion

    #region Settings

    /// <summary>
    /// Pattern shared by the boolean properties: a missing, empty or unparsable value (for example
    /// "yes", which Convert.ToBoolean rejects) yields the default, here true. "true" and "FALSE"
    /// parse in any letter case.
    /// </summary>
    public bool GenerateSubElements {
      get {
        string sValue = settings["GenerateSubElement"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return true;
      }
      // Stores "True" or "False", which the getter parses back.
      set { settings["GenerateSubElement"] = value.ToString(CultureInfo.InvariantCulture); }
    }
    public bool GenerateDefaultAttributes {
      get {
        string sValue = settings["GenerateDefaultAttributes"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["GenerateDefaultAttributes"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Pushes the current effective value, default included, then overwrites the setting; each call
    /// needs one matching RestoreShowNameLabel.
    /// </summary>
    internal void TemporaryShowNameLabel(bool bShow) {
      tempShowLabel.Insert(0, ShowNameLabel);
      ShowNameLabel = bShow;
    }
    /// <summary>
    /// Pops the newest saved value. Calls with an empty stack change nothing apart from the debug
    /// assert.
    /// </summary>
    internal void RestoreShowNameLabel() {
      if ( 0 < tempShowLabel.Count ) {
        ShowNameLabel = (bool)tempShowLabel[0];
        tempShowLabel.RemoveAt(0);
      } else {
        Debug.Assert(mbShowRestoreAsserts);
      }
    }
    public bool ShowNameLabel {
      get {
        string sValue = settings["LabelName"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return true;
      }
      set { settings["LabelName"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    internal void TemporaryShowDescriptionLabel(bool bShow) {
      tempShowDescriptionLabel.Insert(0, ShowDescriptionLabel);
      ShowDescriptionLabel = bShow;
    }
    internal void RestoreShowDescriptionLabel() {
      if ( 0 < tempShowDescriptionLabel.Count ) {
        ShowDescriptionLabel = (bool)tempShowDescriptionLabel[0];
        tempShowDescriptionLabel.RemoveAt(0);
      } else {
        Debug.Assert(mbShowRestoreAsserts);
      }
    }
    public bool ShowDescriptionLabel {
      get {
        string sValue = settings["LabelDescription"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["LabelDescription"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public bool ShowAttributeNameLabel {
      get {
        string sValue = settings["AttributeLabelName"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["AttributeLabelName"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public bool ShowAttributeDescriptionLabel {
      get {
        string sValue = settings["AttributeLabelDescription"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["AttributeLabelDescription"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Same push/pop scheme as the name label, applied to LabelForAttributes with its own stack.
    /// </summary>
    internal void TemporaryAttributeLabels(bool bShow) {
      tempAttributeLabels.Insert(0, LabelForAttributes);
      LabelForAttributes = bShow;
    }
    internal void RestoreAttributeLabels() {
      if ( 0 < tempAttributeLabels.Count ) {
        LabelForAttributes = (bool)tempAttributeLabels[0];
        tempAttributeLabels.RemoveAt(0);
      } else {
        Debug.Assert(mbShowRestoreAsserts);
      }
    }
    public bool LabelForAttributes {
      get {
        string sValue = settings["LabelAttributes"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["LabelAttributes"] = value.ToString(CultureInfo.InvariantCulture); }
    }
    public bool LabelForSubElements {
      get {
        string sValue = settings["LabelSubElements"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return true;
      }
      set { settings["LabelSubElements"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Pattern shared by the string properties: the stored text is returned unchanged, with no
    /// check against allowed values, and only null or empty falls back to the default; the
    /// try/catch around the return never catches anything.
    /// </summary>
    public string LabelPosition {
      get {
        string sValue = settings["LabelPosition"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Bottom";
      }
      set { settings["LabelPosition"] = value; }
    }
    public string SubElementPosition {
      get {
        string sValue = settings["SubElementPosition"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Bottom";
      }
      set { settings["SubElementPosition"] = value; }
    }
    public string SubElementLabelPosition {
      get {
        string sValue = settings["SubElementLabelPosition"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Center";
      }
      set { settings["SubElementLabelPosition"] = value; }
    }

    /// <summary>
    /// A null position returns at once, leaving both the setting and the stack untouched.
    /// </summary>
    internal void TemporaryAttributePosition(string position) {
      if (position == null) return;

      // Saves the raw stored string, not the getter's default: if no value was set, null is
      // pushed, restoring it stores null, and AttributePosition then reads "Bottom" again.
      tempAttributePositions.Insert(0, settings["AttributePosition"]);
      AttributePosition = position;
    }
    internal void RestoreAttributePosition() {
      if (0 < tempAttributePositions.Count) {
        AttributePosition = (string)tempAttributePositions[0];
        tempAttributePositions.RemoveAt(0);
      } else {
        Debug.Assert(mbShowRestoreAsserts);
      }
    }
    public string AttributePosition {
      get {
        string sValue = settings["AttributePosition"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Bottom";
      }
      set { settings["AttributePosition"] = value; }
    }
    public string AttributeLabelPosition {
      get {
        string sValue = settings["AttributeLabelPosition"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Bottom";
      }
      set { settings["AttributeLabelPosition"] = value; }
    }

    public bool ShowDefinition {
      get {
        string sValue = settings["ShowDefinition"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["ShowDefinition"] = value.ToString(CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// The stored text must match an enum member name exactly, since Enum.Parse is called without
    /// ignoring case; any other text falls back to MakeLocal.
    /// </summary>
    internal FlowCreation FlowCreation {
      get {
        string sValue = settings["FlowCreation"];
        if (sValue != null && sValue.Length > 0) {
          try {return (FlowCreation)Enum.Parse(typeof(FlowCreation), sValue);} catch { }
        }
        return FlowCreation.MakeLocal;
      }
      set { settings["FlowCreation"] = value.ToString(); }
    }

    /// <summary>
    /// Colors are stored as the signed 32-bit ARGB integer in decimal, e.g. opaque red 0xFFFF0000
    /// is saved as "-65536" and read back through Color.FromArgb.
    /// </summary>
    public Color TransferColor {
      get {
        string sValue = settings["TransferColor"];
        if (sValue != null && sValue.Length > 0) {
          try {return Color.FromArgb(Convert.ToInt32(sValue, CultureInfo.InvariantCulture));} catch { }
        }
        return Color.DarkGreen;
      }
      // ToArgb keeps only the numeric value, so a named color such as DarkGreen reads back as an
      // equal ARGB color without its name.
      set { settings["TransferColor"] = value.ToArgb().ToString(CultureInfo.InvariantCulture); }
    }

    public Color UnconnectedMeterColor {
      get {
        string sValue = settings["UnconnectedMeterColor"];
        if (sValue != null && sValue.Length > 0) {
          try {return Color.FromArgb(Convert.ToInt32(sValue, CultureInfo.InvariantCulture));} catch { }
        }
        return Color.Orange;
      }
      set { settings["UnconnectedMeterColor"] = value.ToArgb().ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// The empty string serves as both the default and "not set", so storing an empty string reads
    /// back the same as a missing entry.
    /// </summary>
    public string AdditionalAttribute {
      get {
        string sValue = settings["AdditionalAttribute"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return String.Empty;
      }
      set { settings["AdditionalAttribute"] = value; }
    }

    public string ConnInput {
      get {
        string sValue = settings["ConnInput"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Left";
      }
      set { settings["ConnInput"] = value; }
    }
    public string ConnOutput {
      get {
        string sValue = settings["ConnOutput"];
        if (sValue != null && sValue.Length > 0) {
          try {return sValue;} catch { }
        }
        return "Right";
      }
      set { settings["ConnOutput"] = value; }
    }
    public string ConnUndirected
    {
      get
      {
        string sValue = settings["ConnUndirected"];
        if (sValue != null && sValue.Length > 0) {
          try { return sValue; } catch { }
        }
        return "Bottom";
      }
      set { settings["ConnUndirected"] = value; }
    }

    public bool OneConnectionPointPerFlow {
      get {
        string sValue = settings["OneConnectionPointPerFlow"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["OneConnectionPointPerFlow"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public bool ObjectAvoidanceOn {
      get {
        string sValue = settings["ObjectAvoidanceOn"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["ObjectAvoidanceOn"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public bool RearrangeConnectionPoints {
      get {
        string sValue = settings["RearrangeConnectionPoints"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return true;
      }
      set { settings["RearrangeConnectionPoints"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Non-numeric text or a value outside the Int32 range makes Convert.ToInt32 throw, and the
    /// default 10000 is returned instead.
    /// </summary>
    public int RefreshInterval {
      get {
        string sValue = settings["RefreshInterval"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToInt32(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return 10000;
      }
      set { settings["RefreshInterval"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public bool CollectDataInRunModeOnly {
      get {
        string sValue = settings["CollectDataInRunModeOnly"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["CollectDataInRunModeOnly"] = value.ToString(CultureInfo.InvariantCulture); }
    }
    public bool CollectDataInCaseResultsOnly {
      get {
        string sValue = settings["CollectDataInCaseResultsOnly"];
        if (sValue != null && sValue.Length > 0) {
          try {return Convert.ToBoolean(sValue, CultureInfo.InvariantCulture);} catch { }
        }
        return false;
      }
      set { settings["CollectDataInCaseResultsOnly"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    #endregion
  }
}
