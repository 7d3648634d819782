using System;
using System.Globalization;

namespace OSIsoft.AFModeler
{
  /// <summary>
  /// Date after which a time-limited build of the add-in no longer loads (see Connect.CheckTimeOut).
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  internal sealed class AssemblyTimeOutDateAttribute : Attribute
  {
    private DateTime mTimeOutDate;

    public AssemblyTimeOutDateAttribute(string timeOutDate)
    {
      // Parsed with the invariant culture so the attribute text reads the same on every machine;
      // text that cannot be parsed throws here.
      mTimeOutDate = DateTime.Parse(timeOutDate, CultureInfo.InvariantCulture);
    }

    public DateTime TimeOutDate
    {
      get { return mTimeOutDate; }
    }
  }
}
