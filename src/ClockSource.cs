/*
 * Implements IClockSource by reporting the PI time server's current time on each read, with fixed
 * name and description strings and no time zone information.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OSIsoft.PITimeServer;

namespace OSIsoft.AFModeler {
  /// <summary>
  /// The fixed GUID keeps the class's COM identity stable across builds.
  /// </summary>
  [Guid("00E3109D-579D-4746-BC56-0C93CFFCD30D")]
  public class ClockSource : IClockSource {
    public ClockSource() {
    }

    public string Description { get { return "A temporary clock source"; } }
    public string Name { get { return "Temporary PBAF clock source"; } }

    public PITimeZoneInfo TimeZoneInfo { get { return null; } }
    public double UTCSeconds {
      get {
        PITimeFormat timeFormat = new PITimeFormat();

        // In PI time syntax "*" means now, so each read evaluates the current time afresh.
        timeFormat.InputString = "*";
        return timeFormat.UTCSeconds;
      }
    }
  }
}
