// Stand-in for ProcessBook's utilities library (OSIsoft.PB.Utilities): help (no help file exists here) and
// connection points that advise an event sink on a ProcessBook object.
using System;
using System.Windows.Forms;

namespace OSIsoft.PB.Utilities
{
    public static class Help
    {
        /// <summary>Nothing is shown: there is no help file here.</summary>
        public static void ShowHelp(Control parent, HelpProvider helpProvider, bool useKeyword, bool useNavigator, bool showIndex)
        {
        }
    }
}

namespace OSIsoft.PB.Utilities.Events
{
    /// <summary>Advises the sink (an implementation of interfaceType) on the source's events until disposed.</summary>
    public class ConnectionPoint : IDisposable
    {
        PBObjLib.ISinkSource mSource;
        readonly object mSink;

        public ConnectionPoint(object source, object sink, Type interfaceType)
        {
            mSource = source as PBObjLib.ISinkSource;
            mSink = sink;
            mSource?.Advise(sink);
        }

        public void Dispose()
        {
            mSource?.Unadvise(mSink);
            mSource = null;
        }
    }
}
