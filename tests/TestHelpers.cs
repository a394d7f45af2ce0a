using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using UpdateAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OSUpdate.Tests
{
    /// <summary>
    /// Presses, reads and waits on the forms under test, and answers the modal windows they open.
    /// </summary>
    static class Ui
    {
        public static T Get<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return (T)field.GetValue(owner);
                }
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>
        /// A click on the control as it stands, enabled or not.
        /// </summary>
        public static void Press(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static void WaitFor(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Idle(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            WaitFor(delegate { return DateTime.Now >= end; });
        }

        /// <summary>
        /// Runs the action and hands the first modal window that it opens to answer.
        /// </summary>
        public static void Answer(Action action, Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Modal)
                    {
                        timer.Stop();
                        answer(form);
                        return;
                    }
                }
            };
            timer.Start();
            action();
            timer.Stop();
        }

        /// <summary>
        /// The text of the message box that pressing the control shows, or null.
        /// </summary>
        public static string MessageOf(Control control)
        {
            string message = null;
            Answer(delegate { Press(control); }, delegate (Form box)
            {
                message = Get<string>(box, "msgbox_text");
                box.Close();
            });
            return message;
        }

        /// <summary>
        /// Presses a Browse button and picks the file in its dialog.
        /// </summary>
        public static void Choose(Control browse, string path)
        {
            Answer(delegate { Press(browse); }, delegate (Form dialog)
            {
                object fileDialog = Get<object>(dialog, "owner");
                Get<ComboBox>(fileDialog, "fileNameComboBox").Text = path;
                Get<Button>(fileDialog, "openSaveButton").PerformClick();
            });
        }
    }

    /// <summary>
    /// Folders, packages and the device's registry for the tests, all under the temp folder.
    /// </summary>
    static class Files
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "osupdate-tests");

        static Files()
        {
            // Mono reads this once, at the first use of the registry in the process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder("registry"));
        }

        public static string NewFolder(string name)
        {
            string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        public static byte[] Content(string name, int size)
        {
            byte[] data = new byte[size];
            new Random(name.GetHashCode()).NextBytes(data);
            return data;
        }

        /// <summary>
        /// A .clp package: version.cip with the version, and each named file of 1000 bytes
        /// but NK.bin, which takes more than one 409600-byte read, and an empty*, which is empty.
        /// </summary>
        public static string Package(string version, params string[] names)
        {
            string folder = NewFolder("package");
            File.WriteAllText(Path.Combine(folder, "version.cip"), version + "\r\n");
            foreach (string name in names)
            {
                File.WriteAllBytes(Path.Combine(folder, name), Content(name, name == "NK.bin" ? 500000 : name.StartsWith("empty") ? 0 : 1000));
            }
            string package = folder + ".clp";
            ZipFile.CreateFromDirectory(folder, package);
            return package;
        }

        public static string Splash()
        {
            string path = Path.Combine(NewFolder("splash"), "logo.bmp");
            File.WriteAllBytes(path, Content("logo.bmp", 3000));
            return path;
        }
    }

    /// <summary>
    /// The update agent's side: Unlock.exe on PATH with its log, the card in the registry,
    /// and \SYSTEM and \CAB, which are /SYSTEM and /CAB under MONO_IOMAP=all.
    /// </summary>
    static class Agent
    {
        public const string CE = "{733fbced-d7f5-46db-99d5-b96a8a7efdb8}";
        public static readonly string[] Partitions = { "/SYSTEM", "/CAB" };

        /// <summary>
        /// Gives the log that Unlock.exe writes from now on.
        /// </summary>
        public static string Prepare()
        {
            string bin = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin + ":"))
            {
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            }
            string log = Path.Combine(Files.NewFolder("unlock"), "unlock.log");
            Environment.SetEnvironmentVariable("UNLOCK_LOG", log);
            Environment.SetEnvironmentVariable("WINCE_PLATFORM", null);
            RemovePartitions();
            return log;
        }

        public static void RemovePartitions()
        {
            foreach (string partition in Partitions)
            {
                if (Directory.Exists(partition))
                {
                    Directory.Delete(partition, true);
                }
            }
        }

        public static void UseCard(string card, string platform)
        {
            Registry.LocalMachine.CreateSubKey(@"System\StorageManager\Profiles\SDMemory").SetValue("Folder", card.TrimStart('/').Replace('/', '\\'));
            Registry.LocalMachine.CreateSubKey("Windows CE Tools").SetValue("Platform", platform);
        }

        public static Form1 Open()
        {
            Form1 agent = new Form1();
            agent.Show();
            Application.DoEvents();
            return agent;
        }

        /// <summary>
        /// Presses Yes, then waits for Unlock.exe's last call.
        /// </summary>
        public static void Install(Form1 agent, string log, string lastCall)
        {
            Ui.Press(Ui.Get<Button>(agent, "updateButton"));
            Ui.WaitFor(delegate { return File.Exists(log) && Array.IndexOf(File.ReadAllLines(log), lastCall) >= 0; });
        }
    }
}
