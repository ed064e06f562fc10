/*
 * Provides the settings screen for a light-sensor backlight tool. For each backlight level it
 * stores a sensor range as a "lower,upper" string in Between, indexed by level. It also keeps
 * per-program exceptions and launches a separate runner executable. Static fields hold the
 * settings: LoadOptions fills them from settings.xml beside the assembly, the constructor copies
 * them into the controls, and mnuSave_Click copies them back before SaveOptions writes the file.
 * Editing a range goes through nmrChanged, which realigns neighbouring levels. A timer shows an
 * averaged sensor reading and the current brightness, and the exception dialog reports edits back
 * through ExceptionClose.
 */
namespace GLight
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using System.IO;
    using System.Xml;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Diagnostics;

    public class frmMain : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private MainMenu mnuMain;
        private MenuItem mnuExit;
        private MenuItem mnuSave;
        private Label label1;
        /// <summary>
        /// Selects which backlight level's range nmrLower and nmrUpper show and edit; its value is
        /// used directly as an index into Between.
        /// </summary>
        private NumericUpDown nmrBLLevels;
        private Label lblCurLS;
        private Label label3;
        private Label label2;
        private NumericUpDown nmrUpper;
        private NumericUpDown nmrLower;
        private Label label4;
        private NumericUpDown nmrUpdateInterval;
        private CheckBox chkEnabled;
        private Label label5;
        private NumericUpDown nmrStartupDelay;
        private Label label6;
        private Label label7;
        private TabControl tabControl1;
        private TabPage tabSettings;
        private ColumnHeader clmProgram;
        private ColumnHeader clmBacklight;
        private Button cmdDelete;
        private Button cmdNew;
        private ListView lstExceptions;
        private TabPage tabExceptions;
        private TabPage tabAbout;
        private LinkLabel lblAbout;
        private Timer tmrUpdate;
        private Label lblCurBL;
        private Label label8;
        private Button cmdEdit;
        private PictureBox pictLogo;
        /// <summary>
        /// Created in the constructor and disposed in frmMain_Closing; tmrUpdate_Tick checks it for
        /// null before reading.
        /// </summary>
        private static Sensors.HTCLightSensor LSensor = null;

        private static IntPtr myHandle = IntPtr.Zero;

        /// <summary>
        /// Each HTCUtil call writes its result into the ref argument. Callers here ignore the int
        /// return value and pre-set the argument instead, as the constructor does with -1, to tell
        /// whether a value came back.
        /// </summary>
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

        /// <summary>
        /// A nonzero return means success; IsACDC treats zero as failure. The length argument must
        /// be the managed size of PowerStatus.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "GetSystemPowerStatusEx2", SetLastError = true)]
        private static extern int GetSystemPowerStatus(ref PowerStatus powerStatus, int length, bool update);

        /// <summary>
        /// A zero class pointer makes the lookup match on window title alone.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(IntPtr wClass, string title);

        /// <summary>
        /// Index is the backlight level. Each entry is "lower,upper" of sensor readings for that
        /// level, "-1,-1" marks a level as unused, and an empty string means the loaded file had no
        /// entry there. For example, index 3 "21,40" pairs level 3 with readings 21 to 40.
        /// </summary>
        private static string[] Between =     new string[] { "-1,-1", "0,1", "2,20", "21,40", "41,80", "81,120", "121,200", "201,300", "301,400", "401,600", "601,1000" };
        /// <summary>
        /// Parallel to ExceptionLevels: the same index gives a program name and the text shown in
        /// its Options column.
        /// </summary>
        private static string[] ExceptionNames  = new string[] { "TomTom Navigator" };
        private static string[] ExceptionLevels = new string[] { "10"};
        /// <summary>
        /// Stored in settings and shown in nmrUpdateInterval in milliseconds; the form's own
        /// tmrUpdate keeps its designer interval and does not read this value.
        /// </summary>
        private static int UpdateInterval = 2000;
        private static bool isEnabled     = true;
        private static int  StartupDelay   = 1;

        /// <summary>
        /// This is the directory of the calling assembly's Location. Both the settings file and the
        /// helper executable are resolved against it, not against the current directory.
        /// </summary>
        private static string StartupPath
        {
            get { 
                return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            }
        }

        /// <summary>
        /// Set while nmrBLLevels_ValueChanged loads a pair into the two boxes, so their
        /// ValueChanged handlers return early. Without it, setting the lower box would run
        /// nmrChanged with the old upper value and write a mixed pair back into Between.
        /// </summary>
        private static bool DontChange = false;
        /// <summary>
        /// Read from and written to settings.xml, but no control on this form shows it.
        /// </summary>
        private static bool DebugIt    = false;

        /// <summary>
        /// -1 means no list item is selected. It is set by list selection and reset after Delete,
        /// New and ExceptionClose; CurExName and CurExOptions cache that item's texts for the edit
        /// dialog.
        /// </summary>
        private int    CurExIndex = -1;
        private string CurExName = "";
        private string CurExOptions = "";

        /// <summary>
        /// Runs in a fixed order: start the runner if it is absent, load settings, then query the
        /// device. A failed sensor creation or a min or max query that leaves -1 marks the device
        /// as unsupported.
        /// </summary>
        public frmMain()
        {
            this.InitializeComponent();
            this.StartRunner();
            frmMain.LoadOptions();
            bool doExit = false;
            try
            {
                // Created inside the try so that a failing sensor constructor counts as an
                // unsupported device.
                frmMain.LSensor    = new Sensors.HTCLightSensor();
                int brightLevel    = -1;
                HTCUtilGetBacklightMinBrightness(ref brightLevel);
                if (brightLevel > -1)
                    this.nmrBLLevels.Minimum = brightLevel;
                else
                    doExit = true;

                brightLevel = -1;
                HTCUtilGetBacklightMaxBrightness(ref brightLevel);
                               
                if (brightLevel > -1)
                    this.nmrBLLevels.Maximum = brightLevel;
                else
                    doExit = true;
            }
            catch
            {
                doExit = true;
            }
            // Close disposes the form, so the constructor stops there.
            if (doExit == true)
            {
                MessageBox.Show("Your device isn't supported!");
                this.Close();
                return;
            }
            // Only reached on a supported device; copies the loaded static settings into the
            // controls.
            this.nmrUpdateInterval.Value = frmMain.UpdateInterval;
            this.nmrStartupDelay.Value = frmMain.StartupDelay;
            this.nmrBLLevels.Value = this.nmrBLLevels.Minimum;
            // Setting Value raises ValueChanged only when the value actually changes, so the
            // handler is called directly to make sure the first level's range is loaded into the
            // boxes.
            this.nmrBLLevels_ValueChanged(new Object(), new EventArgs());
            this.chkEnabled.Checked = frmMain.isEnabled;
            this.lstExceptions.Items.Clear();
            for (int i = 0; i < frmMain.ExceptionNames.Length; i++)
            {
                if (frmMain.ExceptionNames[i] != null && frmMain.ExceptionNames[i].Length > 0)
                {
                    // Reads ExceptionLevels at the same index, so that array must be at least as
                    // long as ExceptionNames; null or empty names, such as the one left by a
                    // trailing '|', are skipped.
                    string[] itemString = new string[2] { frmMain.ExceptionNames[i], frmMain.ExceptionLevels[i] };
                    ListViewItem item   = new ListViewItem(itemString);
                    this.lstExceptions.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Loads the selected level's pair into the boxes, for example level 4 "41,80" gives lower
        /// 41 and upper 80. Entries without a comma are skipped, so the boxes keep the previous
        /// level's numbers. Afterwards nmrLower_ValueChanged runs once with the guard cleared,
        /// which applies the -1 pairing and calls nmrChanged to rewrite Between[level] and realign
        /// the neighbours.
        /// </summary>
        private void nmrBLLevels_ValueChanged(object sender, EventArgs e)
        {
            int level = Convert.ToInt32(this.nmrBLLevels.Value);
            // Comparing against the string with commas removed is a test for whether the entry
            // contains a comma.
            if (frmMain.Between[level] != null && frmMain.Between[level].Length > 0 && frmMain.Between[level].Replace(",", "") != frmMain.Between[level])
            {
                string[] between = frmMain.Between[level].Split(',');

                frmMain.DontChange = true;

                this.nmrLower.Value = Convert.ToDecimal(between[0]);
                this.nmrUpper.Value = Convert.ToDecimal(between[1]);

                frmMain.DontChange = false;
                this.nmrLower_ValueChanged(new Object(), new EventArgs());
            }
        }

        /// <summary>
        /// A -1 in either box marks the level unused, so the other box is forced to -1 too. Setting
        /// nmrUpper here raises its own handler, which calls nmrChanged before this call does.
        /// </summary>
        private void nmrLower_ValueChanged(object sender, EventArgs e)
        {
            if (frmMain.DontChange == true)
                return;
            if (this.nmrLower.Value == -1 && this.nmrUpper.Value != -1)
                this.nmrUpper.Value = -1;
            this.nmrChanged();
        }

        private void nmrUpper_ValueChanged(object sender, EventArgs e)
        {
            if (frmMain.DontChange == true)
                return;
            if (this.nmrUpper.Value == -1 && this.nmrLower.Value != -1)
                this.nmrLower.Value = -1;
            this.nmrChanged();
        }

        private void cmdDelete_Click(object sender, EventArgs e)
        {
            // Uses the index cached at the last activation, not the list's current focus.
            if (this.CurExIndex < 0 || this.CurExIndex >= this.lstExceptions.Items.Count || this.lstExceptions.Items[this.CurExIndex] == null)
                MessageBox.Show("Please select an item!");
            else
            {
                this.lstExceptions.Items.RemoveAt(this.CurExIndex);
                this.CurExIndex = -1;
            }
        }

        /// <summary>
        /// Passing id -1 and empty texts tells the dialog this is a new entry; ExceptionClose then
        /// appends it.
        /// </summary>
        private void cmdNew_Click(object sender, EventArgs e)
        {
            this.CurExIndex = -1;
            frmExecption f = new frmExecption();
            // The dialog receives the device's level range so it can offer only valid backlight
            // levels.
            f.MyMother(this, (int)this.nmrBLLevels.Minimum, (int)this.nmrBLLevels.Maximum, -1, "", "");
            f.Show();
        }

        /// <summary>
        /// Caches the focused item's index and texts. When nothing has focus, item.Index throws and
        /// the empty catch leaves the cached values unchanged.
        /// </summary>
        private void lstExceptions_ItemActivate(object sender, EventArgs e)
        {
            try
            {
                ListViewItem item = this.lstExceptions.FocusedItem;
                int itemIndex     = item.Index;
                this.CurExIndex    = itemIndex;
                if (this.CurExIndex != -1 && this.CurExIndex < this.lstExceptions.Items.Count && this.lstExceptions.Items[itemIndex] != null)
                {
                    this.CurExName    = this.lstExceptions.Items[itemIndex].Text;
                    // SubItems[1] is the Options column.
                    this.CurExOptions = this.lstExceptions.Items[itemIndex].SubItems[1].Text;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reuses the activation handler so that a plain selection also updates the cached index
        /// and texts.
        /// </summary>
        private void lstExceptions_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (this.lstExceptions.FocusedItem != null)
                    this.lstExceptions_ItemActivate(new Object(), new EventArgs());
            }
            catch { }
        }

        /// <summary>
        /// Opens a fixed web address through the shell's default handler; the logo's click is wired
        /// here as well.
        /// </summary>
        private void lblAbout_Click(object sender, EventArgs e)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.UseShellExecute  = true;
            info.FileName         = "http://www.author-site.example/?s=donations";

            Process.Start(info);
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            this.Close();
            Application.Exit();
        }

        /// <summary>
        /// When settings.xml is missing, the static defaults stay in place. A malformed number or
        /// boolean throws out of this method, and finally closes the reader in every case.
        /// </summary>
        private static void LoadOptions()
        {
            if (File.Exists(frmMain.StartupPath + "\\settings.xml"))
            {
                XmlTextReader xml = new XmlTextReader(frmMain.StartupPath + "\\settings.xml");
                // With no resolver, no external DTD or entity is fetched while the file is read.
                xml.XmlResolver = null;
                try
                {
                    while (xml.Read() == true)
                    {
                        if (xml.Name == "Values")
                        {
                            // Pieces map to levels by position, so "-1,-1|0,1|" gives level 0
                            // "-1,-1" and level 1 "0,1". The empty piece after the trailing '|'
                            // and every level past the last piece stay empty.
                            string[] values = xml.ReadString().Split('|');
                            for (int i = 0; i < frmMain.Between.Length; i++)
                                frmMain.Between[i]  = "";
                            for (int i = 0; i < values.Length; i++)
                            {
                                if (values[i] != null && values[i].Length > 0)
                                    frmMain.Between[i]  = values[i];
                            }
                        }

                        if (xml.Name == "UpdateInterval")
                            frmMain.UpdateInterval = Convert.ToInt32(xml.ReadString());
                        if (xml.Name == "Enabled")
                            frmMain.isEnabled = Convert.ToBoolean(xml.ReadString());
                        if (xml.Name == "StartupDelay")
                            frmMain.StartupDelay = Convert.ToInt32(xml.ReadString());
                        if (xml.Name == "Debug")
                            frmMain.DebugIt = Convert.ToBoolean(xml.ReadString());
                        if (xml.Name == "ExceptionNames")
                        {
                            string[] exs = xml.ReadString().Split('|');
                            // The array is replaced with one sized to the piece count; empty
                            // pieces, including the one after the trailing '|', stay null and are
                            // skipped by later loops.
                            frmMain.ExceptionNames = new string[exs.Length];
                            for (int i = 0; i < exs.Length; i++)
                            {
                                if (exs[i] != null && exs[i].Length > 0)
                                    frmMain.ExceptionNames[i] = exs[i];
                            }
                        }
                        if (xml.Name == "ExceptionLevels")
                        {
                            string[] lvls = xml.ReadString().Split('|');
                            frmMain.ExceptionLevels = new string[lvls.Length];
                            for (int i = 0; i < lvls.Length; i++)
                            {
                                if (lvls[i] != null && lvls[i].Length > 0)
                                    frmMain.ExceptionLevels[i] = lvls[i];
                            }
                        }
                    }
                }
                finally
                {
                    xml.Close();
                }
            }
        }

        /// <summary>
        /// Writes one GLight root holding each setting as a child element, overwriting any existing
        /// file. Lists are joined with a trailing '|', for example names {"A","B"} become "A|B|". A
        /// level is written only when the name at the same index is non-empty, which keeps both
        /// lists aligned.
        /// </summary>
        private static void SaveOptions()
        {
            XmlWriterSettings settings   = new XmlWriterSettings();
            settings.Indent              = true;
            settings.IndentChars         = "   ";
            settings.ConformanceLevel    = ConformanceLevel.Auto;
            XmlWriter xml                = XmlWriter.Create(frmMain.StartupPath + "\\settings.xml", settings);

            xml.WriteStartElement("GLight");
            xml.WriteElementString("Enabled", Convert.ToString(frmMain.isEnabled));
            xml.WriteElementString("UpdateInterval", Convert.ToString(frmMain.UpdateInterval));
            xml.WriteElementString("StartupDelay", Convert.ToString(frmMain.StartupDelay));
            xml.WriteElementString("Debug", Convert.ToString(frmMain.DebugIt));
            string list = "";
            for (int i = 0; i < frmMain.ExceptionNames.Length; i++)
            {
                if (frmMain.ExceptionNames[i] != null && frmMain.ExceptionNames[i].Length > 0)
                    list += frmMain.ExceptionNames[i] + "|";
            }
            xml.WriteElementString("ExceptionNames", list);
            list = "";           
            for (int i = 0; i < frmMain.ExceptionLevels.Length; i++)
            {
                if (frmMain.ExceptionNames[i] != null && frmMain.ExceptionNames[i].Length > 0)
                    list += frmMain.ExceptionLevels[i] + "|";
            }
            xml.WriteElementString("ExceptionLevels", list);
            list = "";
            for (int i = 0; i < frmMain.Between.Length; i++)
            {
                if (frmMain.Between[i] != null && frmMain.Between[i].Length > 0)
                {
                    // Any entry containing "-1", for example "-1,30", is normalised to "-1,-1"
                    // both in memory and in the file; empty entries are not written.
                    if (frmMain.Between[i].Replace("-1", "") != frmMain.Between[i])
                        frmMain.Between[i] = "-1,-1";
                    list += frmMain.Between[i] + "|";
                }
            }
            xml.WriteElementString("Values", list);
            
            xml.WriteEndElement();
            xml.Close();
        }

        /// <summary>
        /// Shows the mean of six sensor readings to two decimals, plus the brightness level for the
        /// current power source. For example, readings summing to 300 display "50.00".
        /// </summary>
        private void tmrUpdate_Tick(object sender, EventArgs e)
        {
            if (frmMain.LSensor != null)
            {
                double lumens = 0;
                for (int i = 1; i <= 6; i++)
                    lumens += frmMain.LSensor.GetLumens();
                lumens       = lumens / 6;
                this.lblCurLS.Text = lumens.ToString("0.00");
            }
            int level   = 0;
            // IsACDC also returns false when the status call fails, so the battery level is shown
            // in that case.
            if (IsACDC() == true)
                HTCUtilGetOnPowerBrightnessLevel(ref level);
            else
                HTCUtilGetOnBatteryBrightnessLevel(ref level);
            this.lblCurBL.Text = level.ToString();
        }

        public enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 255
        }

        /// <summary>
        /// Passed by reference to the native status call with its managed size as the length, so
        /// field order and sizes must match the native structure; reordering or resizing a field
        /// would misplace every later value.
        /// </summary>
        public struct PowerStatus
        {
            public ACLineStatus ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte Reserved1;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
            public byte Reserved2;
            public byte BackupBatteryFlag;
            public byte BackupBatteryLifePercent;
            public byte Reserved3;
            public int BackupBatteryLifeTime;
            public int BackupBatteryFullLifeTime;
            public int BatteryVoltage;
            public int BatteryCurrent;
            public int BatteryAverageCurrent;
            public int BatteryAverageInterval;
            public int BatterymAHourConsumed;
            public int BatteryTemperature;
            public int BackupBatteryVoltage;
            public byte BatteryChemistry;
        }

        /// <summary>
        /// Returns true only when the status call succeeds and reports the AC line as Online;
        /// Offline, Unknown and a failed call all give false.
        /// </summary>
        public static bool IsACDC()
        {
            PowerStatus status = new PowerStatus();

            int result         = GetSystemPowerStatus(ref status, Marshal.SizeOf(status), true);
            if (!result.Equals(0))
            {
                if (status.ACLineStatus == ACLineStatus.Online)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Saves the current pair for the selected level, then pushes the change outward so
        /// adjacent levels stay contiguous. Unused levels (any -1) are passed over. Each lower
        /// level's upper bound becomes the next used level's lower bound minus one. Each higher
        /// level's lower bound becomes the previous used level's upper bound plus one. For
        /// example, setting level 3 to "21,50" turns level 4 "41,80" into "51,80" and keeps level
        /// 2 at "2,20".
        /// </summary>
        private void nmrChanged()
        {
            if (frmMain.DontChange == true)
                return;

            int level                  = Convert.ToInt32(this.nmrBLLevels.Value);
            // Rebuilt from the box values, for example "21,50".
            frmMain.Between[level] = Convert.ToString(this.nmrLower.Value) + "," + 
                                       Convert.ToString(this.nmrUpper.Value);

            // Walking downward from the edited level. Each step compares against the nearest used
            // entry above it, which up to the edited level has already been adjusted in this pass.
            for (int i = level - 1; i >= this.nmrBLLevels.Minimum; i--)
            {
                if (frmMain.Between[i] != null && frmMain.Between[i].Length > 0 && frmMain.Between[i].Replace(",", "") != frmMain.Between[i])
                {
                    string[] bounds = frmMain.Between[i].Split(',');
                    int neighbour   = i + 1;
                    // Skips past neighbours containing "-1" (unused levels) to find the nearest
                    // used level above; the scan stops at the control's Maximum.
                    while (neighbour < this.nmrBLLevels.Maximum && frmMain.Between[neighbour] != null && frmMain.Between[neighbour].Replace("-1", "") != frmMain.Between[neighbour])
                        neighbour++;
                    // The neighbour is used only when it is a comma pair with no -1 in it;
                    // otherwise this level is left unchanged.
                    if (frmMain.Between[neighbour] != null && frmMain.Between[neighbour].Length > 0 && frmMain.Between[neighbour].Replace(",", "") != frmMain.Between[neighbour] && frmMain.Between[neighbour].Replace("-1", "") == frmMain.Between[neighbour])
                    {
                        string[] neighbourBounds = frmMain.Between[neighbour].Split(',');

                        int upper      = Convert.ToInt32(bounds[1]);
                        int lower      = Convert.ToInt32(bounds[0]);

                        int neighbourLower = Convert.ToInt32(neighbourBounds[0]);

                        // Each lower level ends just below its neighbour: a neighbour starting at
                        // 51 gives upper 50.
                        if (upper != (neighbourLower - 1))
                            upper = (neighbourLower - 1);

                        // If either bound is -1 the level becomes "-1,-1". A neighbour starting at
                        // 0 gives upper -1, so the level is marked unused. Otherwise lower is kept
                        // below upper: "14,20" against a neighbour starting at 15 becomes "13,14".
                        if (lower != -1 && upper != -1)
                        {
                            if (lower >= upper)
                                lower = upper - 1;
                        }
                        else
                        {
                            lower = -1;
                            upper = -1;
                        }
                        frmMain.Between[i] = Convert.ToString(lower) + "," + Convert.ToString(upper);
                    }
                }
            }

            // The same walk runs upward, each level following the nearest used one below it.
            for (int i = level + 1; i <= this.nmrBLLevels.Maximum; i++)
            {
                if (frmMain.Between[i] != null && frmMain.Between[i].Length > 0 && frmMain.Between[i].Replace(",", "") != frmMain.Between[i])
                {
                    string[] bounds = frmMain.Between[i].Split(',');
                    int neighbour   = i - 1;
                    while (neighbour > this.nmrBLLevels.Minimum && frmMain.Between[neighbour] != null && frmMain.Between[neighbour].Replace("-1", "") != frmMain.Between[neighbour])
                        neighbour--;
                    if (frmMain.Between[neighbour] != null && frmMain.Between[neighbour].Length > 0 && frmMain.Between[neighbour].Replace(",", "") != frmMain.Between[neighbour] && frmMain.Between[neighbour].Replace("-1", "") == frmMain.Between[neighbour])
                    {
                        string[] neighbourBounds = frmMain.Between[neighbour].Split(',');

                        int upper      = Convert.ToInt32(bounds[1]);
                        int lower      = Convert.ToInt32(bounds[0]);

                        int neighbourUpper = Convert.ToInt32(neighbourBounds[1]);

                        // Each higher level starts just above its neighbour: a neighbour ending at
                        // 50 turns "41,45" into lower 51, and upper is then raised to 52.
                        if (lower != (neighbourUpper + 1))
                            lower = (neighbourUpper + 1);

                        if (lower != -1 && upper != -1)
                        {
                            if (upper <= lower)
                                upper = lower + 1;
                        }
                        else
                        {
                            lower = -1;
                            upper = -1;
                        }

                        frmMain.Between[i] = Convert.ToString(lower) + "," + Convert.ToString(upper);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the sensor and exits the application only while the sensor exists; clearing the
        /// field keeps a second Closing from disposing it again.
        /// </summary>
        private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (frmMain.LSensor != null)
            {
                frmMain.LSensor.Dispose();
                frmMain.LSensor = null;
                Application.Exit();
            }
        }

        /// <summary>
        /// Copies the controls into the static settings, saves them, writes the reload file and
        /// starts the runner if no runner window is found.
        /// </summary>
        private void mnuSave_Click(object sender, EventArgs e)
        {
            frmMain.isEnabled       = this.chkEnabled.Checked;
            frmMain.UpdateInterval  = (int)this.nmrUpdateInterval.Value;
            frmMain.StartupDelay    = (int)this.nmrStartupDelay.Value;

            // With an empty list the old names are blanked rather than the arrays resized, so
            // SaveOptions writes empty ExceptionNames and ExceptionLevels lists.
            if (this.lstExceptions.Items.Count > 0)
            {
                frmMain.ExceptionNames  = new string[this.lstExceptions.Items.Count];
                frmMain.ExceptionLevels = new string[this.lstExceptions.Items.Count];
                for (int i = 0; i < this.lstExceptions.Items.Count; i++)
                {
                    frmMain.ExceptionNames[i]   = this.lstExceptions.Items[i].Text;
                    frmMain.ExceptionLevels[i]  = this.lstExceptions.Items[i].SubItems[1].Text;
                }
            }
            else
            {
                for (int i = 0; i < frmMain.ExceptionNames.Length; i++)
                    frmMain.ExceptionNames[i] = "";
            }

            frmMain.SaveOptions();

            // Creates or overwrites a file named reload beside settings.xml.
            StreamWriter sw = new StreamWriter(frmMain.StartupPath + "\\reload", false);
            sw.WriteLine("Blub");
            sw.Close();

            this.StartRunner();

            MessageBox.Show("Settings saved!");
        }

        /// <summary>
        /// Looks for a window titled "G-Light Runner" and, only if none exists, starts
        /// GLightRunner.exe from the assembly's directory with that directory as its working
        /// directory.
        /// </summary>
        private void StartRunner()
        {
            IntPtr handle = FindWindow(IntPtr.Zero, "G-Light Runner");
            if (handle == IntPtr.Zero)
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.WorkingDirectory = frmMain.StartupPath;
                info.FileName = Path.Combine(frmMain.StartupPath, "GLightRunner.exe");
                info.UseShellExecute = true;
                Process.Start(info);
            }
        }

        /// <summary>
        /// Callback from the exception dialog. An id of -1 appends a new row; otherwise an existing
        /// row is updated in place when the id is below the item count. The cached index is cleared
        /// afterwards, so Edit and Delete need a fresh selection.
        /// </summary>
        public void ExceptionClose(int id, string name, string options)
        {
            if (id == -1)
            {
                string[] itemString = new string[2] { name, options };
                this.lstExceptions.Items.Add(new ListViewItem(itemString));
            }
            else
            {
                if (id < this.lstExceptions.Items.Count && this.lstExceptions.Items[id] != null)
                {
                    this.lstExceptions.Items[id].Text               = name;
                    this.lstExceptions.Items[id].SubItems[1].Text   = options;
                }
            }
            this.CurExIndex = -1;
        }

        /// <summary>
        /// Passes the cached index and texts to the dialog, which reports back through
        /// ExceptionClose with the same id.
        /// </summary>
        private void cmdEdit_Click(object sender, EventArgs e)
        {
            if (this.CurExIndex < 0 || this.CurExIndex >= this.lstExceptions.Items.Count || this.lstExceptions.Items[this.CurExIndex] == null)
            {
                MessageBox.Show("Please select an item!");
                return;
            }
            frmExecption f = new frmExecption();
            f.MyMother(this, (int)this.nmrBLLevels.Minimum, (int)this.nmrBLLevels.Maximum, this.CurExIndex, this.CurExName, this.CurExOptions);
            f.Show();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        #region Vom Windows Form Designer generierter Code

        /// <summary>
        /// Builds the control tree. The constructor later replaces nmrBLLevels' Minimum and Maximum
        /// with the device's range. tmrUpdate is enabled here at 500 ms, so it ticks once the
        /// message loop runs, whatever UpdateInterval holds.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.mnuMain = new System.Windows.Forms.MainMenu();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.mnuSave = new System.Windows.Forms.MenuItem();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabSettings = new System.Windows.Forms.TabPage();
            this.chkEnabled = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.nmrBLLevels = new System.Windows.Forms.NumericUpDown();
            this.lblCurBL = new System.Windows.Forms.Label();
            this.lblCurLS = new System.Windows.Forms.Label();
            this.nmrLower = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.nmrUpper = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.nmrStartupDelay = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.nmrUpdateInterval = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.tabExceptions = new System.Windows.Forms.TabPage();
            this.cmdDelete = new System.Windows.Forms.Button();
            this.cmdEdit = new System.Windows.Forms.Button();
            this.cmdNew = new System.Windows.Forms.Button();
            this.lstExceptions = new System.Windows.Forms.ListView();
            this.clmProgram = new System.Windows.Forms.ColumnHeader();
            this.clmBacklight = new System.Windows.Forms.ColumnHeader();
            this.tabAbout = new System.Windows.Forms.TabPage();
            this.pictLogo = new System.Windows.Forms.PictureBox();
            this.lblAbout = new System.Windows.Forms.LinkLabel();
            this.tmrUpdate = new System.Windows.Forms.Timer();
            this.tabControl1.SuspendLayout();
            this.tabSettings.SuspendLayout();
            this.tabExceptions.SuspendLayout();
            this.tabAbout.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.MenuItems.Add(this.mnuExit);
            this.mnuMain.MenuItems.Add(this.mnuSave);
            // 
            // mnuExit
            // 
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // mnuSave
            // 
            this.mnuSave.Text = "Save options";
            this.mnuSave.Click += new System.EventHandler(this.mnuSave_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabSettings);
            this.tabControl1.Controls.Add(this.tabExceptions);
            this.tabControl1.Controls.Add(this.tabAbout);
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(240, 268);
            this.tabControl1.TabIndex = 18;
            // 
            // tabSettings
            // 
            this.tabSettings.Controls.Add(this.chkEnabled);
            this.tabSettings.Controls.Add(this.label1);
            this.tabSettings.Controls.Add(this.nmrBLLevels);
            this.tabSettings.Controls.Add(this.lblCurBL);
            this.tabSettings.Controls.Add(this.lblCurLS);
            this.tabSettings.Controls.Add(this.nmrLower);
            this.tabSettings.Controls.Add(this.label8);
            this.tabSettings.Controls.Add(this.label7);
            this.tabSettings.Controls.Add(this.nmrUpper);
            this.tabSettings.Controls.Add(this.label6);
            this.tabSettings.Controls.Add(this.nmrStartupDelay);
            this.tabSettings.Controls.Add(this.label5);
            this.tabSettings.Controls.Add(this.nmrUpdateInterval);
            this.tabSettings.Controls.Add(this.label4);
            this.tabSettings.Controls.Add(this.label2);
            this.tabSettings.Controls.Add(this.label3);
            this.tabSettings.Location = new System.Drawing.Point(0, 0);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.Size = new System.Drawing.Size(240, 245);
            this.tabSettings.Text = "Settings";
            // 
            // chkEnabled
            // 
            this.chkEnabled.Checked = true;
            this.chkEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkEnabled.Location = new System.Drawing.Point(3, 6);
            this.chkEnabled.Name = "chkEnabled";
            this.chkEnabled.Size = new System.Drawing.Size(100, 20);
            this.chkEnabled.TabIndex = 8;
            this.chkEnabled.Text = "Enabled";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(3, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(132, 20);
            this.label1.Text = "Dim backlight to level";
            // 
            // nmrBLLevels
            // 
            this.nmrBLLevels.Location = new System.Drawing.Point(141, 28);
            this.nmrBLLevels.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nmrBLLevels.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.nmrBLLevels.Name = "nmrBLLevels";
            this.nmrBLLevels.Size = new System.Drawing.Size(57, 22);
            this.nmrBLLevels.TabIndex = 1;
            this.nmrBLLevels.Value = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.nmrBLLevels.ValueChanged += new System.EventHandler(this.nmrBLLevels_ValueChanged);
            // 
            // lblCurBL
            // 
            this.lblCurBL.Location = new System.Drawing.Point(152, 205);
            this.lblCurBL.Name = "lblCurBL";
            this.lblCurBL.Size = new System.Drawing.Size(71, 20);
            this.lblCurBL.Text = "0";
            this.lblCurBL.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblCurLS
            // 
            this.lblCurLS.Location = new System.Drawing.Point(152, 225);
            this.lblCurLS.Name = "lblCurLS";
            this.lblCurLS.Size = new System.Drawing.Size(71, 20);
            this.lblCurLS.Text = "0";
            this.lblCurLS.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // nmrLower
            // 
            this.nmrLower.Location = new System.Drawing.Point(3, 87);
            this.nmrLower.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.nmrLower.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.nmrLower.Name = "nmrLower";
            this.nmrLower.Size = new System.Drawing.Size(81, 22);
            this.nmrLower.TabIndex = 1;
            this.nmrLower.ValueChanged += new System.EventHandler(this.nmrLower_ValueChanged);
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(3, 205);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(148, 20);
            this.label8.Text = "Current backlight level:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(3, 225);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(148, 20);
            this.label7.Text = "Current light sensor level:";
            // 
            // nmrUpper
            // 
            this.nmrUpper.Location = new System.Drawing.Point(152, 87);
            this.nmrUpper.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.nmrUpper.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.nmrUpper.Name = "nmrUpper";
            this.nmrUpper.Size = new System.Drawing.Size(81, 22);
            this.nmrUpper.TabIndex = 1;
            this.nmrUpper.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.nmrUpper.ValueChanged += new System.EventHandler(this.nmrUpper_ValueChanged);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(3, 174);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(168, 20);
            this.label6.Text = "Windows startup delay (in s):";
            // 
            // nmrStartupDelay
            // 
            this.nmrStartupDelay.Location = new System.Drawing.Point(177, 172);
            this.nmrStartupDelay.Maximum = new decimal(new int[] {
            120,
            0,
            0,
            0});
            this.nmrStartupDelay.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nmrStartupDelay.Name = "nmrStartupDelay";
            this.nmrStartupDelay.Size = new System.Drawing.Size(56, 22);
            this.nmrStartupDelay.TabIndex = 1;
            this.nmrStartupDelay.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(3, 146);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(136, 20);
            this.label5.Text = "Update interval (in ms):";
            // 
            // nmrUpdateInterval
            // 
            this.nmrUpdateInterval.Increment = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.nmrUpdateInterval.Location = new System.Drawing.Point(152, 144);
            this.nmrUpdateInterval.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.nmrUpdateInterval.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.nmrUpdateInterval.Name = "nmrUpdateInterval";
            this.nmrUpdateInterval.Size = new System.Drawing.Size(81, 22);
            this.nmrUpdateInterval.TabIndex = 1;
            this.nmrUpdateInterval.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Italic);
            this.label4.Location = new System.Drawing.Point(3, 112);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(230, 34);
            this.label4.Text = "(If you don\'t want to use this backlight level, set both values to -1)";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(3, 55);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(230, 29);
            this.label2.Text = "when the light sensor reports a value between";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(90, 89);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(45, 20);
            this.label3.Text = "and";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // tabExceptions
            // 
            this.tabExceptions.Controls.Add(this.cmdDelete);
            this.tabExceptions.Controls.Add(this.cmdEdit);
            this.tabExceptions.Controls.Add(this.cmdNew);
            this.tabExceptions.Controls.Add(this.lstExceptions);
            this.tabExceptions.Location = new System.Drawing.Point(0, 0);
            this.tabExceptions.Name = "tabExceptions";
            this.tabExceptions.Size = new System.Drawing.Size(232, 242);
            this.tabExceptions.Text = "Exceptions";
            // 
            // cmdDelete
            // 
            this.cmdDelete.Location = new System.Drawing.Point(163, 8);
            this.cmdDelete.Name = "cmdDelete";
            this.cmdDelete.Size = new System.Drawing.Size(70, 26);
            this.cmdDelete.TabIndex = 6;
            this.cmdDelete.Text = "Delete";
            this.cmdDelete.Click += new System.EventHandler(this.cmdDelete_Click);
            // 
            // cmdEdit
            // 
            this.cmdEdit.Location = new System.Drawing.Point(83, 8);
            this.cmdEdit.Name = "cmdEdit";
            this.cmdEdit.Size = new System.Drawing.Size(74, 26);
            this.cmdEdit.TabIndex = 2;
            this.cmdEdit.Text = "Edit";
            this.cmdEdit.Click += new System.EventHandler(this.cmdEdit_Click);
            // 
            // cmdNew
            // 
            this.cmdNew.Location = new System.Drawing.Point(7, 8);
            this.cmdNew.Name = "cmdNew";
            this.cmdNew.Size = new System.Drawing.Size(70, 26);
            this.cmdNew.TabIndex = 2;
            this.cmdNew.Text = "New";
            this.cmdNew.Click += new System.EventHandler(this.cmdNew_Click);
            // 
            // lstExceptions
            // 
            this.lstExceptions.Columns.Add(this.clmProgram);
            this.lstExceptions.Columns.Add(this.clmBacklight);
            this.lstExceptions.FullRowSelect = true;
            this.lstExceptions.Location = new System.Drawing.Point(7, 40);
            this.lstExceptions.Name = "lstExceptions";
            this.lstExceptions.Size = new System.Drawing.Size(226, 122);
            this.lstExceptions.TabIndex = 0;
            this.lstExceptions.View = System.Windows.Forms.View.Details;
            this.lstExceptions.ItemActivate += new System.EventHandler(this.lstExceptions_ItemActivate);
            this.lstExceptions.SelectedIndexChanged += new System.EventHandler(this.lstExceptions_SelectedIndexChanged);
            // 
            // clmProgram
            // 
            this.clmProgram.Text = "Program";
            this.clmProgram.Width = 135;
            // 
            // clmBacklight
            // 
            this.clmBacklight.Text = "Options";
            this.clmBacklight.Width = 87;
            // 
            // tabAbout
            // 
            this.tabAbout.Controls.Add(this.pictLogo);
            this.tabAbout.Controls.Add(this.lblAbout);
            this.tabAbout.Location = new System.Drawing.Point(0, 0);
            this.tabAbout.Name = "tabAbout";
            this.tabAbout.Size = new System.Drawing.Size(240, 245);
            this.tabAbout.Text = "About";
            // 
            // pictLogo
            // 
            this.pictLogo.Image = ((System.Drawing.Image)(resources.GetObject("pictLogo.Image")));
            this.pictLogo.Location = new System.Drawing.Point(56, 63);
            this.pictLogo.Name = "pictLogo";
            this.pictLogo.Size = new System.Drawing.Size(125, 40);
            this.pictLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictLogo.Click += new System.EventHandler(this.lblAbout_Click);
            // 
            // lblAbout
            // 
            this.lblAbout.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular);
            this.lblAbout.ForeColor = System.Drawing.Color.SlateGray;
            this.lblAbout.Location = new System.Drawing.Point(3, 106);
            this.lblAbout.Name = "lblAbout";
            this.lblAbout.Size = new System.Drawing.Size(234, 33);
            this.lblAbout.TabIndex = 10;
            this.lblAbout.Text = "G-Light v0.5.1 by the author\r\nwww.author-site.example";
            this.lblAbout.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.lblAbout.Click += new System.EventHandler(this.lblAbout_Click);
            // 
            // tmrUpdate
            // 
            this.tmrUpdate.Enabled = true;
            this.tmrUpdate.Interval = 500;
            this.tmrUpdate.Tick += new System.EventHandler(this.tmrUpdate_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tabControl1);
            this.Menu = this.mnuMain;
            this.Name = "frmMain";
            this.Text = "G-Light";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmMain_Closing);
            this.tabControl1.ResumeLayout(false);
            this.tabSettings.ResumeLayout(false);
            this.tabExceptions.ResumeLayout(false);
            this.tabAbout.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
