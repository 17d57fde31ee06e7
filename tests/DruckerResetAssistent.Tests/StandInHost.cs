using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DruckerResetAssistent.Tests
{
    /// <summary>
    /// A new stand-in Windows folder as the working directory, with MainForm run in it as Program
    /// runs it. test.sh puts stubs/ first on PATH and points MONO_REGISTRY_PATH and HOME, so Mono's
    /// registry, at a temporary folder; the keys a test makes are removed afterwards.
    /// </summary>
    public sealed class StandInHost : IDisposable
    {
        public const string Print = @"SYSTEM\CurrentControlSet\Control\Print";
        public const string UserPrinterKeys = @"Software\Microsoft\Windows NT";
        public static readonly RegistryKey Machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public StandInHost()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
        }

        public void Write(string file, params string[] lines)
        {
            var path = Path.Combine(Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
        }

        public string Read(string file) => File.ReadAllText(Path.Combine(Folder, file));

        public static void AddKeys(RegistryKey root, params string[] keys)
        {
            foreach (var key in keys) root.CreateSubKey(key)!.Dispose();
        }

        public static bool HasKey(RegistryKey root, string key)
        {
            using var found = root.OpenSubKey(key);
            return found != null;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = Path.GetTempPath();
            Machine.DeleteSubKeyTree(Print, false);
            Registry.CurrentUser.DeleteSubKeyTree(UserPrinterKeys, false);
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Shows MainForm on the UI thread, waits for the diagnostics that Shown loads, then runs
        /// the test; a timer answers every confirmation with the button named by answer.
        /// </summary>
        public void RunForm(Action<FormDriver> test, string answer = "Yes")
        {
            Exception? failure = null;
            using var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try
                {
                    using var form = new MainForm();
                    using var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    timer.Tick += (s, e) => Answer(answer);
                    timer.Start();
                    var driver = new FormDriver(form);
                    form.Show();
                    driver.Pump(() => driver.Grid("gridProviders") != null);
                    test(driver);
                    form.Close();
                }
                catch (Exception ex) { failure = ex; }
                done.Set();
            });
            done.Wait();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Mono's WindowsFormsSynchronizationContext posts every continuation to the thread that
        // first used it, so all forms run on one STA thread that lives as long as the tests.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        // Closing the dialog changes OpenForms, so a copy is walked.
        private static void Answer(string answer)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                var button = Buttons(form).FirstOrDefault(b => b.Text == answer);
                if (button != null) { button.PerformClick(); return; }
            }
        }

        private static IEnumerable<Button> Buttons(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => c is Button b ? new[] { b } : Buttons(c));
    }

    /// <summary>Reaches MainForm's private controls by reflection.</summary>
    public sealed class FormDriver
    {
        private readonly MainForm _form;
        public FormDriver(MainForm form) { _form = form; }

        private T Control<T>(string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;

        public string Log => Control<TextBox>("txtLog").Text;
        public string Overview => Control<TextBox>("txtOverview").Text;
        public DataTable? Grid(string name) => Control<DataGridView>(name).DataSource as DataTable;
        public string[] Column(string grid, string column) =>
            Grid(grid)?.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray() ?? new string[0];
        public void Check(string name, bool value) => Control<CheckBox>(name).Checked = value;

        public void Pump(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Übersicht:\n" + Overview + "\nProtokoll:\n" + Log);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Press(string button) => Control<Button>(button).PerformClick();

        /// <summary>
        /// Clicks the button and returns the log it writes, once that holds lastLine and, where the
        /// handler reloads the diagnostics, once they are reloaded.
        /// </summary>
        public string Click(string button, string lastLine, bool reloads = true)
        {
            var start = Log.Length;
            var providers = Control<DataGridView>("gridProviders").DataSource;
            Press(button);
            Pump(() => Log.Substring(start).Contains(lastLine)
                       && (!reloads || !ReferenceEquals(Control<DataGridView>("gridProviders").DataSource, providers)));
            return Log.Substring(start);
        }
    }
}
