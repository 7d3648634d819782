using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Win32;
using PBObjLib;

namespace AFDisplayBuilder.Tests
{
    /// <summary>
    /// Plays ProcessBook for a test: a fresh copy of the sample AF store, a clean settings folder and registry,
    /// the ProcessBook stand-in with the AF2 dataset and one display, and the add-in loaded through Connect.
    /// </summary>
    internal sealed class AddinHost : IDisposable
    {
        public readonly ApplicationClass App = new ApplicationClass();
        public readonly OSIsoft.AFModeler.Connect Addin;
        public readonly string StoreFile;
        public readonly string ConfigDir;
        public DisplayClass Display;
        private bool mLoaded;

        public AddinHost(string version = "3.7", bool load = true, Func<string, string> store = null)
        {
            // Each host gets its own folder, so no test sees another's store or settings; "N"
            // gives 32 hex digits with no dashes.
            string dir = Path.Combine(Path.GetTempPath(), "afdb-tests", Guid.NewGuid().ToString("N"));
            ConfigDir = Path.Combine(dir, "config");
            Directory.CreateDirectory(ConfigDir);
            // Environment variables are process-wide, so a later host overwrites these for every
            // earlier one; hosts should not overlap.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
            StoreFile = Path.Combine(dir, "store.xml");
            // The store function lets a test edit the sample store text before it is written; null
            // keeps it unchanged.
            File.WriteAllText(StoreFile, (store ?? (x => x))(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleStore.xml"))));
            Environment.SetEnvironmentVariable("AF_STORE_FILE", StoreFile);
            // Clears settings a previous test left in the current user's registry; false means a
            // missing key throws nothing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PISystem", false);
            // Version, dataset and display are set before Load, so OnConnection sees them.
            App.Version = version;
            App.AddDataset("AF2", new OSIsoft.PB.AF2.AFDataSet());
            Display = App.CreateDisplay("Display1");
            Addin = new OSIsoft.AFModeler.Connect();
            if (load)
            {
                Load();
            }
        }

        public string ConfigFile => Path.Combine(ConfigDir, "PISystem", "PI-ProcessBook", "OSIsoft.AFDisplayBuilder.dll.config");

        public void Load()
        {
            // OnConnection takes its custom argument by ref, so it needs a variable; an empty
            // array passes nothing.
            Array custom = new object[0];
            Addin.OnConnection(App, ext_ConnectMode.ext_cm_AfterStartup, null, ref custom);
            mLoaded = true;
        }

        public void Unload()
        {
            Array custom = new object[0];
            // Cleared before disconnecting, so Dispose does not unload a second time if
            // OnDisconnection throws.
            mLoaded = false;
            Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        /// <summary>The add-in's items in the menus and the context menu, by caption.</summary>
        public List<string> AddedCaptions()
        {
            List<string> captions = new List<string>();
            for (int i = 1; i <= App.CommandBars.Count; i++)
            {
                Collect(App.CommandBars.Item(i).Controls, captions);
            }
            return captions;
        }

        private static void Collect(PBCommandBarControls controls, List<string> captions)
        {
            for (int i = 1; i <= controls.Count; i++)
            {
                PBCommandBarControl control = controls.Item(i);
                // Popups are searched but not added themselves; built-in items are skipped, so
                // only the add-in's own items remain.
                if (control is PBCommandBarPopup popup)
                {
                    Collect(popup.Controls, captions);
                }
                else if (!control.BuiltIn)
                {
                    captions.Add(control.Caption);
                }
            }
        }

        /// <summary>A string of the add-in's resources, as its menus and messages show it.</summary>
        public string Resource(string key) => Strings.GetString(key);

        private static readonly System.Resources.ResourceManager Strings =
            new System.Resources.ResourceManager("OSIsoft.AFModeler.Resources", typeof(OSIsoft.AFModeler.Connect).Assembly);

        /// <summary>Clicks the add-in's item whose caption is the resource string of the key.</summary>
        public void Click(string key) => Assert(App.ClickButton(Resource(key)), "no item " + key);

        /// <summary>
        /// A null result stays null; an object of another type throws InvalidCastException.
        /// </summary>
        public T Find<T>(string path) where T : OSIsoft.AF.AFObject => (T)OSIsoft.AF.AFObject.FindObject(path);

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        public void Dispose()
        {
            if (mLoaded)
            {
                // Any dialog or message box shown while unloading is answered with Cancel, No or
                // OK instead of blocking the test.
                using (new Modal())
                {
                    Unload();
                }
            }
        }
    }

    /// <summary>
    /// Answers the modal forms (dialogs and message boxes) that open while it lives, in the order they open:
    /// each gets the next answer (a form with no answer left is cancelled). Seen holds "caption|text" of each.
    /// </summary>
    internal sealed class Modal : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it still fires while a modal form runs
        /// its own message loop.
        /// </summary>
        private readonly Timer mTimer = new Timer { Interval = 40 };
        private readonly Queue<Action<Form>> mAnswers;
        /// <summary>
        /// A form stays open for several ticks; this set makes sure each one is answered only once.
        /// </summary>
        private readonly HashSet<Form> mHandled = new HashSet<Form>();
        public readonly List<string> Seen = new List<string>();

        public Modal(params Action<Form>[] answers)
        {
            mAnswers = new Queue<Action<Form>>(answers);
            mTimer.Tick += delegate
            {
                // Copied first, because answering a form closes it and changes OpenForms during
                // the loop.
                foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.Modal && form.Visible && mHandled.Add(form))
                    {
                        // Forms without this field add "caption|" with empty text.
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // Once the answers run out, the form gets Cancel, then No, then OK,
                        // whichever it has first.
                        Seen.Add(form.Text + "|" + text?.GetValue(form));
                        (mAnswers.Count > 0 ? mAnswers.Dequeue() : Button("Cancel", "No", "OK"))(form);
                    }
                }
            };
            mTimer.Start();
        }

        /// <summary>Clicks the first of these buttons that the form has (by text, '&amp;' ignored).</summary>
        public static Action<Form> Button(params string[] texts) => form =>
        {
            List<Button> buttons = All(form).OfType<Button>().ToList();
            // The order of texts is the preference; the order of buttons on the form does not
            // matter.
            Button button = texts.Select(t => buttons.FirstOrDefault(b => b.Text.Replace("&", "") == t)).FirstOrDefault(b => b != null);
            if (button != null)
            {
                button.PerformClick();
            }
            else
            {
                form.Close();
            }
        };

        /// <summary>Sets the form up (find its controls with Control), then clicks one of the buttons.</summary>
        public static Action<Form> Do(Action<Form> setUp, params string[] texts) => form => { setUp(form); Button(texts)(form); };

        /// <summary>
        /// Depth-first: each control comes before its children, and all descendants are included.
        /// </summary>
        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Control<T>(Form form, string name) where T : Control
        {
            // The field of that name is tried first; if it is missing or not a T, the search by
            // Name is used, and First throws when nothing matches.
            object field = form.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
            return field as T ?? All(form).OfType<T>().First(c => c.Name == name);
        }

        public void Dispose()
        {
            // Forms that open after this are no longer answered.
            mTimer.Stop();
            mTimer.Dispose();
        }
    }
}
