using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GLight.Tests
{
    /// <summary>
    /// Each test gets a device folder of its own (DEVICE_DIR, read by the stand-ins) and runs beside
    /// the programs in tests/bin. It leaves no settings.xml, reload marker, helper process or
    /// changed frmMain option behind.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        protected static readonly string Dir = Path.GetDirectoryName(typeof(frmMain).Assembly.Location);
        protected readonly string Device = Path.Combine(Path.GetTempPath(), "glight-device-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<FieldInfo, object> options = new Dictionary<FieldInfo, object>();

        protected Harness()
        {
            Directory.CreateDirectory(this.Device);
            Environment.SetEnvironmentVariable("DEVICE_DIR", this.Device);
            foreach (FieldInfo field in typeof(frmMain).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                this.options[field] = Copy(field.GetValue(null));
            Clean();
        }

        public void Dispose()
        {
            KillRunners();
            Clean();
            IDisposable sensor = Static(typeof(frmMain), "LSensor") as IDisposable;
            if (sensor != null)
                sensor.Dispose();
            foreach (KeyValuePair<FieldInfo, object> option in this.options)
                option.Key.SetValue(null, Copy(option.Value));
            Directory.Delete(this.Device, true);
        }

        private static object Copy(object value)
        {
            Array array = value as Array;
            return array != null ? array.Clone() : value;
        }

        private static void Clean()
        {
            File.Delete(Path.Combine(Dir, "settings.xml"));
            File.Delete(Path.Combine(Dir, "reload"));
        }

        protected void Set(string name, int value)
        {
            File.WriteAllText(Path.Combine(this.Device, name), value + "\n");
        }

        protected int Get(string name)
        {
            string path = Path.Combine(this.Device, name);
            int value;
            return File.Exists(path) && int.TryParse(File.ReadAllText(path), out value) ? value : -1;
        }

        protected static void WriteSettings(string xml)
        {
            File.WriteAllText(Path.Combine(Dir, "settings.xml"), "<GLight>" + xml + "</GLight>");
        }

        /// <summary>
        /// Mono keeps a message queue a thread, so the forms of a test live on a thread of its own.
        /// Its last DoEvents sends the X server what the disposed windows still owe it.
        /// </summary>
        protected static void OnUiThread(Action body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { body(); Application.DoEvents(); }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs the action and closes the first message box it raises; returns its text, or null.
        /// </summary>
        protected static string MessageOf(Action action)
        {
            string text = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) =>
            {
                foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
                {
                    if (form.GetType().Name == "MessageBoxForm" && text == null)
                    {
                        text = (string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                        form.Close();
                    }
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return text;
        }

        /// <summary>
        /// A window titled as the helper's, so that the programs start no helper.
        /// </summary>
        protected static Form RunnerWindow()
        {
            Form window = new Form();
            window.Text = "G-Light Runner";
            Assert.NotEqual(IntPtr.Zero, window.Handle);
            return window;
        }

        protected static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        protected static void Click(object target, string handler)
        {
            Call(target, handler, null, EventArgs.Empty);
        }

        protected static T Control<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        protected static object Static(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        protected static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        /// <summary>
        /// Whether the condition comes true within five seconds.
        /// </summary>
        protected static bool Until(Func<bool> condition)
        {
            for (int tries = 0; tries < 50 && !condition(); tries++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// The helper processes running on this machine, waiting up to five seconds for count of them.
        /// </summary>
        protected static List<int> Runners(int count)
        {
            List<int> found = null;
            Until(() => (found = ScanRunners()).Count == count);
            return found;
        }

        /// <summary>
        /// Starts a program of tests/bin with Mono, in this test's device.
        /// </summary>
        protected static Process Start(string program)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, program) + "\"");
            info.UseShellExecute  = false;
            return Process.Start(info);
        }

        private static List<int> ScanRunners()
        {
            List<int> found = new List<int>();
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(proc), out pid) && pid != Process.GetCurrentProcess().Id)
                {
                    try
                    {
                        if (File.ReadAllText(Path.Combine(proc, "cmdline")).Split('\0').Any(arg => arg.EndsWith("GLightRunner.exe")))
                            found.Add(pid);
                    }
                    catch (IOException) { }
                }
            }
            return found;
        }

        protected static void KillRunners()
        {
            foreach (int pid in ScanRunners())
            {
                try { Process.GetProcessById(pid).Kill(); }
                catch (ArgumentException) { }
            }
        }
    }
}
