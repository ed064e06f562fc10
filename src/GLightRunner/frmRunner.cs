namespace GLightRunner
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using GLight;

    /// <summary>
    /// The helper that applies the settings of settings.xml next to the executable. Its window is
    /// never shown, but its handle is created so the settings program and the starter find it by
    /// its title.
    /// </summary>
    public class frmRunner : System.Windows.Forms.Form
    {
        private Timer tmrUpdate;
        private static Sensors.HTCLightSensor LSensor = null;

        [DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetOnPowerBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetOnBatteryBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll")]
        private static extern int HTCUtilSetOnPowerBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll")]
        private static extern int HTCUtilSetOnBatteryBrightnessLevel(ref int pValue);

        [DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetBacklightMinBrightness(ref int pValue);

        [DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetBacklightMaxBrightness(ref int pValue);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern void SystemIdleTimerReset();

        /// <summary>
        /// The settings, as frmMain.SaveOptions writes them. Until a settings.xml is read the helper
        /// is disabled and leaves the backlight alone.
        /// </summary>
        private static string[] Between         = new string[0];
        private static string[] ExceptionNames  = new string[0];
        private static string[] ExceptionLevels = new string[0];
        private static int UpdateInterval = 2000;
        private static bool isEnabled     = false;

        private static string StartupPath
        {
            get {
                return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            }
        }

        public frmRunner()
        {
            this.Text = "G-Light Runner";
            frmRunner.LSensor = new Sensors.HTCLightSensor();
            frmRunner.LoadOptions();
            this.tmrUpdate          = new Timer();
            this.tmrUpdate.Interval = frmRunner.UpdateInterval;
            this.tmrUpdate.Tick    += new EventHandler(this.tmrUpdate_Tick);
            this.tmrUpdate.Enabled  = true;
            this.CreateHandle();
        }

        /// <summary>
        /// Empty entries of the '|'-separated lists are skipped where they are used.
        /// </summary>
        private static void LoadOptions()
        {
            if (File.Exists(frmRunner.StartupPath + "\\settings.xml"))
            {
                XmlTextReader xml = new XmlTextReader(frmRunner.StartupPath + "\\settings.xml");
                xml.XmlResolver = null;
                try
                {
                    while (xml.Read() == true)
                    {
                        if (xml.Name == "Values")
                            frmRunner.Between = xml.ReadString().Split('|');
                        if (xml.Name == "UpdateInterval")
                            frmRunner.UpdateInterval = Convert.ToInt32(xml.ReadString());
                        if (xml.Name == "Enabled")
                            frmRunner.isEnabled = Convert.ToBoolean(xml.ReadString());
                        if (xml.Name == "ExceptionNames")
                            frmRunner.ExceptionNames = xml.ReadString().Split('|');
                        if (xml.Name == "ExceptionLevels")
                            frmRunner.ExceptionLevels = xml.ReadString().Split('|');
                    }
                }
                finally
                {
                    xml.Close();
                }
            }
        }

        /// <summary>
        /// Takes new settings when the settings program has left the reload marker, then sets the
        /// level whose range holds the reading, changed by the option of a matching exception.
        /// </summary>
        private void tmrUpdate_Tick(object sender, EventArgs e)
        {
            if (File.Exists(frmRunner.StartupPath + "\\reload"))
            {
                File.Delete(frmRunner.StartupPath + "\\reload");
                frmRunner.LoadOptions();
                this.tmrUpdate.Interval = frmRunner.UpdateInterval;
            }
            if (frmRunner.isEnabled == false)
                return;

            double lumens = frmRunner.LSensor.GetLumens();
            int level     = -1;
            for (int i = 0; i < frmRunner.Between.Length && level == -1; i++)
            {
                if (frmRunner.Between[i].Length > 0)
                {
                    string[] between = frmRunner.Between[i].Split(',');
                    if (Convert.ToInt32(between[0]) <= lumens && lumens <= Convert.ToInt32(between[1]))
                        level = i;
                }
            }
            bool isAC = frmMain.IsACDC();
            if (level == -1)
            {
                if (isAC == true)
                    HTCUtilGetOnPowerBrightnessLevel(ref level);
                else
                    HTCUtilGetOnBatteryBrightnessLevel(ref level);
            }

            // The option is encoded as frmExecption writes it: a number, "iN" or "dN", and a
            // trailing "a" that keeps the backlight on.
            string option = frmRunner.ExceptionOption();
            if (option != null && option.EndsWith("a"))
            {
                SystemIdleTimerReset();
                option = option.Substring(0, option.Length - 1);
            }
            if (option != null && option.Length > 0)
            {
                int min = 0;
                int max = 0;
                HTCUtilGetBacklightMinBrightness(ref min);
                HTCUtilGetBacklightMaxBrightness(ref max);
                if (option.StartsWith("i"))
                    level = Math.Min(level + Convert.ToInt32(option.Substring(1)), max);
                else if (option.StartsWith("d"))
                    level = Math.Max(level - Convert.ToInt32(option.Substring(1)), min);
                else
                    level = Convert.ToInt32(option);
            }

            if (isAC == true)
                HTCUtilSetOnPowerBrightnessLevel(ref level);
            else
                HTCUtilSetOnBatteryBrightnessLevel(ref level);
        }

        /// <summary>
        /// The option of the exception named by the foreground window's title or by the file name
        /// of its process, or null. Under Mono the process's main module is the runtime, so every
        /// module's file name counts, the program's own among them.
        /// </summary>
        private static string ExceptionOption()
        {
            IntPtr window       = GetForegroundWindow();
            StringBuilder title = new StringBuilder(256);
            GetWindowText(window, title, title.Capacity);
            int processId       = 0;
            GetWindowThreadProcessId(window, out processId);
            ArrayList fileNames = new ArrayList();
            try
            {
                foreach (ProcessModule module in Process.GetProcessById(processId).Modules)
                    fileNames.Add(module.ModuleName);
            }
            catch { }

            for (int i = 0; i < frmRunner.ExceptionNames.Length && i < frmRunner.ExceptionLevels.Length; i++)
            {
                string name = frmRunner.ExceptionNames[i];
                if (name.Length > 0 && (name == title.ToString() || fileNames.Contains(name)))
                    return frmRunner.ExceptionLevels[i];
            }
            return null;
        }
    }
}
