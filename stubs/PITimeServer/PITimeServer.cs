// Working replacement for the PI Time Server (OSIsoft.PITimeServer COM library): PI time strings parsed into UTC seconds, the clock source interface.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace OSIsoft.PITimeServer
{
    public interface PITimeZoneInfo
    {
    }

    public interface IClockSource
    {
        string Description { get; }
        string Name { get; }
        PITimeZoneInfo TimeZoneInfo { get; }
        double UTCSeconds { get; }
    }

    public interface _PITimeFormat
    {
        string InputString { get; set; }
        double UTCSeconds { get; }
    }

    [ComImport, Guid("4D8D0F4E-5C3A-4B57-9A3E-6F0C2B7E1A10"), CoClass(typeof(PITimeFormatClass))]
    public interface PITimeFormat : _PITimeFormat
    {
    }

    // Accepts absolute local date/times and the PI forms "*", "t", "y", "today", "yesterday", each optionally followed by offsets such as "-1h" or "+2d".
    public class PITimeFormatClass : PITimeFormat
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly Regex Offset = new Regex(@"([+-])\s*(\d+(?:\.\d*)?)\s*([smhdw])\s*$", RegexOptions.IgnoreCase);
        private string mInput;
        private double mUTCSeconds;

        public string InputString
        {
            get { return mInput; }
            set
            {
                mUTCSeconds = Parse(value);
                mInput = value;
            }
        }

        public double UTCSeconds { get { return mUTCSeconds; } }

        /// <summary>
        /// Offsets here take only the units s, m, h, d and w, and day or month names throw; PI time
        /// syntax also accepts mo, y and such names.
        /// </summary>
        private static double Parse(string input)
        {
            string s = (input ?? "").Trim();
            double offset = 0;
            bool hasOffset = false;
            for (Match m = Offset.Match(s); m.Success; m = Offset.Match(s))
            {
                double unit = new[] { 1.0, 60, 3600, 86400, 604800 }["smhdw".IndexOf(char.ToLowerInvariant(m.Groups[3].Value[0]))];
                offset += (m.Groups[1].Value == "-" ? -1 : 1) * double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * unit;
                s = s.Substring(0, m.Index).TrimEnd();
                hasOffset = true;
            }
            DateTime time;
            switch (s.ToLowerInvariant())
            {
                case "*": time = DateTime.Now; break;
                case "t": case "today": time = DateTime.Today; break;
                case "y": case "yesterday": time = DateTime.Today.AddDays(-1); break;
                case "": if (hasOffset) { time = DateTime.Now; break; } goto default;
                default:
                    if (!DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out time)
                        && !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out time))
                    {
                        throw new COMException("Invalid PI time string: " + input);
                    }
                    break;
            }
            return (time.ToUniversalTime() - Epoch).TotalSeconds + offset;
        }
    }
}
