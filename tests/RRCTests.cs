/*
 * Exercises the RRC manager's jobs through its real forms and helper classes, against a simulated
 * device held in a text file whose path each test puts in the RRC_DEVICE environment variable. The
 * constructor makes a fresh temporary folder and points the variable at a file in it. A test
 * counts as connected only after Plug writes that file. Private controls and fields are read by
 * reflection through Get, and WaitFor pumps messages until work done on other threads shows up in
 * the status box. Tests run one at a time because they all share the process-wide variable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using _RRC_Manager;
using Xunit;

// The simulated RRC is one device for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RRCManager.Tests
{
    /// <summary>
    /// The jobs, driven through Form1 as the program joins it, against the simulated RRC in a
    /// device file of each test's own.
    /// </summary>
    public class RRCTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets a folder
        /// of its own.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rrc-test-" + Guid.NewGuid().ToString("N"));
        private readonly string device;

        public RRCTests()
        {
            Directory.CreateDirectory(dir);
            device = Path.Combine(dir, "rrc-device.txt");
            // xUnit builds a new instance for every test, so this runs before each one; the
            // variable is process-wide, which is why parallel runs are turned off.
            Environment.SetEnvironmentVariable("RRC_DEVICE", device);
        }

        public void Dispose()
        {
            // The recursive delete also removes the ".bin" and ".away" companions of the device
            // file and any firmware images a test wrote.
            Directory.Delete(dir, true);
        }

        private void Plug(string hw)
        {
            // The verbatim string keeps a literal backslash-n in the net value;
            // NetInfoShowsTheDeviceText expects it to appear as a CRLF line break in the text box.
            File.WriteAllLines(device, new[] { "sw=1.0.2.5", "hw=" + hw, @"net=IP: 192.0.2.20\nMask: 255.255.255.0", "setup=00 00 01 02 11 22 33 44" });
        }

        private static T Get<T>(object owner, string name)
        {
            // GetField returns null when no private instance field has that name, so a renamed
            // control makes GetValue throw instead of returning a value.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static string Status(Form1 form)
        {
            return Get<TextBox>(form, "textBoxStatus").Text;
        }

        private static bool DeviceButtonsEnabled(Form1 form)
        {
            // All three device buttons and the menu item must be enabled at once.
            return new[] { "buttonGetSWVersion", "buttonGetSetup", "buttonGetNetInfo" }.All(b => Get<Button>(form, b).Enabled)
                && Get<ToolStripMenuItem>(form, "showToolStripMenuItem").Enabled;
        }

        private static Form1 Shown()
        {
            Form1 form = new Form1();
            // Showing creates the window and its handle, which the plain constructor used
            // elsewhere does not.
            form.Show();
            return form;
        }

        private static void Click(Form1 form, int tab, string button)
        {
            // The tab is selected first so that the button sits on the page being shown when it is
            // clicked.
            Get<TabControl>(form, "tabControl1").SelectedIndex = tab;
            Get<Button>(form, button).PerformClick();
        }

        /// <summary>
        /// Pumps this thread's messages, as the program's loop would, until the condition holds.
        /// </summary>
        private static void WaitFor(Func<bool> condition, bool pump = true)
        {
            // The 15-second limit makes the test fail with "timed out" instead of hanging; a
            // condition that already holds returns without sleeping.
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 15000, "timed out");
                if (pump)
                {
                    // Lets this thread handle queued window messages, so that updates posted to
                    // the form's thread can land.
                    Application.DoEvents();
                }
                // The short sleep keeps the loop from spinning between checks.
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits, without pumping, for a dialog that another thread shows: Mono's X11 driver can
        /// crash when two threads paint at once.
        /// </summary>
        private static T OpenDialog<T>() where T : Form
        {
            WaitFor(() => Application.OpenForms.OfType<T>().Any(f => f.Visible), false);
            return Application.OpenForms.OfType<T>().First();
        }

        [Fact]
        public void StartShowsTheConnectionAndTheSavedFirmwarePath()
        {
            using (Form1 form = new Form1())
            {
                // This form is built before Plug, so no device file exists yet.
                Assert.Equal("RRC disconnected!", Status(form));
                Assert.False(Get<Button>(form, "buttonGetSWVersion").Enabled);
                // The second form must show this path, so the value set here has to outlive this
                // form's disposal.
                Get<TextBox>(form, "textBoxSWPath").Text = device;
            }

            // Plugging only after the first form is disposed means the second form finds a device
            // at construction.
            Plug("2");
            using (Form1 form = new Form1())
            {
                Assert.Equal("RRC connected!", Status(form));
                Assert.True(DeviceButtonsEnabled(form));
                Assert.Equal(device, Get<TextBox>(form, "textBoxSWPath").Text);
                Assert.True(Get<Button>(form, "buttonBurnSW").Enabled);
            }
        }

        [Fact]
        public void GetShowsFirmwareAndHardwareVersion()
        {
            Plug("2");
            using (Form1 form = Shown())
            {
                // The asserts follow the click with no wait, so this fetch is finished when
                // PerformClick returns.
                Click(form, 0, "buttonGetSWVersion");
                Assert.Equal("1.0.2.5", Get<TextBox>(form, "textBoxSWVersion").Text);
                Assert.Equal("2", Get<TextBox>(form, "textBoxHWVersion").Text);
            }
        }

        [Fact]
        public void DeviceGoneBetweenTwoCallsFailsWithItsReason()
        {
            Plug("2");
            using (Form1 form = Shown())
            {
                // The form connected while the file existed, so only the next send finds the
                // device gone.
                File.Delete(device);
                Click(form, 0, "buttonGetSWVersion");
                Assert.Equal("Failed getting SW version: Sending to the RRC failed", Status(form));
                Assert.Equal("n/a", Get<TextBox>(form, "textBoxHWVersion").Text);
            }
        }

        [Fact]
        public void NetInfoShowsTheDeviceText()
        {
            Plug("2");
            using (Form1 form = Shown())
            {
                // Unlike the version fetch, this one completes later, hence the WaitFor below.
                Click(form, 3, "buttonGetNetInfo");
                // A second click during the fetch is ignored.
                Click(form, 3, "buttonGetNetInfo");
                WaitFor(() => Status(form) == "Net info fetched");
                Assert.Equal("IP: 192.0.2.20\r\nMask: 255.255.255.0", Get<TextBox>(form, "textBoxNetInfo").Text);
            }
        }

        [Fact]
        public void UnplugAndPlugAreFollowedByStatusAndButtons()
        {
            Plug("2");
            using (Form1 form = Shown())
            {
                // Moving the file away keeps its content so that it can be moved back; no click is
                // made, so the form must notice the change while WaitFor pumps.
                File.Move(device, device + ".away");
                WaitFor(() => Status(form) == "RRC disconnected!");
                Assert.False(Get<Button>(form, "buttonGetSWVersion").Enabled);

                File.Move(device + ".away", device);
                WaitFor(() => Status(form) == "RRC connected!");
                Assert.True(DeviceButtonsEnabled(form));
            }
        }

        [Fact]
        public void UpdateSendsTheFileAndTheDeviceComesBack()
        {
            Plug("3");
            byte[] image = new byte[1000];
            // Seed 1 makes the image the same on every run.
            new Random(1).NextBytes(image);
            string path = Path.Combine(dir, "fw.bin");
            File.WriteAllBytes(path, image);

            using (Form1 form = Shown())
            {
                Get<TextBox>(form, "textBoxSWPath").Text = path;
                Click(form, 1, "buttonBurnSW");
                // A second click during the transfer is ignored.
                Click(form, 1, "buttonBurnSW");
                WaitFor(() => Status(form).StartsWith("New firmware successfully transferred!"));
                // The simulated device stores the received image beside the device file with
                // ".bin" appended, and the byte comparison covers all 1000 bytes.
                Assert.Equal(image, File.ReadAllBytes(device + ".bin"));
                // Back to connected after the transfer means the device came back.
                WaitFor(() => Status(form) == "RRC connected!");
            }
        }

        [Fact]
        public void FirmwareThatIsMissingOrTooLargeIsRefused()
        {
            Plug("2");
            string path = Path.Combine(dir, "big.bin");
            // 256 × 1024 + 1 = 262,145 bytes, one byte over the size the test expects the device
            // to accept.
            File.WriteAllBytes(path, new byte[256 * 1024 + 1]);
            HIDfunctions hid = new HIDfunctions();
            using (Form window = new Form())
            {
                // FindTheHid takes a window handle, and a bare Form supplies one without Form1.
                Assert.True(hid.FindTheHid(window.Handle));
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
                string error = string.Empty;

                // The missing file fails first and its path appears in error; the empty callback
                // discards progress text.
                Assert.False(hid.programFirmware(ref worker, path + ".none", ref error, text => { }));
                Assert.Contains("big.bin.none", error);
                // error is passed by ref and overwritten, so this comparison sees only the second
                // message.
                Assert.False(hid.programFirmware(ref worker, path, ref error, text => { }));
                Assert.Equal("The RRC refused the data as too large", error);
                // A refused image leaves no ".bin" file behind.
                Assert.False(File.Exists(device + ".bin"));
            }
        }

        [Fact]
        public void GetSetupEditsAndWritesTheSetup()
        {
            Plug("3");
            using (Form1 form = new Form1())
            {
                // Clicked unshown: Mono's X11 driver can crash when this thread paints while the
                // worker's thread shows the editor.
                MethodInfo onClick = typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                // Invoking the protected OnClick raises Click on the hidden button without going
                // through PerformClick.
                onClick.Invoke(Get<Button>(form, "buttonGetSetup"), new object[] { EventArgs.Empty });
                WaitFor(() => Status(form).StartsWith("Setup fetched"));
                // From Plug's setup line the status reports four data bytes and version 1.2.
                Assert.Equal("Setup fetched, length: 4 bytes, SW version: 1.2!", Status(form));
                SetupForm1 editor = OpenDialog<SetupForm1>();
                // A second click while the editor is open is ignored.
                onClick.Invoke(Get<Button>(form, "buttonGetSetup"), new object[] { EventArgs.Empty });
                // Invoke runs the delegate on the thread that owns the editor's controls, and an
                // assertion that fails there is rethrown on this thread.
                editor.Invoke((MethodInvoker)delegate
                {
                    Assert.Equal("11 22 33 44", Get<TextBox>(editor, "textBoxSetup").Text);
                    // Lower-case hex typed here comes back upper case in the device file.
                    Get<TextBox>(editor, "textBoxSetup").Text = "11 22 ab cd";
                    Get<Button>(editor, "buttonOK").PerformClick();
                });

                WaitFor(() => Status(form).StartsWith("Setup saved"));
                // The four leading bytes stay as they were read, and only the data bytes change.
                Assert.Contains("setup=00 00 01 02 11 22 AB CD", File.ReadAllLines(device));
                WaitFor(() => Status(form) == "RRC connected!");
            }
        }

        [Fact]
        public void OnlySetupVersionOneHasAnEditor()
        {
            // Versions 1.7 and 2.0 show that only major version 1 maps to editor 1, while 0 means
            // no editor.
            Assert.Equal(1, SetupManager.versionSupported(new SetupInfo { SWversion = new byte[] { 0, 0, 1, 7 } }));
            Assert.Equal(0, SetupManager.versionSupported(new SetupInfo { SWversion = new byte[] { 0, 0, 2, 0 } }));
        }

        [Fact]
        public void EditorRefusesTextThatIsNotTheSetupsHexBytes()
        {
            SetupInfo si = new SetupInfo { SWversion = new byte[] { 0, 0, 1, 2 }, setupDataLen = 2, setupData = new byte[] { 0x11, 0x22 } };
            // Keeping the original array reference lets the end check that refused text never
            // replaced it.
            byte[] before = si.setupData;
            using (SetupForm1 editor = new SetupForm1(ref si))
            {
                editor.Show();
                // The three cases are a non-hex pair, one byte more than setupDataLen 2, and a
                // three-digit group; each must be refused.
                foreach (string text in new[] { "11 zz", "11 22 33", "11 122" })
                {
                    Get<TextBox>(editor, "textBoxSetup").Text = text;
                    Get<Button>(editor, "buttonOK").PerformClick();
                    Assert.NotEqual(DialogResult.OK, editor.DialogResult);
                    // Each refusal must also put text in the error label.
                    Assert.NotEqual(string.Empty, Get<Label>(editor, "labelError").Text);
                }
                Assert.Same(before, si.setupData);
            }
        }

        [Fact]
        public void TerminalSendsLinesToTheDeviceAndShowsItsReplies()
        {
            Plug("2");
            using (Form1 form = new Form1())
            {
                // As Form1's TerminalThreadProc sets it up, shown on this thread: Mono's X11
                // driver may crash when a dialog's thread ends beside a test's message pump.
                Terminal terminal = Get<Terminal>(form, "term");
                terminal.initTerminal(true, Get<HIDfunctions>(form, "HIDfunc"));
                terminal.Show();
                TextBox input = Get<TextBox>(terminal, "textBoxInput");
                input.Text = "version";
                Get<Button>(terminal, "buttonSend").PerformClick();
                string output = Get<TextBox>(terminal, "textBoxOutput").Text;
                // The output holds the sent line after "> " and then the reply line, each ending
                // in Environment.NewLine.
                Assert.Equal("> version" + Environment.NewLine + "version" + Environment.NewLine, output);

                input.Text = string.Empty;
                Get<Button>(terminal, "buttonSend").PerformClick();
                // Sending empty input adds nothing to the output.
                Assert.Equal(output, Get<TextBox>(terminal, "textBoxOutput").Text);
                // Disposing here closes the terminal before the form's using block ends.
                terminal.Dispose();
            }
        }
    }
}
