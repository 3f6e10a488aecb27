using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using UsbExpertConsole;
using Weltezo.Tests.Common;
using Xunit;

namespace Weltezo.Tests.UsbConsole
{
    /// <summary>
    /// The xunit collection of every test that drives the USB test console's window: they share
    /// one <see cref="ConsoleWindow"/> (the console allows one window per process) and run one
    /// after another. Use: <c>[Collection(ConsoleWindow.Collection)]</c> on the test class and a
    /// constructor parameter <c>ConsoleWindow console</c>.
    /// </summary>
    [CollectionDefinition(ConsoleWindow.Collection)]
    public class ConsoleCollection : ICollectionFixture<ConsoleWindow>
    {
    }

    /// <summary>
    /// 010's window (UsbConsoleMain) on the tests' WinForms thread (Common.Ui), connected to the USB
    /// service (<see cref="UsbServiceRig"/>, a child process) with the simulated panels of
    /// data/UsbPanels.txt. The window is made while the service is still absent, as when the
    /// console starts first: it retries every 6 s and connects once the service is up
    /// (<see cref="StatusAtStart"/> keeps what it said before). Controls are found by their names
    /// (the designer names each after its field), clicked with PerformClick on the window's
    /// thread; modal dialogs are answered with <see cref="Answer"/>. All panels but wing and
    /// dmx are unplugged once the window is up (a test plugs in the one it uses).
    /// </summary>
    public sealed class ConsoleWindow : IDisposable
    {
        public const string Collection = "USB test console";

        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        public ConsoleWindow()
        {
            try
            {
                Common.Ui.Run(() =>
                {
                    Window = new UsbConsoleMain();
                    Window.FormClosed += (sender, e) => closed.Set();
                    Window.Show();
                });
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("The console window did not open", e);
            }

            try
            {
                StatusAtStart = Ui(() => Status);
                RetryingAtStart = Ui(() => ((System.Windows.Forms.Timer)Field("connectionPoll")).Enabled);
                string panels = File.ReadAllText(Data("UsbPanels.txt"));
                Service = new UsbServiceRig(panels);
                WaitUntil(() => Status == "Acw Usb Service Connected...", 20, "the console to connect");

                // The constructor read the software catalogue from "Panel Software" next to the
                // program, which here is the test runner: the same catalogue also reads the test data.
                Ui(() => ((Weltezo.UsbExpert.PanelSoftwareCatalogue)Field("_panelSoftware")).Find(Data("Panel Software")));
                foreach (string line in panels.Split('\n').Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
                {
                    string name = line.Split(' ')[0];
                    if (name != "wing" && name != "dmx")
                        Service.Input(name + " unplug");
                }
                WaitUntil(() => PanelNames().Length == 2, 20, "all but wing and dmx to leave the panel list");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>The window; touch it only through <see cref="Ui"/>.</summary>
        public UsbConsoleMain Window { get; private set; }

        public UsbServiceRig Service { get; private set; }

        /// <summary>The status bar's text before the service was started.</summary>
        public string StatusAtStart { get; private set; }

        /// <summary>Whether the window's reconnect timer ran before the service was started.</summary>
        public bool RetryingAtStart { get; private set; }

        /// <summary>The status bar's text (on the window's thread).</summary>
        public string Status
        {
            get { return Find<ToolStripItem>("StatusLbl").Text; }
        }

        /// <summary>A file of tests/Console/data.</summary>
        public static string Data(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "data", name);
        }

        /// <summary>Runs code on the window's thread.</summary>
        public void Ui(Action action)
        {
            Window.Invoke(action);
        }

        public T Ui<T>(Func<T> function)
        {
            return (T)Window.Invoke(function);
        }

        /// <summary>
        /// A control or menu item of the window by name (on the window's thread). Controls on a
        /// tab page that is not shown are found too.
        /// </summary>
        public T Find<T>(string name) where T : class
        {
            object found = Window.Controls.Find(name, true).FirstOrDefault();
            if (found == null)
                found = Window.MainMenuStrip.Items.Find(name, true).FirstOrDefault();
            if (found == null)
                found = Field(name);
            Assert.True(found is T, name + " is no " + typeof(T).Name);
            return (T)found;
        }

        /// <summary>A field of the window (its state, dialogs and components), by name.</summary>
        public object Field(string name)
        {
            FieldInfo field = typeof(UsbConsoleMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Assert.True(field != null, "UsbConsoleMain has no field " + name);
            return field.GetValue(Window);
        }

        /// <summary>
        /// Clicks a button or menu item as a person would: it must be enabled and shown (a
        /// button's tab page selected first, see <see cref="ShowTab"/>).
        /// </summary>
        public void Click(string name)
        {
            Ui(() => ClickNow(name));
        }

        private void ClickNow(string name)
        {
            var item = Find<Component>(name);
            if (item is ToolStripItem)
            {
                Assert.True(((ToolStripItem)item).Enabled, name + " is disabled");
                ((ToolStripItem)item).PerformClick();
            }
            else
            {
                var button = (Button)item;
                Assert.True(button.CanSelect, name + " is disabled or not shown");
                button.PerformClick();
            }
        }

        /// <summary>Selects a tab page of the panel tabs; it must be shown.</summary>
        public void ShowTab(string name)
        {
            Ui(() =>
            {
                var tabs = Find<TabControl>("panelTabs");
                var page = Find<TabPage>(name);
                Assert.Contains(page, tabs.TabPages.Cast<TabPage>());
                tabs.SelectedTab = page;
            });
        }

        /// <summary>Selects a panel of the connected panel list, as a click on it does.</summary>
        public void SelectPanel(int panelId)
        {
            Ui(() =>
            {
                var list = Find<ListView>("connectedPanelList");
                var item = list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Weltezo.Branolia.UsbExpert.PanelInformation)i.Tag).PanelId == panelId);
                Assert.True(item != null, "No panel " + panelId + " in " + string.Join(", ", PanelNames()));
                list.SelectedItems.Clear();
                item.Selected = true;
            });
        }

        /// <summary>The information of a listed panel (null when not listed).</summary>
        public Weltezo.Branolia.UsbExpert.PanelInformation Panel(int panelId)
        {
            return Ui(() => Find<ListView>("connectedPanelList").Items.Cast<ListViewItem>().Select(i => (Weltezo.Branolia.UsbExpert.PanelInformation)i.Tag).FirstOrDefault(p => p.PanelId == panelId));
        }

        /// <summary>Plugs in a simulated panel of data/UsbPanels.txt and waits until the list holds it.</summary>
        public void Plug(string name, int panelId)
        {
            Service.Input(name + " plug");
            WaitUntil(() => Panel(panelId) != null, 30, name + " to be listed");
        }

        /// <summary>
        /// Unplugs a simulated panel and waits until the list holds none of the given ids (a panel
        /// given a new index comes back under another id).
        /// </summary>
        public void Unplug(string name, params int[] panelIds)
        {
            Service.Input(name + " unplug");
            WaitUntil(() => panelIds.All(id => Panel(id) == null), 30, name + " to leave the list");
        }

        /// <summary>The texts of the connected panel list.</summary>
        public string[] PanelNames()
        {
            return Ui(() => Find<ListView>("connectedPanelList").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        /// <summary>The items of a list box, as text.</summary>
        public string[] Lines(string listBox)
        {
            return Ui(() => Find<ListBox>(listBox).Items.Cast<object>().Select(i => i.ToString()).ToArray());
        }

        /// <summary>Waits for a condition checked on the window's thread; fails the test on timeout.</summary>
        public void WaitUntil(Func<bool> condition, int seconds, string what)
        {
            UsbServiceRig.WaitUntil(() => Ui(condition), seconds, what);
        }

        /// <summary>
        /// Runs an action on the window's thread that opens a modal dialog, answers the dialog
        /// with another (also on the window's thread) and waits until it has closed.
        /// </summary>
        public void Answer(Action opens, Action<Form> answer)
        {
            Window.BeginInvoke(opens);
            Form dialog = null;
            UsbServiceRig.WaitUntil(() => (dialog = Ui(OpenDialog)) != null, 20, "a dialog to open");
            Ui(() => answer(dialog));
            // Once the dialog is gone, a call on the window's thread waits for the rest of the
            // code that opened it.
            UsbServiceRig.WaitUntil(() => Ui(() => !dialog.Visible), 20, "the dialog to close");
            Ui(() => { });
        }

        /// <summary>
        /// Clicks a button or menu item that opens a file dialog and answers it as a person would:
        /// types the file name into it and presses Open/Save (<see cref="Answer"/>).
        /// </summary>
        public void ClickAndAnswer(string name, string fileName)
        {
            Answer(() => ClickNow(name), dialog =>
            {
                object fileDialog = Private(dialog, "owner");
                ((ComboBox)Private(fileDialog, "fileNameComboBox")).Text = fileName;
                ((Button)Private(fileDialog, "openSaveButton")).PerformClick();
            });
        }

        /// <summary>The dialog (file or colour dialog) the window shows, if any.</summary>
        private static Form OpenDialog()
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "DialogForm");
        }

        internal static object Private(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>
        /// Starts UsbExpertConsole.exe as a program of its own (same display and network) with a
        /// command line; with a "Panel Software" folder given, from a copy of the program's folder
        /// that holds it (the program reads it next to itself). Dispose ends it.
        /// </summary>
        public static ConsoleProgram StartProgram(string arguments, string panelSoftware = null)
        {
            return new ConsoleProgram(arguments, panelSoftware);
        }

        public sealed class ConsoleProgram : IDisposable
        {
            private readonly Process process;
            private readonly string copy;

            internal ConsoleProgram(string arguments, string panelSoftware)
            {
                string folder = Path.GetDirectoryName(typeof(UsbConsoleMain).Assembly.Location);
                if (panelSoftware != null)
                {
                    copy = Path.Combine(Path.GetTempPath(), "UsbConsole-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(Path.Combine(copy, "Panel Software"));
                    foreach (string file in Directory.GetFiles(folder).Where(f => f.EndsWith(".dll") || f.Contains(".exe")))
                        File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                    foreach (string file in Directory.GetFiles(panelSoftware))
                        File.Copy(file, Path.Combine(copy, "Panel Software", Path.GetFileName(file)));
                    folder = copy;
                }
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "UsbExpertConsole.exe") + "\" " + arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = folder,
                };
                process = Process.Start(start);
                process.OutputDataReceived += (sender, e) => { };
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public void Dispose()
            {
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
                process.Dispose();
                if (copy != null)
                    Directory.Delete(copy, true);
            }
        }

        public void Dispose()
        {
            try
            {
                if (Window != null && !closed.IsSet)
                {
                    Window.BeginInvoke(new Action(Window.Close));
                    closed.Wait(20000);
                }
            }
            finally
            {
                if (Service != null)
                    Service.Dispose();
            }
        }
    }
}
