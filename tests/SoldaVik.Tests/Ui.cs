/*
 * Test helpers: run WinForms code on an STA thread while pumping its messages, host controls in a
 * shown form, reach private fields, and answer modal dialogs from a timer that ticks inside their
 * loops. App data goes to a temporary folder (Mono follows XDG_CONFIG_HOME) before any program
 * class reads it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace SoldaVik.Tests
{
    /// <summary>
    /// Kept apart from Ui, so that loading the module starts no UI thread: that thread would
    /// wait for the module's initializer while the initializer waited for it.
    /// </summary>
    internal static class TestFolder
    {
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "soldavik-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp);
        }
    }

    internal static class Ui
    {
        public static string Temp => TestFolder.Temp;
        public static string AppData => Path.Combine(Temp, "BriladexAI");

        /// <summary>Saves the stand-in key and picks OpenAI, as the settings form and sidebar do.</summary>
        public static void UseOpenAI()
        {
            Gen_SecureStore.SaveKey("sk-test");
            Gen_SecureStore.SaveModel("gpt-4o-mini");
            Gen_SecureStore.SaveProvider("OpenAI (Cloud)");
        }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the thread that first created it,
        /// so every test runs on this one STA thread, inside its message loop.
        /// </summary>
        private static readonly SynchronizationContext ui = StartUiThread();

        private static SynchronizationContext StartUiThread()
        {
            SynchronizationContext? context = null;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context!;
        }

        /// <summary>Runs body on the UI thread and waits for its task; open forms are disposed after.</summary>
        public static void Run(Func<Task> body)
        {
            var result = new TaskCompletionSource<bool>();
            ui.Post(async _ =>
            {
                try
                {
                    await body();
                    await Until(() => !Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible), "the dialogs to close: " + string.Join(", ", Application.OpenForms.Cast<Form>().Where(f => f.Modal).Select(f => f.GetType().Name + " " + f.Text)));
                    result.SetResult(true);
                }
                catch (Exception ex) { result.SetException(ex); }
                finally
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                }
            }, null);
            if (!result.Task.Wait(60000)) throw new TimeoutException("The test did not finish.");
            result.Task.GetAwaiter().GetResult();
        }

        public static async Task Until(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > 20000) throw new TimeoutException("Waited in vain for " + what);
                await Task.Delay(20);
            }
        }

        /// <summary>A shown form holding a TabControl, as Form1 hosts the job controls.</summary>
        public static TabControl Tabs()
        {
            var form = new Form { Size = new Size(1100, 750) };
            var tabs = new TabControl { Dock = DockStyle.Fill };
            form.Controls.Add(tabs);
            form.Show();
            return tabs;
        }

        public static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

        public static object? Call(object owner, string method, params object[] args) =>
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, args);

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The button captioned text, else the first whose caption holds it (any case).</summary>
        public static Button Button(Control root, string text) =>
            All(root).OfType<Button>().OrderBy(b => b.Text == text ? 0 : 1).First(b => b.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        public static ToolStripButton Tool(Control root, string text) =>
            All(root).OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripButton>()).OrderBy(b => b.Text == text ? 0 : 1).First(b => b.Text.Contains(text));

        public static string Page(string title, string body)
        {
            string path = Path.Combine(Temp, Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(path, $"<html><head><title>{title}</title></head><body>{body}</body></html>");
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Answers the next modal dialogs in order, one action each, and returns each dialog's
        /// text (a message box's message, else its title and labels) as it was answered. Mono
        /// can run an answer while ShowDialog is still setting up, and then drops it, so an
        /// answer is repeated while its dialog stays on top.
        /// </summary>
        public static List<string> Answer(params Action<Form>[] answers)
        {
            var texts = new List<string>();
            var queue = new Queue<Action<Form>>(answers);
            var answered = new Dictionary<Form, (Action<Form> Answer, Stopwatch Since)>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (form == null)
                {
                    if (queue.Count == 0) timer.Stop();
                    return;
                }
                if (answered.TryGetValue(form, out var last))
                {
                    if (last.Since.ElapsedMilliseconds < 500) return;
                    last.Since.Restart();
                }
                else if (queue.Count > 0)
                {
                    texts.Add(form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string
                        ?? string.Join("\n", new[] { form.Text }.Concat(All(form).OfType<Label>().Select(l => l.Text))));
                    answered[form] = last = (queue.Dequeue(), Stopwatch.StartNew());
                }
                else return;
                // Posted, so that a dialog opened by this answer is answered by a later tick.
                form.BeginInvoke(new Action(() => last.Answer(form)));
            };
            timer.Start();
            return texts;
        }

        public static readonly Action<Form> Ok = form => Button(form, "OK").PerformClick();

        /// <summary>Types into the dialog's text boxes in order, then presses its OK-result or named button.</summary>
        public static Action<Form> Submit(string button, params string[] texts) => form =>
        {
            var boxes = All(form).OfType<TextBox>().ToList();
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            Button(form, button).PerformClick();
        };

        /// <summary>Answers a Save or Open file dialog with a path.</summary>
        public static Action<Form> FileName(string path) => form =>
        {
            All(form).OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
            All(form).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        };
    }
}
