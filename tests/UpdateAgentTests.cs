/*
 * Drives the update agent's Form1 against card folders built on disk and checks which files it
 * writes to the /SYSTEM and /CAB partitions and which lines reach the log. The constructor takes a
 * fresh log path from Agent.Prepare, and Dispose calls Agent.RemovePartitions so one test's files
 * don't reach the next. Card lays out a card and hands it to Agent.UseCard; a test then opens the
 * form and installs or presses buttons. Refused checks one bad layout per call: the error panel
 * shows and /SYSTEM stays empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using UpdateAgent;
using Xunit;

namespace OSUpdate.Tests
{
    /// <summary>
    /// The update agent's Form1, as Program would run it behind its device check.
    /// </summary>
    public class UpdateAgentTests : IDisposable
    {
        private readonly string log;

        public UpdateAgentTests()
        {
            log = Agent.Prepare();
        }

        public void Dispose()
        {
            Agent.RemovePartitions();
        }

        /// <summary>
        /// A card in the layout that OSUpdateTool writes: _TALVAVEL_\OS with FL listing the
        /// files beside it; gives that OS folder.
        /// </summary>
        private static string Card(string version, params string[] listed)
        {
            string card = Files.NewFolder("card");
            string os = Path.Combine(card, "_TALVAVEL_", "OS");
            Directory.CreateDirectory(os);
            // A null version leaves version.cip out, which Refused expects to end in "File not
            // exist.".
            if (version != null)
            {
                File.WriteAllText(Path.Combine(os, "version.cip"), version + "\r\n");
            }
            // version.cip is already written above. Names with ".." get no file, yet FL still
            // lists them, so "..\x" names a file the card lacks.
            foreach (string name in listed.Where(name => name != "version.cip" && !name.Contains("..")))
            {
                // NK.bin gets 100000 bytes and every other file 1000; the Yes tests rebuild the
                // expected bytes with the same name and size.
                File.WriteAllBytes(Path.Combine(os, name), Files.Content(name, name == "NK.bin" ? 100000 : 1000));
            }
            // FL takes every name passed in, including the ones skipped above.
            File.WriteAllLines(Path.Combine(os, "FL"), listed);
            Agent.UseCard(card, Agent.CE);
            return os;
        }

        private static string[] Installed(string partition)
        {
            // The ordinal sort gives the asserted arrays a fixed order, and a missing partition
            // gives an empty array, which Refused checks with Assert.Empty.
            return Directory.Exists(partition) ? Directory.GetFiles(partition, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal).ToArray() : new string[0];
        }

        [Fact]
        public void Start_EndsOnADeviceItIsNotMadeFor()
        {
            // Main is static and non-public, so it is found through reflection.
            MethodInfo main = typeof(Form1).Assembly.GetType("UpdateAgent.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // A background thread can't keep the test process alive if Main hangs; Join then fails
            // after 10 seconds.
            Thread start = new Thread(delegate () { main.Invoke(null, null); });
            start.IsBackground = true;
            start.Start();
            Assert.True(start.Join(10000));
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void Load_TakesTheTextsOfUpdateAgentXml()
        {
            string xml = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "UpdateAgent.xml");
            string shipped = File.ReadAllText(xml);
            try
            {
                // Only the title, question and Yes texts are swapped, so exitButton must still
                // read "No".
                File.WriteAllText(xml, shipped.Replace(">UpdateAgent<", ">Agent<").Replace(">Update Image?<", ">Install?<").Replace(">Yes<", ">Go<"));
                Form1 agent = Agent.Open();
                Assert.Equal("Agent", agent.Text);
                Assert.Equal("Install?", Ui.Get<Label>(agent, "titleLabel").Text);
                Assert.Equal("Go", Ui.Get<Button>(agent, "updateButton").Text);
                Assert.Equal("No", Ui.Get<Button>(agent, "exitButton").Text);
                agent.Close();

                // With the XML gone, the form must fall back to its built-in texts.
                File.Delete(xml);
                agent = Agent.Open();
                Assert.Equal("UpdateAgent", agent.Text);
                Assert.Equal("Update Image?", Ui.Get<Label>(agent, "titleLabel").Text);
                Assert.Equal("Yes", Ui.Get<Button>(agent, "updateButton").Text);
                agent.Close();
            }
            finally
            {
                // Restores the shipped XML even when an assertion above fails, so later tests see
                // the real texts.
                File.WriteAllText(xml, shipped);
            }
        }

        [Fact]
        public void Yes_InstallsTheOsFilesAndColdBoots()
        {
            // FL lists version.cip too, and it still ends up in /SYSTEM once.
            Card("1.0.0.60", "NK.bin", "version.cip", "EBOOT.nb0");
            Form1 agent = Agent.Open();
            Agent.Install(agent, log, "COLDBOOT");

            Assert.Equal(Files.Content("NK.bin", 100000), File.ReadAllBytes("/SYSTEM/NK.bin"));
            Assert.Equal(Files.Content("EBOOT.nb0", 1000), File.ReadAllBytes("/SYSTEM/EBOOT.nb0"));
            // CP60Flag.111 is the one file in /SYSTEM that the card does not hold.
            Assert.Equal(new string[] { "/SYSTEM/CP60Flag.111", "/SYSTEM/EBOOT.nb0", "/SYSTEM/NK.bin", "/SYSTEM/version.cip" }, Installed("/SYSTEM"));
            Assert.Equal(100, Ui.Get<ProgressBar>(agent, "update_progressBar").Value);
            // Log lines can still arrive after Install returns, so this waits for all five and
            // compares them sorted.
            Ui.WaitFor(delegate { return File.ReadAllLines(log).Length == 5; });
            Assert.Equal(new string[] { "COLDBOOT", "MOUNT CAB", "MOUNT SYSTEM", "UNMOUNT CAB", "UNMOUNT SYSTEM" }, File.ReadAllLines(log).OrderBy(line => line, StringComparer.Ordinal));
            agent.Close();
        }

        [Fact]
        public void Yes_InstallsTheHpFilesIntoCab()
        {
            // Card returns the OS folder, so HP sits beside it under _TALVAVEL_.
            string hp = Path.Combine(Path.GetDirectoryName(Card("1.0.0.60", "NK.bin")), "HP");
            Directory.CreateDirectory(Path.Combine(hp, "Sub"));
            foreach (string name in new string[] { "App.cab", "AutoLoader.exe", "LoaderBackground.png", Path.Combine("Sub", "More.cab") })
            {
                File.WriteAllBytes(Path.Combine(hp, name), Files.Content(name, 2000));
            }
            Form1 agent = Agent.Open();
            Agent.Install(agent, log, "COLDBOOT");

            // Both .cab files land flat in Default, even More.cab from Sub, while the other files
            // go to the /CAB root.
            Assert.Equal(new string[] { "/CAB/AutoLoader.exe", "/CAB/Default/App.cab", "/CAB/Default/More.cab", "/CAB/LoaderBackground.png" }, Installed("/CAB"));
            Assert.Equal(Files.Content("App.cab", 2000), File.ReadAllBytes("/CAB/Default/App.cab"));
            Assert.Equal("FINISH", Ui.Get<Label>(agent, "msgLabel").Text);
            Assert.True(File.Exists("/SYSTEM/CP60Flag.111"));
            agent.Close();
        }

        [Fact]
        public void Yes_InstallsOnADeviceWithoutAPlatformValue()
        {
            Card("1.0.0.60", "NK.bin");
            // With this key deleted, the install must still go through.
            Registry.LocalMachine.DeleteSubKeyTree("Windows CE Tools");
            Form1 agent = Agent.Open();
            Agent.Install(agent, log, "COLDBOOT");

            Assert.Equal(Files.Content("NK.bin", 100000), File.ReadAllBytes("/SYSTEM/NK.bin"));
            agent.Close();
        }

        [Fact]
        public void Yes_RefusesACardThatDoesNotFit()
        {
            // Each delegate builds one layout, and each must be refused with the given message.
            Refused("File not exist.", delegate { File.Delete(Path.Combine(Card("1.0.0.60", "NK.bin"), "FL")); });
            Refused("File not exist.", delegate { Card(null, "NK.bin"); });
            Refused("Unavailable Image", delegate { Card("1.0.0.60", "FLASH.bin"); });
            Refused("Unavailable Image", delegate { Card("1.0.0.60", "Flash.bin"); });
            Refused("Unavailable Image", delegate
            {
                Card("1.0.0.60", "NK.bin");
                // The variable is set after the card; Refused clears it once its checks pass.
                Environment.SetEnvironmentVariable("WINCE_PLATFORM", "PocketPC");
            });
            Refused("Unavailable Image", delegate { Card("1.0.0.97", "NK.bin"); });
            Refused("File not exist.", delegate { Card("1.0.0.60", "NK.bin", "..\\x"); });
            // Across all the refusals, the log never records a cold boot.
            Assert.DoesNotContain("COLDBOOT", File.ReadAllLines(log));
        }

        private void Refused(string message, Action makeCard)
        {
            // Clears the previous case's partitions, so the empty /SYSTEM check covers only this
            // card.
            Agent.RemovePartitions();
            makeCard();
            Form1 agent = Agent.Open();
            Ui.Press(Ui.Get<Button>(agent, "updateButton"));
            Assert.True(Ui.Get<Panel>(agent, "panel1").Visible);
            Assert.Equal(message, Ui.Get<Label>(agent, "fileNotExistLabel").Text);
            Assert.Empty(Installed("/SYSTEM"));
            Ui.Press(Ui.Get<Button>(agent, "fileNotExistButton"));
            Assert.True(agent.IsDisposed);
            // Clears the platform variable set by one case, so later cases run without it.
            Environment.SetEnvironmentVariable("WINCE_PLATFORM", null);
        }

        [Fact]
        public void No_ClosesTheForm()
        {
            Form1 agent = Agent.Open();
            Ui.Press(Ui.Get<Button>(agent, "exitButton"));
            Assert.True(agent.IsDisposed);
        }
    }
}
