/*
 * Drives the settings program's forms in this process, through reflection on their controls and
 * handlers. Each form is built beside a window titled as the helper's, so frmMain starts no helper
 * except where a test removes that window. The tests cover loading settings into the controls, the
 * defaults, the unsupported-device message, editing the level ranges, saving and reading back, the
 * exception dialog and the live readings. Harness restores every static field of frmMain after
 * each test, so edits to the shared lists here do not reach the next test.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace GLight.Tests
{
    public class SettingsProgramTests : Harness
    {
        [Fact]
        public void StartLoadsSettingsIntoTheControlsAndExitEndsTheProgram()
        {
            // Limits 2 and 8 become the level control's range. It starts at its minimum, 2, so the
            // bounds shown are those of Values entry 2, 5 and 30.
            this.Set("min", 2);
            this.Set("max", 8);
            WriteSettings("<Enabled>False</Enabled><UpdateInterval>1500</UpdateInterval><StartupDelay>5</StartupDelay>" +
                          "<ExceptionNames>Nav|</ExceptionNames><ExceptionLevels>i2|</ExceptionLevels><Values>-1,-1|0,4|5,30|31,60|</Values>");
            string shown = null;
            OnUiThread(() =>
            {
                using (Form runner = RunnerWindow())
                {
                    // Program.Main blocks in Application.Run, so a timer on the same thread
                    // inspects the form once it is visible and then exits.
                    Timer timer  = new Timer();
                    timer.Tick += (s, e) =>
                    {
                        frmMain main = Application.OpenForms["frmMain"] as frmMain;
                        if (main == null || !main.Visible)
                            return;
                        timer.Stop();
                        NumericUpDown level = Control<NumericUpDown>(main, "nmrBLLevels");
                        ListViewItem row    = Control<ListView>(main, "lstExceptions").Items[0];
                        shown = string.Join(" ", Control<CheckBox>(main, "chkEnabled").Checked, Control<NumericUpDown>(main, "nmrUpdateInterval").Value,
                                            Control<NumericUpDown>(main, "nmrStartupDelay").Value, level.Minimum, level.Maximum, level.Value,
                                            Control<NumericUpDown>(main, "nmrLower").Value, Control<NumericUpDown>(main, "nmrUpper").Value,
                                            row.Text, row.SubItems[1].Text);
                        // Exiting ends the message loop, so Program.Main returns to the test.
                        Click(main, "mnuExit_Click");
                    };
                    timer.Start();
                    Program.Main();
                    timer.Dispose();
                }
            });
            // In order: enabled, interval, startup delay, level minimum, maximum and value, lower
            // and upper bound, then the first exception's name and option.
            Assert.Equal("False 1500 5 2 8 2 5 30 Nav i2", shown);
            // After exit, frmMain holds no sensor.
            Assert.Null(Static(typeof(frmMain), "LSensor"));
        }

        [Fact]
        public void StartWithoutSettingsShowsTheBuiltInDefaults()
        {
            // No settings.xml exists here, and the device folder has no min or max.
            WithMain(main =>
            {
                Assert.True(Control<CheckBox>(main, "chkEnabled").Checked);
                Assert.Equal(2000, Control<NumericUpDown>(main, "nmrUpdateInterval").Value);
                Assert.Equal(0, Control<NumericUpDown>(main, "nmrBLLevels").Minimum);
                // Without device limits, the level control spans 0 to 10.
                Assert.Equal(10, Control<NumericUpDown>(main, "nmrBLLevels").Maximum);
                // The list starts with one built-in exception.
                Assert.Equal("TomTom Navigator", Control<ListView>(main, "lstExceptions").Items[0].Text);
            });
        }

        [Fact]
        public void StartOnADeviceWithANegativeLimitSaysItIsNotSupported()
        {
            // A negative limit makes the constructor show the message and close the form.
            // Program.Main then returns without a message loop, and MessageOf gets the text.
            this.Set("min", -1);
            string message = null;
            OnUiThread(() =>
            {
                using (Form runner = RunnerWindow())
                    message = MessageOf(Program.Main);
            });
            Assert.Equal("Your device isn't supported!", message);
        }

        [Fact]
        public void RangeTableShowsALevelAndKeepsItsNeighboursContiguous()
        {
            WithMain(main =>
            {
                // The array is fetched once, yet the later checks see the edits, so the range
                // controls write into this same array.
                string[] between = (string[])Static(typeof(frmMain), "Between");
                NumericUpDown lower = Control<NumericUpDown>(main, "nmrLower");
                NumericUpDown upper = Control<NumericUpDown>(main, "nmrUpper");
                // Selecting level 3 shows its range, 21 to 40.
                Control<NumericUpDown>(main, "nmrBLLevels").Value = 3;
                Assert.Equal(21, lower.Value);
                Assert.Equal(40, upper.Value);

                // Raising the upper bound to 50 moves the lower bound of level 4 to 51, so the
                // ranges stay contiguous, and level 2 is untouched.
                upper.Value = 50;
                Assert.Equal(new[] { "2,20", "21,50", "51,80" }, new[] { between[2], between[3], between[4] });
                // Lowering the lower bound to 10 moves the upper bound of level 2 to 9.
                lower.Value = 10;
                Assert.Equal(new[] { "2,9", "10,50", "51,80" }, new[] { between[2], between[3], between[4] });

                // A lower bound of -1 turns the level off: both bounds become -1, like entry 0.
                // Level 2 stretches to 50 to close the gap, while levels 1 and 4 keep their
                // ranges.
                lower.Value = -1;
                Assert.Equal(-1, upper.Value);
                Assert.Equal(new[] { "0,1", "2,50", "-1,-1", "51,80" }, new[] { between[1], between[2], between[3], between[4] });
            });
        }

        [Fact]
        public void SaveWritesWhatLoadReadsBackMarksTheReloadAndStartsTheHelper()
        {
            string message = null;
            OnUiThread(() =>
            {
                // The helper's window is gone before Save, so Save starts one helper process,
                // which Harness kills afterwards.
                using (frmMain main = CreateWithoutHelper())
                {
                    Control<CheckBox>(main, "chkEnabled").Checked = false;
                    Control<NumericUpDown>(main, "nmrUpdateInterval").Value = 1500;
                    Control<NumericUpDown>(main, "nmrStartupDelay").Value = 7;
                    Control<NumericUpDown>(main, "nmrBLLevels").Value = 3;
                    Control<NumericUpDown>(main, "nmrUpper").Value = 50;
                    // Level 3 with upper bound 50 is saved as 21,50 and moves entry 4 to 51,80.
                    message = MessageOf(() => Click(main, "mnuSave_Click"));
                }
            });
            Assert.Equal("Settings saved!", message);
            // Save leaves the reload marker that a running helper checks on each tick.
            Assert.Equal("Blub", File.ReadAllText(Path.Combine(Dir, "reload")).Trim());
            // Waits up to five seconds for exactly one helper process.
            Assert.Single(Runners(1));

            string saved = File.ReadAllText(Path.Combine(Dir, "settings.xml"));
            Assert.Contains("<Values>-1,-1|0,1|2,20|21,50|51,80|", saved);
            // Every option is first set to something else, so an identical file after LoadOptions
            // and SaveOptions shows that each saved value is read back.
            SetStatic(typeof(frmMain), "Between", new string[11]);
            SetStatic(typeof(frmMain), "ExceptionNames", new string[] { "" });
            SetStatic(typeof(frmMain), "ExceptionLevels", new string[] { "" });
            SetStatic(typeof(frmMain), "UpdateInterval", 1);
            SetStatic(typeof(frmMain), "isEnabled", true);
            SetStatic(typeof(frmMain), "StartupDelay", 1);
            Call(typeof(frmMain), "LoadOptions");
            Call(typeof(frmMain), "SaveOptions");
            Assert.Equal(saved, File.ReadAllText(Path.Combine(Dir, "settings.xml")));
        }

        /// <summary>
        /// A frmMain whose constructor found the helper's window and so started no helper; the
        /// window is gone once it returns.
        /// </summary>
        private static frmMain CreateWithoutHelper()
        {
            // The window must exist before frmMain is built, so that its constructor finds the
            // helper by title.
            Form runner  = RunnerWindow();
            frmMain main = new frmMain();
            // Confirms that the constructor started no helper process.
            Assert.Empty(Runners(0));
            // Disposing the window and letting DoEvents run removes it, so a later Save finds no
            // helper.
            runner.Dispose();
            Application.DoEvents();
            return main;
        }

        [Fact]
        public void ExceptionDialogDecodesTheOptionAndOkHandsItBack()
        {
            WithMain(main =>
            {
                ListView list = Control<ListView>(main, "lstExceptions");
                // New opens the dialog, and Save there adds a row whose option the dialog encodes:
                // increase by 3 with always-on gives i3a.
                frmExecption dialog = Open(main, "cmdNew_Click");
                Control<TextBox>(dialog, "txtName").Text = "Nav";
                Control<RadioButton>(dialog, "radIncrease").Checked = true;
                Control<NumericUpDown>(dialog, "nmrIncrease").Value = 3;
                Control<CheckBox>(dialog, "chkBacklightAlwaysOn").Checked = true;
                Click(dialog, "mnuSave_Click");
                Assert.Equal("Nav i3a", Row(list, 1));

                // Edit decodes the row's option back into the dialog's controls.
                Select(main, 1);
                dialog = Open(main, "cmdEdit_Click");
                Assert.Equal("Nav", Control<TextBox>(dialog, "txtName").Text);
                Assert.True(Control<RadioButton>(dialog, "radIncrease").Checked);
                Assert.Equal(3, Control<NumericUpDown>(dialog, "nmrIncrease").Value);
                Assert.True(Control<CheckBox>(dialog, "chkBacklightAlwaysOn").Checked);
                // Decrease by 2 without always-on is stored as d2 and replaces the row instead of
                // adding one.
                Control<RadioButton>(dialog, "radDecrease").Checked = true;
                Control<NumericUpDown>(dialog, "nmrDecrease").Value = 2;
                Control<CheckBox>(dialog, "chkBacklightAlwaysOn").Checked = false;
                Click(dialog, "mnuSave_Click");
                Assert.Equal("Nav d2", Row(list, 1));

                // The built-in row's option is a plain number, 10, read back as a fixed level.
                Select(main, 0);
                dialog = Open(main, "cmdEdit_Click");
                Assert.True(Control<RadioButton>(dialog, "radFix").Checked);
                Assert.Equal(10, Control<NumericUpDown>(dialog, "nmrExceptionLevel").Value);
                Control<NumericUpDown>(dialog, "nmrExceptionLevel").Value = 4;
                // Cancel leaves the row and the count unchanged.
                Click(dialog, "mnuCancel_Click");
                Assert.Equal("TomTom Navigator 10", Row(list, 0));
                Assert.Equal(2, list.Items.Count);
            });
        }

        [Fact]
        public void EditAndDeleteNeedASelectionAndDeleteRemovesIt()
        {
            WithMain(main =>
            {
                ListView list = Control<ListView>(main, "lstExceptions");
                // With no row activated, both buttons only show a message, and nothing is deleted.
                Assert.Equal("Please select an item!", MessageOf(() => Click(main, "cmdEdit_Click")));
                Assert.Equal("Please select an item!", MessageOf(() => Click(main, "cmdDelete_Click")));
                Assert.Equal(1, list.Items.Count);

                Select(main, 0);
                // After a selection, Delete shows no message and removes the row.
                Assert.Null(MessageOf(() => Click(main, "cmdDelete_Click")));
                Assert.Equal(0, list.Items.Count);
            });
        }

        [Fact]
        public void BothFormsShowTheLightReadingAndTheLevelOfThePowerSource()
        {
            // The power and battery levels differ, so the label shows which source was read, and
            // the reading of 37 shows with two decimals.
            this.Set("light", 37);
            this.Set("power", 6);
            this.Set("battery", 2);
            WithMain(main =>
            {
                using (frmExecption dialog = new frmExecption())
                {
                    // Both forms have the same tick handler and labels, so one loop checks each.
                    foreach (Form form in new Form[] { main, dialog })
                    {
                        // On mains power the label shows the power level, 6, and on battery below,
                        // the battery level, 2.
                        this.Set("ac", 1);
                        Click(form, "tmrUpdate_Tick");
                        Assert.Equal("37.00", Control<Label>(form, "lblCurLS").Text);
                        Assert.Equal("6", Control<Label>(form, "lblCurBL").Text);
                        this.Set("ac", 0);
                        Click(form, "tmrUpdate_Tick");
                        Assert.Equal("2", Control<Label>(form, "lblCurBL").Text);
                    }
                }
            });
        }

        /// <summary>
        /// A frmMain on a thread of its own, beside the helper's window.
        /// </summary>
        private static void WithMain(Action<frmMain> test)
        {
            OnUiThread(() =>
            {
                // The helper's window is created first so frmMain starts no helper, and the usings
                // dispose main before it.
                using (Form runner = RunnerWindow())
                using (frmMain main = new frmMain())
                    test(main);
            });
        }

        private static frmExecption Open(frmMain main, string handler)
        {
            // The handler returns with the dialog still open, so it is found in OpenForms.
            Click(main, handler);
            foreach (Form form in Application.OpenForms)
            {
                if (form is frmExecption)
                    return (frmExecption)form;
            }
            throw new InvalidOperationException("No exception dialog opened.");
        }

        private static void Select(frmMain main, int index)
        {
            ListView list     = Control<ListView>(main, "lstExceptions");
            // Edit and Delete act on the row chosen through ItemActivate, so the row is focused
            // and that handler is raised as a tap would raise it.
            list.Items[index].Focused = true;
            Click(main, "lstExceptions_ItemActivate");
        }

        private static string Row(ListView list, int index)
        {
            return list.Items[index].Text + " " + list.Items[index].SubItems[1].Text;
        }
    }
}
