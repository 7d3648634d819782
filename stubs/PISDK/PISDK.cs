// Stand-in for the PI SDK (PISDK COM library): the SDK object with its message log and version, as the add-in calls them.
namespace PISDK
{
    public interface PISDK
    {
        PIMessageLog MessageLog { get; }
        _PISDKVersion PISDKVersion { get; }
    }

    public interface PIMessageLog
    {
        void PutString(string Message);
    }

    public interface _PISDKVersion
    {
        string Version { get; }
        string BuildID { get; }
    }

    public class PISDKClass : PISDK, PIMessageLog, _PISDKVersion
    {
        public PIMessageLog MessageLog { get { return this; } }
        public _PISDKVersion PISDKVersion { get { return this; } }
        public string Version { get { return "1.4.0"; } }
        public string BuildID { get { return "0"; } }

        // The PI message log of this machine: here the trace listeners.
        public void PutString(string Message)
        {
            System.Diagnostics.Trace.WriteLine(Message, "PISDK");
        }
    }
}
