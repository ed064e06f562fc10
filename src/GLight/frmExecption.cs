/*
 * Edits one backlight exception rule: a program window or process name plus an option string that
 * holds a fixed level or a step up or down, and an always-on flag. MyMother must be called before
 * the form is shown; it stores the owner form and rule index, sets the numeric ranges and turns
 * the existing option string into control states. While the form is open, a 500 ms timer shows the
 * live light sensor reading and the brightness level for the current power source. On closing,
 * unless Cancel was chosen, the controls are encoded back into an option string and passed with
 * the index and name to the owner's ExceptionClose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using GLight.Properties;

namespace GLight
{
	public class frmExecption : System.Windows.Forms.Form
	{
        /// <summary>
        /// Declared as byte so that it takes one byte as the first field of PowerStatus, matching
        /// the native layout.
        /// </summary>
        public enum ACLineStatus : byte
        {
            Offline = 0,
            Online = 1,
            Unknown = 255
        }
        /// <summary>
        /// Field order and sizes must match the native power status layout, because Marshal.SizeOf
        /// of this struct is passed as the buffer length.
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
        /// Each getter writes its result through the ref int. The tick handler does not check the
        /// int return, so the label shows whatever is in Level after the call, which starts at 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetOnPowerBrightnessLevel(ref int pValue);
        [System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetOnBatteryBrightnessLevel(ref int pValue);
        [System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
        private static extern int HTCUtilSetOnPowerBrightnessLevel(ref int pValue);
        [System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
        private static extern int HTCUtilSetOnBatteryBrightnessLevel(ref int pValue);
        [System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetBacklightMinBrightness(ref int pValue);
        [System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
        private static extern int HTCUtilGetBacklightMaxBrightness(ref int pValue);
        /// <summary>
        /// Bound to GetSystemPowerStatusEx2. A nonzero return means success, which is how IsACDC
        /// reads it, and passing true for update asks for a fresh reading instead of cached data.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "GetSystemPowerStatusEx2", SetLastError = true)]
        private extern static int GetSystemPowerStatus(ref PowerStatus powerStatus, int length, bool update);
        
        /// <summary>
        /// Set only by MyMother. While it is null, closing saves nothing.
        /// </summary>
        private frmMain Mother;
        /// <summary>
        /// Written only by mnuCancel_Click just before Close, and read in the Closing handler to
        /// skip saving.
        /// </summary>
        private bool Cancel;
        /// <summary>
        /// Stays -1 until MyMother supplies an id. It is passed back unchanged to ExceptionClose.
        /// </summary>
        private int CurIndex = -1;
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mnuException;
        private System.Windows.Forms.NumericUpDown nmrExceptionLevel;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.MenuItem mnuCancel;
        private System.Windows.Forms.MenuItem mnuSave;
        private System.Windows.Forms.RadioButton radFix;
        private System.Windows.Forms.CheckBox chkBacklightAlwaysOn;
        private System.Windows.Forms.RadioButton radIncrease;
        private System.Windows.Forms.RadioButton radDecrease;
        private System.Windows.Forms.NumericUpDown nmrIncrease;
        private System.Windows.Forms.NumericUpDown nmrDecrease;
        private System.Windows.Forms.Timer tmrUpdate;
        private System.Windows.Forms.Label lblCurBL;
        private System.Windows.Forms.Label lblCurLS;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label7;

		
		/// <summary>
		/// The designer code enables tmrUpdate, so readings start as soon as the form exists,
		/// before MyMother has run.
		/// </summary>
		public frmExecption()
		{
			//
			// Required for Windows Form Designer support
			//
			            
            InitializeComponent();
		}

        #region read updated backlight and light sensor data
        /// <summary>
        /// Runs every 500 ms. A fresh sensor is created and disposed on each tick, so no sensor
        /// handle is held between readings.
        /// </summary>
        private void tmrUpdate_Tick(object sender, EventArgs e)
        {
            Sensors.HTCLightSensor MySensor = new Sensors.HTCLightSensor();
            double Lumen = MySensor.GetLumens();
            MySensor.Dispose();
            this.lblCurLS.Text = Lumen.ToString("0.00");

            // The device keeps separate brightness levels for mains and battery, so read the one
            // for the current power source.
            int Level = 0;
            if (IsACDC())
            {
                HTCUtilGetOnPowerBrightnessLevel(ref Level);
            }
            else
            {
                HTCUtilGetOnBatteryBrightnessLevel(ref Level);
            }
            this.lblCurBL.Text = Level.ToString();
        }
        /// <summary>
        /// True only when the AC line is reported Online. A failed call, Offline or Unknown all
        /// count as battery.
        /// </summary>
        private static bool IsACDC()
        {
            // The struct starts zeroed. That does not affect the result, because a failed call
            // returns false before ACLineStatus is read.
            PowerStatus sysPowerStatus = new PowerStatus();

            // Call GetSystemPowerStatusEx2 to get the power status
            if (!GetSystemPowerStatus(ref sysPowerStatus, Marshal.SizeOf(sysPowerStatus), true).Equals(0))
            {
                if (sysPowerStatus.ACLineStatus == ACLineStatus.Online)
                {
                    return true; // It's AC....
                }
                return false; // It's DC.....            
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region form Closing
        /// <summary>
        /// Both menu items end up here through Close, so this one handler does all of the saving.
        /// </summary>
        private void frmExecption_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stop the timer first so no tick updates labels while the form closes.
            this.tmrUpdate.Enabled = false;
            // Cancel is set only by the Cancel menu. Closing by OK or any other way saves the
            // rule.
            if (this.Cancel == false)
            {
                if (this.Mother != null)
                {
                    // Option format: a number for a fixed level, "i" or "d" plus a step count, and
                    // an optional trailing "a" for always on. For example, fixed 7 with always on
                    // gives "7a", and raise by 3 gives "i3".
                    string Option = "";
                    if (this.radFix.Checked == true)
                    {
                        Option = Convert.ToString(this.nmrExceptionLevel.Value);
                    }
                    else if (this.radIncrease.Checked == true)
                    {
                        Option = "i" + Convert.ToString(this.nmrIncrease.Value);
                    }
                    else if (this.radDecrease.Checked == true)
                    {
                        Option = "d" + Convert.ToString(this.nmrDecrease.Value);
                    }
                    if (this.chkBacklightAlwaysOn.Checked == true)
                    {
                        Option = Option + "a";
                    }
                    // The name goes back exactly as typed, with no trimming or empty check.
                    this.Mother.ExceptionClose(this.CurIndex, this.txtName.Text, Option);
                }
            }
        }
        /// <summary>
        /// Min and max are set before each Value, because a NumericUpDown value must lie within its
        /// range. Any number in options must also fall inside min..max and parse as a decimal.
        /// </summary>
        public void MyMother(frmMain mo, int min, int max, int id, string name, string options)
        {
            // This must run before the form is shown, because Closing relies on Mother and
            // CurIndex. Defaults are fixed level at max, and increase and decrease at min; the
            // options string then overrides them.
            Mother = mo;
            CurIndex = id;
            this.nmrExceptionLevel.Minimum = min;
            this.nmrExceptionLevel.Maximum = max;
            this.nmrExceptionLevel.Value = max;
            this.nmrIncrease.Maximum = max;
            this.nmrIncrease.Minimum = min;
            this.nmrIncrease.Value = min;
            this.nmrDecrease.Maximum = max;
            this.nmrDecrease.Minimum = min;
            this.nmrDecrease.Value = min;

            this.txtName.Text = name;

            string opt = options;
            // "a" is detected anywhere in the string and stripped before the mode letter is
            // checked. For example, "d2a" gives always on and decrease by 2.
            if (opt.Replace("a", "") != opt)
            {
                this.chkBacklightAlwaysOn.Checked = true;
            }
            else
            {
                this.chkBacklightAlwaysOn.Checked = false;
            }
            opt = opt.Replace("a","");

            // "i" is tested before "d". For example, "i3" selects increase and sets nmrIncrease to
            // 3.
            if (opt.Replace("i", "") != opt)
            {
                this.radIncrease.Checked = true;
                this.radDecrease.Checked = false;
                this.radFix.Checked = false;
                this.nmrIncrease.Value = Convert.ToDecimal(opt.Replace("i", ""));
            }
            else if (opt.Replace("d", "") != opt)
            {
                this.radDecrease.Checked = true;
                this.radIncrease.Checked = false;
                this.radFix.Checked = false;
                this.nmrDecrease.Value = Convert.ToDecimal(opt.Replace("d", ""));
            }
            else if (opt != "")
            {
                this.radIncrease.Checked = false;
                this.radDecrease.Checked = false;
                this.radFix.Checked = true;
                this.nmrExceptionLevel.Value = Convert.ToDecimal(opt);
            }
            else
            {
                this.radIncrease.Checked = false;
                this.radDecrease.Checked = false;
                this.radFix.Checked = true;
                this.nmrExceptionLevel.Value = max;
            }
        }
        #endregion

        private void radFix_CheckedChanged(object sender, System.EventArgs e)
        {
        }

        #region menu
        /// <summary>
        /// The flag must be set before Close, because Close raises Closing synchronously and reads
        /// it there.
        /// </summary>
        private void mnuCancel_Click(object sender, System.EventArgs e)
        {
            Cancel = true;
            this.Close();
        }

        /// <summary>
        /// OK only closes the form. The Closing handler builds and saves the rule because Cancel is
        /// still false.
        /// </summary>
        private void mnuSave_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
        #endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The designer code never assigns components, so it stays null and only the base
			// disposal runs.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.mnuException = new System.Windows.Forms.MainMenu();
            this.mnuCancel = new System.Windows.Forms.MenuItem();
            this.mnuSave = new System.Windows.Forms.MenuItem();
            this.nmrExceptionLevel = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.radFix = new System.Windows.Forms.RadioButton();
            this.chkBacklightAlwaysOn = new System.Windows.Forms.CheckBox();
            this.radIncrease = new System.Windows.Forms.RadioButton();
            this.radDecrease = new System.Windows.Forms.RadioButton();
            this.nmrIncrease = new System.Windows.Forms.NumericUpDown();
            this.nmrDecrease = new System.Windows.Forms.NumericUpDown();
            this.tmrUpdate = new System.Windows.Forms.Timer();
            this.lblCurBL = new System.Windows.Forms.Label();
            this.lblCurLS = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mnuException
            // 
            this.mnuException.MenuItems.Add(this.mnuCancel);
            this.mnuException.MenuItems.Add(this.mnuSave);
            // 
            // mnuCancel
            // 
            this.mnuCancel.Text = "Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
            // 
            // mnuSave
            // 
            this.mnuSave.Text = "OK";
            this.mnuSave.Click += new System.EventHandler(this.mnuSave_Click);
            // 
            // nmrExceptionLevel
            // 
            this.nmrExceptionLevel.Location = new System.Drawing.Point(154, 96);
            this.nmrExceptionLevel.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nmrExceptionLevel.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nmrExceptionLevel.Name = "nmrExceptionLevel";
            this.nmrExceptionLevel.Size = new System.Drawing.Size(57, 22);
            this.nmrExceptionLevel.TabIndex = 10;
            this.nmrExceptionLevel.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(3, 11);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(226, 45);
            this.label8.Text = "Enter the name of the program window or the process name (e.g. G-Light or GLight." +
                "exe)";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(3, 59);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(226, 21);
            this.txtName.TabIndex = 8;
            // 
            // radFix
            // 
            this.radFix.Checked = true;
            this.radFix.Location = new System.Drawing.Point(3, 98);
            this.radFix.Name = "radFix";
            this.radFix.Size = new System.Drawing.Size(145, 20);
            this.radFix.TabIndex = 13;
            this.radFix.Text = "Fixed backlight level:";
            // 
            // chkBacklightAlwaysOn
            // 
            this.chkBacklightAlwaysOn.Location = new System.Drawing.Point(3, 176);
            this.chkBacklightAlwaysOn.Name = "chkBacklightAlwaysOn";
            this.chkBacklightAlwaysOn.Size = new System.Drawing.Size(226, 20);
            this.chkBacklightAlwaysOn.TabIndex = 14;
            this.chkBacklightAlwaysOn.Text = "Keep backlight always on";
            // 
            // radIncrease
            // 
            this.radIncrease.Location = new System.Drawing.Point(3, 124);
            this.radIncrease.Name = "radIncrease";
            this.radIncrease.Size = new System.Drawing.Size(145, 20);
            this.radIncrease.TabIndex = 15;
            this.radIncrease.Text = "Increase bl. level by:";
            // 
            // radDecrease
            // 
            this.radDecrease.Location = new System.Drawing.Point(3, 150);
            this.radDecrease.Name = "radDecrease";
            this.radDecrease.Size = new System.Drawing.Size(145, 20);
            this.radDecrease.TabIndex = 15;
            this.radDecrease.Text = "Decrease bl. level by:";
            // 
            // nmrIncrease
            // 
            this.nmrIncrease.Location = new System.Drawing.Point(154, 122);
            this.nmrIncrease.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nmrIncrease.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nmrIncrease.Name = "nmrIncrease";
            this.nmrIncrease.Size = new System.Drawing.Size(57, 22);
            this.nmrIncrease.TabIndex = 10;
            this.nmrIncrease.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // nmrDecrease
            // 
            this.nmrDecrease.Location = new System.Drawing.Point(154, 148);
            this.nmrDecrease.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nmrDecrease.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nmrDecrease.Name = "nmrDecrease";
            this.nmrDecrease.Size = new System.Drawing.Size(57, 22);
            this.nmrDecrease.TabIndex = 10;
            this.nmrDecrease.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // tmrUpdate
            // 
            this.tmrUpdate.Enabled = true;
            this.tmrUpdate.Interval = 500;
            this.tmrUpdate.Tick += new System.EventHandler(this.tmrUpdate_Tick);
            // 
            // lblCurBL
            // 
            this.lblCurBL.Location = new System.Drawing.Point(152, 224);
            this.lblCurBL.Name = "lblCurBL";
            this.lblCurBL.Size = new System.Drawing.Size(71, 20);
            this.lblCurBL.Text = "0";
            this.lblCurBL.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblCurLS
            // 
            this.lblCurLS.Location = new System.Drawing.Point(152, 244);
            this.lblCurLS.Name = "lblCurLS";
            this.lblCurLS.Size = new System.Drawing.Size(71, 20);
            this.lblCurLS.Text = "0";
            this.lblCurLS.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(3, 224);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(148, 20);
            this.label1.Text = "Current backlight level:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(3, 244);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(148, 20);
            this.label7.Text = "Current light sensor level:";
            // 
            // frmExecption
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.lblCurBL);
            this.Controls.Add(this.lblCurLS);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.radDecrease);
            this.Controls.Add(this.radIncrease);
            this.Controls.Add(this.chkBacklightAlwaysOn);
            this.Controls.Add(this.radFix);
            this.Controls.Add(this.nmrDecrease);
            this.Controls.Add(this.nmrIncrease);
            this.Controls.Add(this.nmrExceptionLevel);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.txtName);
            this.Menu = this.mnuException;
            this.MinimizeBox = false;
            this.Name = "frmExecption";
            this.Text = "G-Light: Exception";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.frmExecption_Closing);
            this.ResumeLayout(false);
        }
		#endregion
	}
}
