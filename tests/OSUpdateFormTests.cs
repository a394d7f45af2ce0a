/*
 * Drives the running OSUpdateForm through its fields and the Ui, Files and Agent helpers. A test
 * gives the form a device by creating a folder with a SYSTEM folder and a registry platform value
 * and pointing RAPI_DEVICE at it. It then picks files, presses Update and checks the device or
 * card folder, the processes.log lines and the form's labels. Each test builds a new form in the
 * constructor and closes it in Dispose, and RAPI_DEVICE is cleared on both sides so a device never
 * carries over. UpdateAndWait comes before the assertions, since a transfer runs on the form's
 * transThread.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using OSUpdateTool;
using Xunit;

namespace OSUpdate.Tests
{
    /// <summary>
    /// OSUpdateForm as Program starts it, with the stand-in device folder that RAPI_DEVICE names.
    /// </summary>
    public class OSUpdateFormTests : IDisposable
    {
        private const string CE = Agent.CE;
        /// <summary>
        /// Platform values written under Windows CE Tools; together with CE, each selects a
        /// different target text, as the start test shows.
        /// </summary>
        private const string MOBILE = "{8786CEC0-7256-413A-BAA3-39B5F435A826}";
        private const string TAURUS = "{8007c3cf-78a8-44bf-99d0-d26980477a1a}";
        private readonly OSUpdateForm form;
        private string device;

        public OSUpdateFormTests()
        {
            Environment.SetEnvironmentVariable("RAPI_DEVICE", null);
            // Files points Mono's registry at a folder of the tests' before the form reads it.
            RuntimeHelpers.RunClassConstructor(typeof(Files).TypeHandle);
            form = new OSUpdateForm();
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            Environment.SetEnvironmentVariable("RAPI_DEVICE", null);
        }

        private T Get<T>(string name)
        {
            return Ui.Get<T>(form, name);
        }

        private void Connect(string platform)
        {
            // Each connection gets a new folder, so files from an earlier test or connection don't
            // show up on the device.
            device = Files.NewFolder("device");
            Directory.CreateDirectory(Path.Combine(device, "SYSTEM"));
            SetPlatform(platform);
            // RAPI_DEVICE is set last, after SYSTEM and the platform exist, so the device is
            // complete when it becomes visible to the form.
            Environment.SetEnvironmentVariable("RAPI_DEVICE", device);
        }

        private void SetPlatform(string platform)
        {
            // The registry is a folder tree: the platform is a file named Platform, and writing it
            // again switches the platform of a connected device.
            string key = Path.Combine(device, "registry", "HKEY_LOCAL_MACHINE", "Windows CE Tools");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "Platform"), platform);
        }

        private void WaitForTarget(string text)
        {
            // Polls for up to Ui.WaitFor's 20 seconds, pumping messages, until the target label
            // reads exactly text.
            Ui.WaitFor(delegate { return Get<Label>("targetLabel").Text == text; });
        }

        private void Choose(string image, string splash)
        {
            // A null path unchecks the box and empties its text, so one call sets both the image
            // and the splash choice in full.
            Get<CheckBox>("image_checkbox").Checked = image != null;
            Get<TextBox>("image_textBox").Text = image ?? "";
            Get<CheckBox>("splash_checkbox").Checked = splash != null;
            Get<TextBox>("splash_textBox").Text = splash ?? "";
        }

        /// <summary>
        /// Presses Update and waits for the transfer to end; gives the highest progress seen.
        /// </summary>
        private int UpdateAndWait()
        {
            int progress = 0;
            Ui.Press(Get<Button>("update_button"));
            Ui.WaitFor(delegate
            {
                // Progress is sampled on every poll and the highest kept, so the result doesn't
                // depend on the bar's value when the transfer ends.
                progress = Math.Max(progress, Get<ProgressBar>("update_progressBar").Value);
                Thread transfer = Get<Thread>("transThread");
                // transThread is null before Update starts a transfer; the wait ends only once it
                // exists and has finished.
                return transfer != null && !transfer.IsAlive;
            });
            // One more message pump lets UI work queued near the end of the transfer run before
            // callers read labels.
            Application.DoEvents();
            return progress;
        }

        private string[] Processes()
        {
            string log = Path.Combine(device, "processes.log");
            // Gives an empty list when the log doesn't exist.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        [Fact]
        public void Start_ShowsVersionAndFollowsTheDevice()
        {
            Assert.Equal("TalvaVel OS Update Tool", form.Text);
            Assert.NotNull(form.BackgroundImage);
            Assert.Equal("Ver: " + typeof(OSUpdateForm).Assembly.GetName().Version, Get<EvlaZo.ImageButton>("versionLabel").Text);
            // 2.5 seconds with no device gives the form time to poll for a target before its label
            // is read.
            Ui.Idle(2500);
            Assert.StartsWith("Search target...", Get<Label>("targetLabel").Text);
            Assert.False(Get<Button>("update_button").Enabled);

            Connect(CE);
            WaitForTarget("Device CE connect");
            Assert.True(Get<Button>("update_button").Enabled);
            SetPlatform(MOBILE);
            WaitForTarget("Device Mobile connect");
            SetPlatform(TAURUS);
            WaitForTarget("Taurus connect");
            // Clearing RAPI_DEVICE takes the device away; the form must notice and disable Update.
            Environment.SetEnvironmentVariable("RAPI_DEVICE", null);
            WaitForTarget("Unconnected");
            Assert.False(Get<Button>("update_button").Enabled);
        }

        [Fact]
        public void Browse_PutsTheChosenFileInItsBox()
        {
            string package = Files.Package("1.0.0.60", "NK.bin");
            string splash = Files.Splash();
            // Ui.Choose types the path into the dialog that the Browse button opens and presses
            // its open button.
            Ui.Choose(Get<Button>("imageBrowse_button"), package);
            Ui.Choose(Get<Button>("splashBrowse_button"), splash);
            Assert.Equal(package, Get<TextBox>("image_textBox").Text);
            Assert.True(Get<CheckBox>("image_checkbox").Checked);
            Assert.Equal(splash, Get<TextBox>("splash_textBox").Text);
            Assert.True(Get<CheckBox>("splash_checkbox").Checked);
        }

        [Fact]
        public void ThroughSdCardOrUsb_SwapsDriveListAndTarget()
        {
            Connect(CE);
            WaitForTarget("Device CE connect");
            // Update is disabled in SD card mode here and enabled again on return to USB while the
            // device is still connected.
            Ui.Press(Get<RadioButton>("sdCard_radioButton"));
            Assert.True(Get<ComboBoxEX>("SDcomboBox").Visible);
            Assert.False(Get<Label>("targetLabel").Visible);
            Assert.False(Get<Button>("update_button").Enabled);
            Ui.Press(Get<RadioButton>("usb_radioButton"));
            Assert.False(Get<ComboBoxEX>("SDcomboBox").Visible);
            Assert.True(Get<Label>("targetLabel").Visible);
            Assert.True(Get<Button>("update_button").Enabled);
        }

        [Fact]
        public void UpdateThroughUsb_SendsPackageAndSplashToTheDevice()
        {
            Connect(CE);
            string system = Path.Combine(device, "SYSTEM");
            // Old files on the device must be replaced, not kept beside the new ones.
            File.WriteAllText(Path.Combine(system, "NK.bin"), "old image");
            File.WriteAllText(Path.Combine(system, "VLOGO.bmp"), "old splash");
            WaitForTarget("Device CE connect");
            string splash = Files.Splash();
            Choose(Files.Package("1.0.0.60", "NK.bin", "EBOOT.nb0"), splash);
            // The peak progress must pass 50 for the transfer to count.
            Assert.True(UpdateAndWait() > 50);

            // NK.bin is 500000 bytes, more than one 409600-byte read, so this checks that the
            // chunks arrive whole and in order.
            Assert.Equal(Files.Content("NK.bin", 500000), File.ReadAllBytes(Path.Combine(system, "NK.bin")));
            Assert.Equal(Files.Content("EBOOT.nb0", 1000), File.ReadAllBytes(Path.Combine(system, "EBOOT.nb0")));
            Assert.Equal("1.0.0.60", File.ReadAllLines(Path.Combine(system, "version.cip"))[0]);
            // The splash is stored as VLOGO.bmp whatever its source name, logo.bmp here.
            Assert.Equal(File.ReadAllBytes(splash), File.ReadAllBytes(Path.Combine(system, "VLOGO.bmp")));
            Assert.True(File.Exists(Path.Combine(system, "CP60Flag.111")));
            // No files ending in _NEW or _OLD may be left in SYSTEM after a completed run.
            Assert.Empty(Directory.GetFiles(system, "*_NEW").Concat(Directory.GetFiles(system, "*_OLD")));
            // Exactly three programs run, in this order: mount SYSTEM, unmount it, then cold boot.
            Assert.Equal(new string[] { "Unlock.exe MOUNT SYSTEM", "Unlock.exe UNMOUNT SYSTEM", "Unlock.exe COLDBOOT" }, Processes());
            Assert.Equal("Transfer Complete", Get<Label>("update_label").Text);
            Assert.True(Get<Button>("update_button").Visible);
            Assert.True(Get<CheckBox>("image_checkbox").Enabled);
        }

        [Fact]
        public void UpdateThroughUsb_RefusesAnImageForAnotherDevice()
        {
            Connect(CE);
            WaitForTarget("Device CE connect");
            Choose(Files.Package("1.0.0.97", "NK.bin"), null);
            UpdateAndWait();

            Assert.Equal("Unavailable Image", Get<Label>("update_label").Text);
            Assert.Empty(Directory.GetFiles(Path.Combine(device, "SYSTEM")));
            Assert.DoesNotContain("Unlock.exe COLDBOOT", Processes());
        }

        [Fact]
        public void UpdateThroughUsb_FlagsAndColdBootsOnlyAfterAnImage()
        {
            // A splash alone, after an image went to an SD card, is sent with no flag or cold boot.
            WriteCard(Files.NewFolder("card"), Files.Package("1.0.0.60", "NK.bin"), null);
            // WriteCard left the form in SD card mode; this switches it back to USB.
            Ui.Press(Get<RadioButton>("usb_radioButton"));
            Connect(CE);
            WaitForTarget("Device CE connect");
            Choose(null, Files.Splash());
            UpdateAndWait();
            string system = Path.Combine(device, "SYSTEM");
            Assert.Equal("Transfer Complete", Get<Label>("update_label").Text);
            Assert.True(File.Exists(Path.Combine(system, "VLOGO.bmp")));
            Assert.False(File.Exists(Path.Combine(system, "CP60Flag.111")));
            Assert.DoesNotContain("Unlock.exe COLDBOOT", Processes());

            // A mobile image is named Flash.bin.
            SetPlatform(MOBILE);
            WaitForTarget("Device Mobile connect");
            Choose(Files.Package("1.0.0.60", "Flash.bin"), null);
            UpdateAndWait();
            // Once an image is sent, the flag file appears and the device is cold booted.
            Assert.True(File.Exists(Path.Combine(system, "CP60Flag.111")));
            Assert.Contains("Unlock.exe COLDBOOT", Processes());
        }

        [Fact]
        public void UpdateThroughUsb_EndsARunThatCannotSendAFile()
        {
            Connect(CE);
            WaitForTarget("Device CE connect");
            // An empty file, in the package or as the splash, cancels the run.
            string emptySplash = Path.Combine(Files.NewFolder("splash"), "empty.bmp");
            File.WriteAllBytes(emptySplash, new byte[0]);
            // Two runs: a package holding an empty file, then an empty splash; each must end with
            // Transfer Cancel and Update shown again.
            foreach (string[] choice in new string[][] { new string[] { Files.Package("1.0.0.60", "NK.bin", "empty.bin"), null }, new string[] { null, emptySplash } })
            {
                Choose(choice[0], choice[1]);
                UpdateAndWait();
                Assert.Equal("Transfer Cancel", Get<Label>("update_label").Text);
                Assert.True(Get<Button>("update_button").Visible);
            }

            // The device can't create the splash where a folder takes its name.
            string taken = Path.Combine(device, "SYSTEM", "VLOGO.bmp");
            File.Delete(taken);
            Directory.CreateDirectory(taken);
            Choose(null, Files.Splash());
            UpdateAndWait();
            Assert.True(Get<Button>("update_button").Visible);
            // A failed splash run leaves no flag and no cold boot.
            Assert.False(File.Exists(Path.Combine(device, "SYSTEM", "CP60Flag.111")));
            Assert.DoesNotContain("Unlock.exe COLDBOOT", Processes());
        }

        [Fact]
        public void UpdateThroughSdCard_WritesPackageAndFileList()
        {
            string card = Files.NewFolder("card");
            string splash = Files.Splash();
            WriteCard(card, Files.Package("1.0.0.60", "NK.bin"), splash);

            string os = Path.Combine(card, "_TALVAVEL_", "OS");
            // FL lists VLOGO.bmp first; the rest are compared as a sorted set, where ordinal order
            // gives NK.bin, VLOGO.bmp, version.cip because uppercase sorts before lowercase.
            Assert.Equal("VLOGO.bmp", File.ReadAllLines(Path.Combine(os, "FL"))[0]);
            Assert.Equal(new string[] { "NK.bin", "VLOGO.bmp", "version.cip" }, File.ReadAllLines(Path.Combine(os, "FL")).OrderBy(line => line, StringComparer.Ordinal));
            Assert.Equal(Files.Content("NK.bin", 500000), File.ReadAllBytes(Path.Combine(os, "NK.bin")));
            Assert.Equal(File.ReadAllBytes(splash), File.ReadAllBytes(Path.Combine(os, "VLOGO.bmp")));
            Assert.True(File.Exists(Path.Combine(os, "version.cip")));
            Assert.Equal("Transfer Complete", Get<Label>("update_label").Text);
        }

        /// <summary>
        /// An SD card update to the card folder, listed in the drive list as SDComboboxChange
        /// lists a card.
        /// </summary>
        internal void WriteCard(string card, string package, string splash)
        {
            Ui.Press(Get<RadioButton>("sdCard_radioButton"));
            ComboBoxEX drives = Get<ComboBoxEX>("SDcomboBox");
            // The card path gets a trailing slash and image index 0; index 0 is then selected,
            // which is the card when the list was empty.
            drives.Items.Add(new ComboBoxExItem(card + "/", 0));
            drives.SelectedIndex = 0;
            Choose(package, splash);
            UpdateAndWait();
        }

        [Fact]
        public void SdCard_IsInstalledByTheUpdateAgent()
        {
            string card = Files.NewFolder("card");
            WriteCard(card, Files.Package("1.0.0.60", "NK.bin"), Files.Splash());
            // UpdatePackages copies these from beside OSUpdateTool.exe, which here is the test host.
            string tool = Path.GetDirectoryName(typeof(OSUpdateForm).Assembly.Location).Replace(Path.Combine("tests", "bin"), Path.Combine("src", "OSUpdateTool", "bin"));
            Assert.True(File.Exists(Path.Combine(tool, "UpdateAgent.exe")));
            Assert.True(File.Exists(Path.Combine(tool, "UpdateAgent.xml")));

            // Prepare puts Unlock.exe's folder on PATH, gives a fresh log and clears /SYSTEM and
            // /CAB; UseCard then points the agent at the card folder with the CE platform.
            string log = Agent.Prepare();
            Agent.UseCard(card, CE);
            UpdateAgent.Form1 agent = Agent.Open();
            try
            {
                // Waits until Unlock.exe has logged COLDBOOT, the last call of an install.
                Agent.Install(agent, log, "COLDBOOT");
                string os = Path.Combine(card, "_TALVAVEL_", "OS");
                foreach (string name in new string[] { "NK.bin", "version.cip", "VLOGO.bmp" })
                {
                    // Each file on the card must match its copy in /SYSTEM byte for byte.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(os, name)), File.ReadAllBytes("/SYSTEM/" + name));
                }
            }
            finally
            {
                // The agent is closed and the partitions removed even when an assertion fails, so
                // later tests start without them.
                agent.Close();
                Agent.RemovePartitions();
            }
        }

        [Fact]
        public void Update_ChecksTheChoiceAndTheTargetFirst()
        {
            Button update = Get<Button>("update_button");
            string package = Files.Package("1.0.0.60", "NK.bin");
            Choose(null, null);
            // MessageOf presses Update and returns the message box text; the checks fire in turn:
            // nothing chosen, image checked with no path, splash checked with no path.
            Assert.Equal("Please select the file", Ui.MessageOf(update));
            Get<CheckBox>("image_checkbox").Checked = true;
            Assert.Equal("Please choose image file", Ui.MessageOf(update));
            Choose(package, null);
            Get<CheckBox>("splash_checkbox").Checked = true;
            Assert.Equal("Please choose splash", Ui.MessageOf(update));

            // The device goes away after Update was enabled.
            Choose(package, null);
            Connect(CE);
            WaitForTarget("Device CE connect");
            Environment.SetEnvironmentVariable("RAPI_DEVICE", null);
            // Pressed right after RAPI_DEVICE is cleared, Update is still enabled, so the press
            // itself must report the lost target.
            Assert.Equal("Can't Connect Target", Ui.MessageOf(update));
            WaitForTarget("Unconnected");
            Ui.Press(Get<RadioButton>("sdCard_radioButton"));
            // In SD card mode with no drive listed, Update reports no card.
            Assert.Equal("No SD Card", Ui.MessageOf(update));
            // None of the refused presses started a transfer or a device program.
            Assert.Null(Get<Thread>("transThread"));
            Assert.Empty(Processes());
        }
    }
}
