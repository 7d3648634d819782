// Working replacement for ProcessBook's SVG add-in (SvgConverter): a symbol to a small SVG document and back.
// Shapes map to rect, ellipse, line, polygon, polyline, text and g (composite); other kinds keep their ProcessBook type
// in data-pb-type, value, bar and trend symbols their tags in data-tag (one per line). ProcessBook's y axis points up:
// SVG y = -Top. The stand-in keeps no vertices, so polygons and polylines carry their bounding box corners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using PBObjLib;

namespace SvgConverter
{
    public class PbConverter
    {
        private const string SvgNs = "http://www.w3.org/2000/svg";
        private static readonly string[] Kinds = { "g", "line", "rect", "ellipse", "text", "polygon", "polyline" };

        public string ConvertSymbolToSvgString(ref Symbol symbol)
        {
            StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
            using (XmlWriter w = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("svg", SvgNs);
                w.WriteAttributeString("viewBox", string.Join(" ", symbol.Left, -symbol.Top, symbol.Width, symbol.Height));
                Write(w, symbol);
                w.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>Adds the symbols of the SVG document to the display; several top-level ones come back grouped.
        /// When the document fails, the symbols added for it are removed again before it throws.</summary>
        public Symbol CreateSymbolFromSvgString(ref string svg, ref Display display)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(svg);
            List<string> selection = display.SelectedSymbols.Cast<Symbol>().Select(s => s.Name).ToList();
            List<string> before = display.Symbols.Cast<Symbol>().Select(s => s.Name).ToList();
            try
            {
                List<Symbol> created = Create(display, doc.DocumentElement);
                return created.Count == 1 ? created[0] : Group(display, created);
            }
            catch
            {
                foreach (string name in display.Symbols.Cast<Symbol>().Select(s => s.Name).Except(before).ToList())
                {
                    display.Symbols.Remove(name);
                }
                throw;
            }
            finally
            {
                display.SelectedSymbols.RemoveAll();
                foreach (string name in selection)
                {
                    display.SelectedSymbols.Add(name);
                }
            }
        }

        private static void Write(XmlWriter w, Symbol s)
        {
            int type = s.Type, l = s.Left, t = -s.Top, wd = s.Width, h = s.Height;
            string kind = type < Kinds.Length ? Kinds[type] : type == 8 ? "text" : "rect";
            w.WriteStartElement(kind, SvgNs);
            if (type >= Kinds.Length)
            {
                w.WriteAttributeString("data-pb-type", type.ToString(CultureInfo.InvariantCulture));
            }
            switch (kind)
            {
                case "g":
                    GroupedSymbols members = ((Composite)s).GroupedSymbols;
                    for (int i = 1; i <= members.Count; i++)
                    {
                        Write(w, members.Item(i));
                    }
                    break;
                case "line":
                    Attrs(w, "x1", l, "y1", t, "x2", l + wd, "y2", t + h);
                    break;
                case "ellipse":
                    Attrs(w, "cx", l + wd / 2.0, "cy", t + h / 2.0, "rx", wd / 2.0, "ry", h / 2.0);
                    break;
                case "polygon":
                case "polyline":
                    w.WriteAttributeString("points", FormattableString.Invariant($"{l},{t} {l + wd},{t} {l + wd},{t + h} {l},{t + h}"));
                    break;
                case "text":
                    Attrs(w, "x", l, "y", t + h, "width", wd, "height", h);
                    break;
                default:
                    Attrs(w, "x", l, "y", t, "width", wd, "height", h);
                    break;
            }
            if (type != 0)
            {
                int c = s.FillColor;
                w.WriteAttributeString("fill", string.Format("#{0:x2}{1:x2}{2:x2}", c & 0xff, (c >> 8) & 0xff, (c >> 16) & 0xff));
            }
            List<string> tags = new List<string>();
            if (s is PBSymLib.IDualTrend)
            {
                for (int i = 1; i <= ((PBSymLib.IDualTrend)s).TraceCount; i++)
                {
                    tags.Add(((PBSymLib.IDualTrend)s).GetTagName(i));
                }
            }
            else if (s is PBSymLib.Value || s is PBSymLib.Bar)
            {
                tags.Add(s.GetTagName(1));
            }
            if (tags.Count > 0)
            {
                w.WriteAttributeString("data-tag", string.Join("\n", tags));
            }
            if (s is IDualToolBox)
            {
                w.WriteAttributeString("data-tb-handle", ((IDualToolBox)s).TBHandle.ToString(CultureInfo.InvariantCulture));
            }
            if (s is PBSymLib.IDualText)
            {
                w.WriteString(((PBSymLib.IDualText)s).Contents);
            }
            w.WriteEndElement();
        }

        private static void Attrs(XmlWriter w, params object[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                w.WriteAttributeString((string)pairs[i], Convert.ToString(pairs[i + 1], CultureInfo.InvariantCulture));
            }
        }

        // the symbols of the element's child elements
        private static List<Symbol> Create(Display display, XmlElement parent)
        {
            List<Symbol> symbols = new List<Symbol>();
            foreach (XmlElement e in parent.ChildNodes.OfType<XmlElement>())
            {
                string pbType = e.GetAttribute("data-pb-type");
                int type = pbType.Length > 0 ? int.Parse(pbType, CultureInfo.InvariantCulture) : Array.IndexOf(Kinds, e.LocalName == "circle" ? "ellipse" : e.LocalName);
                Symbol s = null;
                if (type == 0)
                {
                    s = Group(display, Create(display, e));
                }
                else if (type > 0)
                {
                    s = Shape(display, e, type);
                }
                if (s != null)
                {
                    symbols.Add(s);
                }
            }
            return symbols;
        }

        private static Symbol Shape(Display display, XmlElement e, int type)
        {
            Symbol s = display.Symbols.Add((pbSYMBOLTYPE)type, null);
            if (s == null)
            {
                return null;
            }
            if (s is PBSymLib.IDualText)
            {
                ((PBSymLib.IDualText)s).Contents = e.InnerText;
            }
            double x, y, w, h;
            switch (e.LocalName)
            {
                case "line":
                    x = Math.Min(Num(e, "x1"), Num(e, "x2"));
                    y = Math.Min(Num(e, "y1"), Num(e, "y2"));
                    w = Math.Abs(Num(e, "x2") - Num(e, "x1"));
                    h = Math.Abs(Num(e, "y2") - Num(e, "y1"));
                    break;
                case "ellipse":
                case "circle":
                    double rx = e.HasAttribute("r") ? Num(e, "r") : Num(e, "rx"), ry = e.HasAttribute("r") ? rx : Num(e, "ry");
                    x = Num(e, "cx") - rx;
                    y = Num(e, "cy") - ry;
                    w = 2 * rx;
                    h = 2 * ry;
                    break;
                case "polygon":
                case "polyline":
                    double[] p = e.GetAttribute("points").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    IEnumerable<double> xs = p.Where((v, i) => i % 2 == 0), ys = p.Where((v, i) => i % 2 == 1);
                    x = xs.Min();
                    y = ys.Min();
                    w = xs.Max() - x;
                    h = ys.Max() - y;
                    break;
                default:
                    w = e.HasAttribute("width") ? Num(e, "width") : s.Width;
                    h = e.HasAttribute("height") ? Num(e, "height") : s.Height;
                    x = Num(e, "x");
                    y = e.LocalName == "text" ? Num(e, "y") - h : Num(e, "y");
                    break;
            }
            s.Left = (int)Math.Round(x);
            s.Top = -(int)Math.Round(y);
            s.Width = (int)Math.Round(w);
            s.Height = (int)Math.Round(h);
            string fill = e.GetAttribute("fill");
            if (fill.Length == 7 && fill[0] == '#')
            {
                int rgb = int.Parse(fill.Substring(1), NumberStyles.HexNumber);
                s.FillColor = (rgb >> 16) | (rgb & 0xff00) | ((rgb & 0xff) << 16);
            }
            foreach (string tag in e.GetAttribute("data-tag").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (s is PBSymLib.IDualTrend)
                {
                    ((PBSymLib.IDualTrend)s).AddTrace(tag);
                }
                else if (s is PBSymLib.IDualValue)
                {
                    ((PBSymLib.IDualValue)s).SetTagName(tag);
                }
                else if (s is PBSymLib.Bar)
                {
                    ((PBSymLib.Bar)s).SetTagName(tag);
                }
            }
            if (s is IDualToolBox && e.HasAttribute("data-tb-handle"))
            {
                ((IDualToolBox)s).TBHandle = int.Parse(e.GetAttribute("data-tb-handle"), CultureInfo.InvariantCulture);
            }
            return s;
        }

        private static double Num(XmlElement e, string name)
        {
            string v = e.GetAttribute(name);
            return v.Length == 0 ? 0 : double.Parse(v, CultureInfo.InvariantCulture);
        }

        // groups the symbols into a composite, as Arrange > Group does with the selection
        private static Symbol Group(Display display, List<Symbol> members)
        {
            if (members.Count == 0)
            {
                return display.Symbols.Add(pbSYMBOLTYPE.pbSymbolGroup, null);
            }
            display.SelectedSymbols.RemoveAll();
            foreach (Symbol m in members)
            {
                m.Selected = true;
            }
            return ((DisplayClass)display).GroupSelected();
        }
    }
}
