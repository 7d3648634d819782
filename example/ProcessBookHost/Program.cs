// The example host: plays ProcessBook's part for the PI AF Display Builder add-in, on the ProcessBook stand-in
// (stubs/ProcessBook) and the AF replacement's sample store (SampleStore.xml).
using System;
using System.IO;
using Extensibility;
using PBObjLib;

namespace ProcessBookHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The store path is set only when AF_STORE_FILE is absent, so a path already given in
            // the environment wins; otherwise SampleStore.xml next to the executable is used.
            if (Environment.GetEnvironmentVariable("AF_STORE_FILE") == null)
            {
                Environment.SetEnvironmentVariable("AF_STORE_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleStore.xml"));
            }
            // The application gets its AF2 dataset and a display before the add-in connects, so
            // both exist when OnConnection runs.
            ApplicationClass app = new ApplicationClass();
            app.AddDataset("AF2", new OSIsoft.PB.AF2.AFDataSet());
            app.CreateDisplay("Display1");

            OSIsoft.AFModeler.Connect addIn = new OSIsoft.AFModeler.Connect();
            // The same empty custom array is passed by reference to every add-in call.
            Array custom = new object[0];
            addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addIn.OnStartupComplete(ref custom);

            // Each argument is clicked as a caption, in the order given, before the menus are
            // listed.
            foreach (string caption in args)
            {
                Console.WriteLine("Click \"{0}\": {1}", caption, app.ClickButton(caption) ? "done" : "no such item");
            }
            Console.WriteLine("Menu items added by the add-in:");
            // Command bars, their controls and docked windows are all counted from 1.
            for (int i = 1; i <= app.CommandBars.Count; i++)
            {
                PrintAdded(app.CommandBars.Item(i).Name, app.CommandBars.Item(i).Controls);
            }
            Console.WriteLine("Docked windows:");
            for (int i = 1; i <= app.DockWindows.Count; i++)
            {
                Console.WriteLine("  {0} (visible: {1})", app.DockWindows.Item(i).Title, app.DockWindows.Item(i).Visible);
            }

            // OnBeginShutdown comes before OnDisconnection, as in the IDTExtensibility2 sequence.
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            return 0;
        }

        /// <summary>Prints the items that are not ProcessBook's own, popup menus walked through.</summary>
        private static void PrintAdded(string menu, PBCommandBarControls controls)
        {
            for (int i = 1; i <= controls.Count; i++)
            {
                PBCommandBarControl control = controls.Item(i);
                // A popup is never printed itself; only its items that are not built in are. For
                // example, an add-in item inside the built-in "&Tools" popup prints as "Tools >
                // item", with the ampersand dropped.
                if (control is PBCommandBarPopup popup)
                {
                    PrintAdded(control.Caption.Replace("&", ""), popup.Controls);
                }
                else if (!control.BuiltIn)
                {
                    Console.WriteLine("  {0} > {1}", menu, control.Caption);
                }
            }
        }
    }
}
