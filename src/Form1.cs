/*
 * Main window of a manager for a USB HID device that it calls the RRC. It tracks whether the
 * device is attached and enables or disables its buttons and menu item to match. Slow device work
 * runs on three BackgroundWorkers: programming firmware from a .bin path kept in Settings, reading
 * and editing the device setup, and reading net info. Version queries run directly on the UI
 * thread, and a terminal dialog runs on its own thread. Cross-thread updates of texts, bars and
 * enabled states go through small setters that re-enter themselves through Invoke. After a
 * successful firmware or setup write on hardware below version 3, the shared one-second timer
 * drives a countdown bar and then asks the user to replug the cable; WndProc sees the replug
 * through WM_DEVICECHANGE and enables the controls again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using _RRC_Manager.Properties;

namespace _RRC_Manager
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One HIDfunctions instance is shared by the UI thread, the three workers and the terminal
        /// thread. The constructor and WndProc call FindTheHid on it, and OnFormClosed calls
        /// Shutdown.
        /// </summary>
        private HIDfunctions HIDfunc = new HIDfunctions();
        /// <summary>
        /// Holds SWPath. It is loaded into the path box at construction and saved on every path
        /// change, so the last firmware path comes back at the next start.
        /// </summary>
        private Settings settings = new Settings();
        /// <summary>
        /// This is the only worker with progress reporting switched on from the start; its
        /// ProgressChanged handler drives progressBarFirmware.
        /// </summary>
        private BackgroundWorker SWUpdateBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// WorkerReportsProgress is switched on for this worker only just before setSetupInfo runs;
        /// the constructor attaches only DoWork to it.
        /// </summary>
        private BackgroundWorker SetupGetterBackgroundWorker = new BackgroundWorker(); 
        private BackgroundWorker NetinfoGetterBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// One timer serves both countdown bars. No SynchronizingObject is set, so Elapsed is
        /// raised on a thread-pool thread, and stepping and hiding go through the Invoke helpers.
        /// </summary>
        private System.Timers.Timer tmr = new System.Timers.Timer();
        /// <summary>
        /// Last known connection state. The constructor and WndProc set it, and OnSWPathChanged
        /// reads it to decide whether the burn button may be enabled.
        /// </summary>
        protected DeviceState connStateRRC = DeviceState.Detached;
        /// <summary>
        /// Created with the form and replaced in TerminalThreadProc once it has been disposed.
        /// </summary>
        private Terminal term = new Terminal();

        public Form1()
        {
            this.InitializeComponent();

            SWUpdateBackgroundWorker.DoWork += new DoWorkEventHandler(this.SWUpdateBackgroundWorker_DoWork);
            SWUpdateBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.SWUpdateBackgroundWorker_ProgressChanged);
            // ReportProgress throws InvalidOperationException unless this flag is true, so
            // programFirmware can only report progress through this worker because the flag is set
            // here.
            SWUpdateBackgroundWorker.WorkerReportsProgress = true;          
            SetupGetterBackgroundWorker.DoWork += new DoWorkEventHandler(this.SetupGetterBackgroundWorker_DoWork);
            NetinfoGetterBackgroundWorker.DoWork += new DoWorkEventHandler(this.NetinfoGetterBackgroundWorker_DoWork);

            // Reading Handle forces the window handle to exist before the form is shown.
            // FindTheHid receives it, and WM_DEVICECHANGE messages for this window arrive later in
            // WndProc.
            bool hidFound = HIDfunc.FindTheHid(this.Handle);
            if (hidFound)
            {
                connStateRRC = DeviceState.Attached;
                textStatus("RRC connected!");
            }
            else
            {
                connStateRRC = DeviceState.Detached;
                textStatus("RRC disconnected!");
            }

            // At this point textBoxSWPath still holds its designer text, because the saved path is
            // only loaded below. The burn-button check inside ButtonManager therefore sees that
            // text.
            ButtonManager(hidFound);

            tmr.Elapsed += new ElapsedEventHandler(this.tmr_Elapsed);
            // Each tick advances a visible countdown bar by its Step. The timer is started only
            // after a successful write on hardware below version 3.
            tmr.Interval = 1000; //ms

            textBoxSWPath.Text = settings.SWPath;
        }

        /// <summary>
        /// A visible bar below its Maximum gets one PerformStep per tick; once it equals Maximum it
        /// is hidden, the timer stops and the replug prompt appears. For example, the setup bar
        /// ranges 0–15 with step 1, so 15 ticks fill it and the 16th tick (about 16 s) hides it.
        /// The firmware bar ranges 0–30 and needs about 31 s.
        /// </summary>
        private void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (progressBarSetup.Visible)
            {
                if (progressBarSetup.Value == progressBarSetup.Maximum)
                {
                    this.showStepbarSetup(false);
                    tmr.Stop();

                    MessageBox.Show("Detach and attach the USB cable!", "RRC Manager", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    this.stepProgressBarSetup();
                }
            }

            // Both bars are checked on every tick. If both were visible, both would advance, and
            // the first to fill would stop the shared timer.
            if (progressBarFirmware.Visible)
            {
                if (progressBarFirmware.Value == progressBarFirmware.Maximum)
                {
                    this.showStepbarFirmware(false);
                    tmr.Stop();

                    MessageBox.Show("Detach and attach the USB cable!", "RRC Manager", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);                   
                }
                else
                {
                    this.stepProgressBarFirmware();
                }
            }
        }

        /// <summary>
        /// Fetches the net info text off the UI thread. It is shown in textBoxNetInfo on success,
        /// and the status box reports the outcome either way.
        /// </summary>
        private void NetinfoGetterBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {               
                string Netinfo = string.Empty;
                
                try
                {
                    // The flag true selects net info; false, as the other callers pass, selects
                    // the hardware version. Any exception in this inner block is discarded by the
                    // empty catch, with no status shown.
                    if(HIDfunc.getHWversionOrNetinfo(ref Netinfo, true))
                    {
                        this.setNetinfoText(Netinfo);
                        this.textStatus("Net info fetched");
                    }
                    else
                    {
                        this.textStatus("Failed getting Net info!");
                    }                  
                }
                catch
                {

                }
            }
            catch (Exception exp)
            {
                HandleException(this.Name + ":" + MethodBase.GetCurrentMethod(), exp);
            }
        }

        /// <summary>
        /// Reads the hardware version and the device setup, lets the user edit the setup in a modal
        /// dialog, and writes it back. After a successful write it starts the reboot countdown or
        /// hides the bar, depending on the hardware version.
        /// </summary>
        private void SetupGetterBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                int hwVersion = 0;
                string ErrMsg = string.Empty;
                string hwV = string.Empty;

                try
                {
                    if (HIDfunc.getHWversionOrNetinfo(ref hwV, false))
                    {
                        // A failed query or unparsable text leaves hwVersion at 0. That counts as
                        // below 3, so such a device gets the timed countdown.
                        hwVersion = Convert.ToInt32(hwV);
                    }
                }
                catch
                {

                }

                this.textStatus("Getting setup...");
                 // The worker is passed by ref so the HID layer can use it. A null result means
                 // failure, with the reason left in ErrMsg.
                 SetupInfo si = HIDfunc.getSetupInfo(ref SetupGetterBackgroundWorker, ref ErrMsg);

                if (si == null)
                {
                    this.textStatus("Failed getting setup info: " + ErrMsg);
                }
                else
                {
                    //set up status string from global setup info

                    this.textStatus("Setup fetched, length: " + si.setupDataLen + " bytes, SW version: " + si.SWversion[2] + "." + si.SWversion[3] + "!");

                    // Maps the setup to an editor form number: 0 means unsupported, and only
                    // number 1 has an editor here. Any other number falls to default and does
                    // nothing.
                    ushort setupFormNbr = SetupManager.versionSupported(si);

                    if (setupFormNbr == 0)
                    {
                        MessageBox.Show("Version not supported!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        switch (setupFormNbr)
                        {
                            case 1:
                                SetupForm1 SF1 = new SetupForm1(ref si);
                                // ShowDialog is called on the worker thread with no owner, so its
                                // modal loop runs there rather than blocking the main window's
                                // thread. After OK, the same si the dialog received is written
                                // back.
                                if (SF1.ShowDialog() == DialogResult.OK)
                                {                                  
                                    // Switched on just before setSetupInfo so that ReportProgress
                                    // calls on this worker do not throw.
                                    SetupGetterBackgroundWorker.WorkerReportsProgress = true;                                 

                                    if (HIDfunc.setSetupInfo(si, ref SetupGetterBackgroundWorker, ref ErrMsg))
                                    {
                                        this.textStatus("Setup saved, length: " + si.setupDataLen + " bytes, SW version: " + si.SWversion[2] + "." + si.SWversion[3] + "! Please wait, the RRC is now rebooting!");

                                        // Below hardware version 3, a 0–15 countdown of about 16 s
                                        // ends in the replug prompt. From version 3 on there is no
                                        // countdown, and the bar is only hidden.
                                        if (hwVersion < 3)
                                        {
                                            initProgressBarSetup(0, 15, 1);
                                            tmr.Start();
                                        }
                                        else
                                        {
                                            showStepbarSetup(false);
                                        }

                                        // The RRC reboots after a save, so all device controls
                                        // stay disabled until WndProc sees the device attached
                                        // again.
                                        ButtonManager(false);
                                    }
                                    else
                                    {
                                        this.textStatus("Failed saving setup info: " + ErrMsg);
                                    }
                                }
                                // Disposed whatever the dialog result was, since a form shown with
                                // ShowDialog is not disposed on close.
                                SF1.Dispose();
                                break;                                
                            default:
                                break;
                        }

                    }
                }
            }
            catch (Exception exp)
            {
                HandleException(this.Name + ":" + MethodBase.GetCurrentMethod(), exp);
            }
        }


        private void SWUpdateBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Raised on the thread that called RunWorkerAsync, which is the UI thread for a button
            // click, so the bar is set directly. The percentage must lie within the bar's range,
            // which is set to 0–100 just before programming.
            progressBarFirmware.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Programs the firmware file named in the path box, reporting progress through this
        /// worker. On success it starts the post-programming countdown or hides the bar; on failure
        /// or an exception it hides the bar.
        /// </summary>
        private void SWUpdateBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                int hwVersion = 0;
                string ErrMsg = string.Empty;
                string hwV = string.Empty;

                try
                {
                    if (HIDfunc.getHWversionOrNetinfo(ref hwV, false))
                    {
                        hwVersion = Convert.ToInt32(hwV);
                    }
                }
                catch
                {

                }

                this.textStatus("Transfering firmware...");
                // Sets the range to 0–100 to match the percentages that ProgressChanged writes
                // into Value.
                this.initProgressBarFirmware(0, 100, 1);
                                
                // textBoxSWPath.Text is read here on the worker thread. textStatus is passed as a
                // callback so the HID layer can post intermediate messages; it marshals itself to
                // the UI thread.
                if (HIDfunc.programFirmware(ref SWUpdateBackgroundWorker, textBoxSWPath.Text, ref ErrMsg, textStatus))
                {
                    this.textStatus("New firmware successfully transferred! The RRC is now programming the new firmware...");

                    if (hwVersion < 3)
                    {
                        // The same bar is reused as a 0–30 countdown, about 31 ticks, until the
                        // replug prompt. initProgressBarFirmware resets Value to 0 first, so the
                        // 100 reached during transfer does not carry over.
                        this.initProgressBarFirmware(0, 30, 1);
                        tmr.Start();
                    }
                    else
                    {
                        showStepbarFirmware(false);
                    }
                    
                    ButtonManager(false);
                }
                else
                {
                    this.textStatus("Failed programming new firmware: " + ErrMsg);
                    // A failed transfer hides the bar but leaves the buttons enabled, so the user
                    // can retry.
                    this.showStepbarFirmware(false);
                }

            }
            catch (Exception exp)
            {
                this.showStepbarFirmware(false);
                HandleException(this.Name + ":" + MethodBase.GetCurrentMethod(), exp);
            }
        }

        /// <summary>
        /// Shared by the four button setters and the menu-item setter below.
        /// </summary>
        delegate void SetEnabled(bool Enabled);

        /// <summary>
        /// Off the UI thread it re-calls itself through Invoke, which blocks until the UI thread
        /// has run it. In that second call InvokeRequired is false, and the property is set.
        /// </summary>
        protected void setButtonGetSWVersionEnabled(bool Enabled)
        {
            if (this.buttonGetSWVersion.InvokeRequired)
            {
                SetEnabled InvokeDelegate = new SetEnabled(setButtonGetSWVersionEnabled);
                this.Invoke(InvokeDelegate, Enabled);
            }
            else
            {
                this.buttonGetSWVersion.Enabled = Enabled;
            }
        }
        protected void setButtonGetSetupEnabled(bool Enabled)
        {
            if (this.buttonGetSetup.InvokeRequired)
            {
                SetEnabled InvokeDelegate = new SetEnabled(setButtonGetSetupEnabled);
                this.Invoke(InvokeDelegate, Enabled);
            }
            else
            {
                this.buttonGetSetup.Enabled = Enabled;
            }
        }

        protected void setButtonGetNetinfoEnabled(bool Enabled)
        {
            if (this.buttonGetNetInfo.InvokeRequired)
            {
                SetEnabled InvokeDelegate = new SetEnabled(setButtonGetNetinfoEnabled);
                this.Invoke(InvokeDelegate, Enabled);
            }
            else
            {
                this.buttonGetNetInfo.Enabled = Enabled;
            }
        }

        protected void setButtonBurnSWEnabled(bool Enabled)
        {
            if (this.buttonBurnSW.InvokeRequired)
            {
                SetEnabled InvokeDelegate = new SetEnabled(setButtonBurnSWEnabled);
                this.Invoke(InvokeDelegate, Enabled);
            }
            else
            {
                this.buttonBurnSW.Enabled = Enabled;
            }
        }

        delegate void InitProgressBarCallBack(int Min, int Max, int Step);

        // The bar helpers ask the form whether to Invoke: Mono answers InvokeRequired false for a
        // control that has no handle yet, as a hidden bar, on any thread.
        protected void initProgressBarFirmware(int Min, int Max, int Step)
        {
            if (this.InvokeRequired)
            {
                InitProgressBarCallBack InvokeDelegate = new InitProgressBarCallBack(initProgressBarFirmware);
                this.Invoke(InvokeDelegate, Min, Max, Step);
            }
            else
            {
                // Value is zeroed before the new range is applied. Otherwise, re-ranging a bar at
                // 100 to 0–30 would clamp Value to 30, and the next tick would find it already
                // full and end the countdown at once.
                this.progressBarFirmware.Value = 0;
                this.progressBarFirmware.Minimum = Min;
                this.progressBarFirmware.Maximum = Max;
                this.progressBarFirmware.Step = Step;
                this.progressBarFirmware.Visible = true;
            }
        }
        protected void initProgressBarSetup(int Min, int Max, int Step)
        {
            if (this.InvokeRequired)
            {
                InitProgressBarCallBack InvokeDelegate = new InitProgressBarCallBack(initProgressBarSetup);
                this.Invoke(InvokeDelegate, Min, Max, Step);
            }
            else
            {
                this.progressBarSetup.Value = 0;
                this.progressBarSetup.Minimum = Min;
                this.progressBarSetup.Maximum = Max;
                this.progressBarSetup.Step = Step;
                this.progressBarSetup.Visible = true;
            }
        }

        delegate void StepProgressBarCallBack();

        /// <summary>
        /// PerformStep adds Step and stops at Maximum. Because Value never overshoots, the equality
        /// check in tmr_Elapsed eventually succeeds.
        /// </summary>
        protected void stepProgressBarFirmware()
        {
            if (this.InvokeRequired)
            {
                StepProgressBarCallBack InvokeDelegate = new StepProgressBarCallBack(stepProgressBarFirmware);
                this.Invoke(InvokeDelegate);
            }
            else
            {
                progressBarFirmware.PerformStep();
            }
        }

        protected void stepProgressBarSetup()
        {
            if (this.InvokeRequired)
            {
                StepProgressBarCallBack InvokeDelegate = new StepProgressBarCallBack(stepProgressBarSetup);
                this.Invoke(InvokeDelegate);
            }
            else
            {
                progressBarSetup.PerformStep();
            }
        }

        delegate void ShowProgressBarCallBack(Boolean Show);

        /// <summary>
        /// Hides or shows the firmware bar without touching its range or value.
        /// </summary>
        public void showStepbarFirmware(Boolean Show)
        {
            if (this.InvokeRequired)
            {
                ShowProgressBarCallBack InvokeDelegate = new ShowProgressBarCallBack(showStepbarFirmware);
                this.Invoke(InvokeDelegate, Show);
            }
            else
            {
                this.progressBarFirmware.Visible = Show;
            }
        }

        public void showStepbarSetup(Boolean Show)
        {
            if (this.InvokeRequired)
            {
                ShowProgressBarCallBack InvokeDelegate = new ShowProgressBarCallBack(showStepbarSetup);
                this.Invoke(InvokeDelegate, Show);
            }
            else
            {
                this.progressBarSetup.Visible = Show;
            }
        }

        public delegate void SetTextCallback(string text);

        /// <summary>
        /// Besides the form's own callers, this method is handed to programFirmware as a callback,
        /// so it can be reached from the worker thread.
        /// </summary>
        private void textStatus(string Status)
        {
            if (this.textBoxStatus.InvokeRequired)
            {
                SetTextCallback InvokeDelegate = new SetTextCallback(textStatus);
                this.Invoke(InvokeDelegate, Status);
            }
            else
            {
                this.textBoxStatus.Text = Status;
            }
        }
        protected void setNetinfoText(string text)
        {
            if (this.textBoxNetInfo.InvokeRequired)
            {
                SetTextCallback InvokeDelegate = new SetTextCallback(setNetinfoText);
                this.Invoke(InvokeDelegate, text);
            }
            else
            {
                this.textBoxNetInfo.Text = text;
            }
        }

        private void textSWVersion(string text)
        {
            if (this.textBoxSWVersion.InvokeRequired)
            {
                SetTextCallback InvokeDelegate = new SetTextCallback(textSWVersion);
                this.Invoke(InvokeDelegate, text);
            }
            else
            {
                this.textBoxSWVersion.Text = text;
            }
        }
        private void textHWVersion(string text)
        {
            if (this.textBoxSWVersion.InvokeRequired)
            {
                SetTextCallback InvokeDelegate = new SetTextCallback(textHWVersion);
                this.Invoke(InvokeDelegate, text);
            }
            else
            {
                this.textBoxHWVersion.Text = text;
            }
        }

        /// <summary>
        /// Runs on the UI thread, so the version boxes are cleared directly. On success, Error
        /// receives the version text rather than an error.
        /// </summary>
        private void buttonGetSWVersion_Click(object sender, EventArgs e)
        {
            try
            {               
                string Error = string.Empty;
                byte[] SWVersion = null;

                textStatus("");
                textBoxSWVersion.Text = "";
                textBoxHWVersion.Text = "";

                if (HIDfunc.getSWversion(ref Error, ref SWVersion))
                {
                    this.textStatus("SW Version successfully retrieved");
                    this.textSWVersion(Error);
                }
                else
                {
                    this.textStatus("Failed getting SW version: " + Error);
                }

                // The hardware version is queried whenever SWVersion came back non-null, whatever
                // getSWversion returned. Its status message then replaces the software one.
                if (SWVersion != null)
                {
                    // Error is reused as the ref output for the hardware query, replacing whatever
                    // the software query left in it.
                    if (HIDfunc.getHWversionOrNetinfo(ref Error, false))
                    {
                        this.textStatus("HW Version successfully retrieved");
                        this.textHWVersion(Error);
                    }
                    else
                    {
                        this.textStatus("Failed getting HW version: " + Error);
                    }
                }
                else
                {
                    textHWVersion("n/a");
                }

            }
            catch (Exception exp)
            {
                HandleException(this.Name + ":" + MethodBase.GetCurrentMethod(), exp);
            }
        }

        /// <summary>
        /// Shows the module name, exception message and throwing method in a message box. Any
        /// exception raised while building or showing it is discarded, so this method never throws
        /// to its caller.
        /// </summary>
        public static void HandleException(string moduleName, Exception e)
        {
            try
            {
                string message = "Exception: " + e.Message +
                                    Environment.NewLine +
                                    "Module: " + moduleName +
                                    Environment.NewLine +
                                    "Method: " + e.TargetSite.Name;
                MessageBox.Show(message, "Unexpected Exception", MessageBoxButtons.OK);
            }
            catch (Exception)
            {

            }
        }      

        /// <summary>
        /// FilterIndex 1 preselects the .bin filter. RestoreDirectory puts the current directory
        /// back after the dialog closes. A chosen path is saved to settings at once.
        /// </summary>
        private void buttonSetSWPath_Click(object sender, EventArgs e)
        {
            textStatus("");
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = "c:\\";
            openFileDialog.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                textBoxSWPath.Text = openFileDialog.FileName;
                settings.SWPath = textBoxSWPath.Text;
                settings.Save();
            }
        }

        private void OnSWPathChanged(object sender, EventArgs e)
        {
            // Enables the burn button only for a non-empty path to an existing file while the
            // device is attached; any other case disables it.
            if (textBoxSWPath.Text.Length > 0 && File.Exists(textBoxSWPath.Text) &&(connStateRRC == DeviceState.Attached))
            {
                this.setButtonBurnSWEnabled(true);
            }
            else
            {
                this.setButtonBurnSWEnabled(false);
            }

            // The path is saved on every change, even when it is empty or names no file.
            settings.SWPath = textBoxSWPath.Text;
            settings.Save();
        }

        private void buttonBurnSW_Click(object sender, EventArgs e)
        {            
            // A click while this worker is still busy is ignored: RunWorkerAsync would throw.
            if (!this.SWUpdateBackgroundWorker.IsBusy)
            {
                this.SWUpdateBackgroundWorker.RunWorkerAsync();
            }
        }

        private void buttonGetSetup_Click(object sender, EventArgs e)
        {
            // A click while this worker is still busy is ignored: RunWorkerAsync would throw.
            if (!this.SetupGetterBackgroundWorker.IsBusy)
            {
                this.SetupGetterBackgroundWorker.RunWorkerAsync();
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // Releases the HID connection when the window closes. An exception here is
                // reported in a message box rather than thrown.
                HIDfunc.Shutdown();
            }
            catch (Exception exp)
            {
                HandleException(this.Name + ":" + MethodBase.GetCurrentMethod(), exp);
            }
        }

        /// <summary>
        /// Watches WM_DEVICECHANGE to follow device attach and detach and switch the controls
        /// accordingly. Every message, including this one, is then passed to the base WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == HIDfunctions.WM_DEVICECHANGE)
                {
                    connStateRRC = HIDfunc.OnDeviceChange(m);

                    // None means OnDeviceChange did not settle the state, so a fresh search
                    // decides. If the device is not found, the state stays None and neither the
                    // buttons nor the status change.
                    if (connStateRRC == DeviceState.None)
                    {
                        if (HIDfunc.FindTheHid(this.Handle))
                        {
                            connStateRRC = DeviceState.Attached;
                        }
                    }

                    if (connStateRRC == DeviceState.Attached)
                    {
                        ButtonManager(true);
                        textStatus("RRC connected!");
                    }
                    else if (connStateRRC == DeviceState.Detached)
                    {
                        ButtonManager(false);                       
                        textStatus("RRC disconnected!");
                    }                    
                }
                // If anything above throws, this call is skipped for that message, and the
                // exception is shown instead.
                base.WndProc(ref m);
            }
            catch (Exception exp)
            {
                HandleException(this.Name + ":" + MethodBase.GetCurrentMethod(), exp);
            }
        }

        /// <summary>
        /// Switches the terminal menu item and the three query buttons to the given state. The burn
        /// button has its own rule.
        /// </summary>
        private void ButtonManager(bool Enable)
        {
            setShowToolStripMenuItemEnabled(Enable);

            setButtonGetSWVersionEnabled(Enable);
            setButtonGetSetupEnabled(Enable);
            setButtonGetNetinfoEnabled(Enable);

            if (Enable)
            {
                // When enabling, the burn button only needs a non-empty path here, not an existing
                // file as in OnSWPathChanged. With an empty path it keeps whatever state it
                // already had. Disabling always turns it off.
                if (textBoxSWPath.Text.Length > 0)
                {
                    setButtonBurnSWEnabled(Enable);
                }
            }
            else
            {
                setButtonBurnSWEnabled(Enable);
            }
        }
        private void buttonGetNetInfo_Click(object sender, EventArgs e)
        {
            // The box is cleared on the UI thread before the worker starts, even when a click is
            // ignored because the worker is busy.
            textBoxNetInfo.Clear();
            // A click while this worker is still busy is ignored: RunWorkerAsync would throw.
            if (!NetinfoGetterBackgroundWorker.IsBusy)
            {
                NetinfoGetterBackgroundWorker.RunWorkerAsync();
            }
        }

        private void OnTabPageIndexChanged(object sender, EventArgs e)
        {
            // Selecting the tab at index 3 clears any earlier net info.
            if (this.tabControl1.SelectedIndex == 3)
            {
                textBoxNetInfo.Clear();
            }
        }


        protected void setShowToolStripMenuItemEnabled(bool Enabled)
        {
            // The check is made on the menu strip, which shares the form's UI thread, before the
            // item it owns is changed.
            if (this.menuStripMain.InvokeRequired)
            {
                SetEnabled InvokeDelegate = new SetEnabled(setShowToolStripMenuItemEnabled);
                this.Invoke(InvokeDelegate, Enabled);
            }
            else
            {
                this.showToolStripMenuItem.Enabled = Enabled;
            }
        }


        /// <summary>
        /// The terminal runs on its own thread. The menu item is disabled first so it cannot be
        /// opened twice. A new Thread is a foreground thread by default, so the process stays alive
        /// while the terminal is open.
        /// </summary>
        private void OnTerminalMenu(object sender, EventArgs e)
        {
            setShowToolStripMenuItemEnabled(false);
            System.Threading.Thread ts = new Thread(TerminalThreadProc);
            ts.Start();
        }

        private void TerminalThreadProc()
        {
            // A closed terminal dialog may have been disposed, so a fresh one is created;
            // otherwise the existing instance is reused.
            if (this.term == null || term.IsDisposed)
            {
                this.term = new Terminal();
            }

            // The terminal gets the form's own HIDfunctions instance, so both talk to the device
            // through one object.
            term.initTerminal(true, HIDfunc);
            term.ShowDialog();
            // ShowDialog blocks this thread until the terminal closes. Only then is the menu item
            // re-enabled, through Invoke, from this thread.
            setShowToolStripMenuItemEnabled(true);
        }
    }
}
