/*
 * Runs an update of the device image from the storage card. On load it sets the device type,
 * remaps a keypad button, goes full screen on a WINCE_DEVICE and applies optional texts from an
 * XML file. Pressing Yes mounts \SYSTEM and \CAB through Unlock.exe, checks the OS file list on
 * the card and copies each listed file into \SYSTEM. Then, if an HP folder exists, its whole tree
 * is copied into \CAB, and CreateFlag ends the run by unmounting and issuing COLDBOOT. Every copy
 * goes through FileCopy, which updates the progress bar from shared byte counters, so the phase
 * total must be summed before its copies start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;
using System.Xml;

namespace UpdateAgent
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Native keypad call: Load and Closing pass the same button ID with different key codes
        /// and no buffer.
        /// </summary>
        [DllImport("CP_Keypad.dll")]
        static extern int SetButtonAssignment(int buttonID, int keyCode, IntPtr buffer);

        #region __Define__
        public const int MOBILE_DEVICE = 0x30;
        public const int WINCE_DEVICE = 0x96;
        public const int TAURUS_DEVICE = 0x97;

        /// <summary>
        /// 40960 bytes: longer files are copied in chunks of this size, shorter ones in a single
        /// read.
        /// </summary>
        private const int BUFFER_SIZE = 10 * 4096;
        #endregion
        private string sUpdate = "UPDATE";
        private string sFinish = "FINISH";
        /// <summary>
        /// Set by CheckOS and compared with the image file names in UpdateFile.
        /// </summary>
        internal int deviceType = MOBILE_DEVICE;

        /// <summary>
        /// Set by UpdateFile when the list names FLASH.bin or NK.bin; CreateFlag then writes the
        /// flag file and clears it.
        /// </summary>
        bool bChangeFlash = false;
        /// <summary>
        /// Becomes true on the first CopyHPFile call, so only that outermost call starts the
        /// transfer.
        /// </summary>
        bool onceBool = false;

        /// <summary>
        /// Full paths of HP files, filled by CopyHPFile and copied in order by TransferHPFile.
        /// </summary>
        List<string> fileArray = new List<string>();
        /// <summary>
        /// Lines of the FL file: names relative to the card's OS folder.
        /// </summary>
        List<string> fileList = new List<string>();
        int TransferNum = 0;
        /// <summary>
        /// Byte total of the current phase; progress is readPosition * 100 / fileTotalSize.
        /// </summary>
        long fileTotalSize = 0;
        long readPosition = 0;
        
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Storage card folder name from the registry; it is set only by UpdateFile, so card paths
        /// are valid only after that call.
        /// </summary>
        string SDPath;
        private void Form1_Load(object sender, EventArgs e)
        {
            // The error panel and progress bar stay hidden until Yes is pressed.
            panel1.Hide();
            update_progressBar.Hide();

            CheckOS();
            SetButtonAssignment(27, 997, IntPtr.Zero);
            Rectangle rectold = new Rectangle();
            if (deviceType == WINCE_DEVICE)
            {
                FullScreenClass.SetFullScreen(true, ref rectold);
            }

            // Runs after InitializeComponent, so texts from the XML replace the designer texts.
            LoadXML();
        }

        private void Form1_Closing(object sender, CancelEventArgs e)
        {
            SetButtonAssignment(27, 998, IntPtr.Zero);
            Rectangle rectold = new Rectangle();
            if (deviceType == WINCE_DEVICE)
            {
                FullScreenClass.SetFullScreen(false, ref rectold);
            }
        }

        private void exitButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void fileNotExistButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void updateButton_Click(object sender, EventArgs e)
        {
            updateButton.Hide();
            exitButton.Hide();
            titleLabel.Text = "Update OS...";
            update_progressBar.Show();
            this.Refresh();
            
            // On failure the panel shows its label, "File not exist." unless changed, and its OK
            // button closes the form.
            if (!UnlockPartition())
            {
                panel1.Show();
                return;
            }
            
            // UpdateFile may have changed the label to "Unavailable Image"; the partitions mounted
            // above are unmounted again.
            if (!UpdateFile())
            {
                panel1.Show();
                MountPartition("UNMOUNT SYSTEM");
                MountPartition("UNMOUNT CAB");
                return;
            }

            // iTransNumber starts at zero and each FileCopy call advances it, so the passes take
            // entries 0, 1, 2 in order.
            for (int i = 0; i < fileList.Count; i++)
            {
                FileCopy("\\" + SDPath + "\\_TALVAVEL_\\OS\\" + fileList[iTransNumber], "\\SYSTEM\\" + fileList[iTransNumber]);
            }

            // The bar restarts for the HP phase; both counters are reset because CopyHPFile sums
            // the HP sizes afresh.
            if (Directory.Exists("\\" + SDPath + "\\_TALVAVEL_\\HP"))
            {
                titleLabel.Text = "Update HP...";
                update_progressBar.Value = 0;
                this.Refresh();
                fileTotalSize = 0;
                readPosition = 0;
                
                CopyHPFile("\\" + SDPath + "\\_TALVAVEL_\\HP");
            }
            else
            {
                CreateFlag();
            }
        }

        /// <summary>
        /// Walks subfolders first, so files of HP\Sub come before those of HP: for HP\a.txt and
        /// HP\Sub\b.txt, fileArray holds Sub\b.txt, then a.txt. Each file is opened only to add its
        /// length.
        /// </summary>
        private void CopyHPFile(string filePath)
        {
            // Only the first call sends, once its subfolders have added their files too.
            bool bFirstCall = !onceBool;
            onceBool = true;
            foreach (string subDir in Directory.GetDirectories(filePath))
            {
                CopyHPFile(subDir);
            }


            
            foreach (string sFilePath in Directory.GetFiles(filePath))
            {
                FileStream fileReadStream = new FileStream(sFilePath, FileMode.Open, FileAccess.Read);
                fileTotalSize = fileTotalSize + fileReadStream.Length;
                fileReadStream.Close();
                fileArray.Add(sFilePath);
            }

            if (bFirstCall)
            {
                TransferHPFile();
            }
        }

        /// <summary>
        /// Files lose their folder structure: two files with the same name from different folders
        /// go to the same destination, and the later entry in fileArray wins.
        /// </summary>
        private void TransferHPFile()
        {
            if (!Directory.Exists("\\CAB\\Default"))
            {
                Directory.CreateDirectory("\\CAB\\Default");
            }
            
            for (int i = 0; i < fileArray.Count; i++)
            {
                string destPath;
                // These two names go to the \CAB root; every other file goes to \CAB\Default.
                if (Path.GetFileName(fileArray[TransferNum]) != "AutoLoader.exe" && Path.GetFileName(fileArray[TransferNum]) != "LoaderBackground.png")
                {
                    destPath = "\\CAB\\Default\\" + Path.GetFileName(fileArray[TransferNum]);
                }
                else
                {
                    destPath = "\\CAB\\" + Path.GetFileName(fileArray[TransferNum]);
                }
                FileCopy(fileArray[TransferNum], destPath);
                TransferNum++;
            }

            // sFinish is "FINISH" unless UpdateAgent.xml replaced it.
            msgLabel.Text = sFinish;

            CreateFlag();
        }

        private void CheckOS()
        {
            string deviceName = SystemSettings.Platform.ToString();
            // Culture-sensitive string order: "WinCEGeneric" sorts after "WinCE" and selects
            // WINCE_DEVICE, while "PocketPC" sorts before it and gives MOBILE_DEVICE.
            if (deviceName.CompareTo("WinCE") > 0)
            {
                deviceType = WINCE_DEVICE;
                return;
            }
            deviceType = MOBILE_DEVICE;
        }

        private void LoadXML()
        {
            XmlDocument xmldoc = new XmlDocument();

            // UpdateAgent.xml must sit beside the executable; without it the designer texts stay.
            if (!File.Exists(Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath) + "\\UpdateAgent.xml"))
                return;

            // Load is outside the try, so a malformed file throws out of Form1_Load.
            xmldoc.Load(Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath) + "\\UpdateAgent.xml");

            try
            {
                // A missing node gives a NullReferenceException, which the empty catch swallows,
                // keeping the texts already set.
                XmlNode xmlnode = xmldoc.SelectSingleNode("//Form//mainForm");      

                this.Text = xmlnode.SelectSingleNode("Text").InnerText;

                XmlNode labelNode = xmlnode.SelectSingleNode("Label");
                titleLabel.Text = labelNode.SelectSingleNode("titleLabel").InnerText;
                sUpdate = labelNode.SelectSingleNode("msgLabel//Update").InnerText;
                sFinish = labelNode.SelectSingleNode("msgLabel//Finish").InnerText;
                fileNotExistLabel.Text = labelNode.SelectSingleNode("fileNotExistLabel").InnerText;

                XmlNode buttonNode = xmlnode.SelectSingleNode("Button");
                updateButton.Text = buttonNode.SelectSingleNode("updateButton").InnerText;
                exitButton.Text = buttonNode.SelectSingleNode("exitButton").InnerText;
                fileNotExistButton.Text = buttonNode.SelectSingleNode("fileNotExistButton").InnerText;
            }
            catch { }
        }

        /// <summary>
        /// Returns false at the first failed check; on success fileList, bChangeFlash and
        /// fileTotalSize are filled for the OS copy.
        /// </summary>
        private bool UpdateFile()
        {
            RegistryKey profileKey = null;
            RegistryKey sdMemoryKey = null;
            profileKey = Registry.LocalMachine;

            // The SDMemory profile's Folder value names the card's root folder.
            sdMemoryKey = profileKey.OpenSubKey("System\\StorageManager\\Profiles\\SDMemory", true);
            if (sdMemoryKey == null)
            {
                profileKey.Close();
                return false;
            }
            SDPath = sdMemoryKey.GetValue("Folder").ToString();
            sdMemoryKey.Close();

            // FL lists the image files, one name per line; without it nothing is updated.
            if (!File.Exists("\\" + SDPath + "\\_TALVAVEL_\\OS\\FL"))
            {
                return false;
            }

            #region checkDeviceType
            int updateImageType = 0;
            StreamReader strmV = null;
            try
            {
                strmV = File.OpenText("\\" + SDPath + "\\_TALVAVEL_\\OS\\version.cip");
                string checkTemp = strmV.ReadLine();
                string[] versionTemp = checkTemp.Split('.');
                if (versionTemp[3] == "60")
                {
                    updateImageType = WINCE_DEVICE;
                }
                else if (versionTemp[3] == "97")
                {
                    updateImageType = TAURUS_DEVICE;
                }
                strmV.Close();
            }
            catch
            {
                if (strmV != null)
                {
                    strmV.Close();
                }
                return false;
            }
            #endregion

            #region buildFileList
            // Every line is kept, blank ones too; a blank name fails IsImageEntryName below.
            StreamReader strmL = File.OpenText("\\" + SDPath + "\\_TALVAVEL_\\OS\\FL");
            while (!strmL.EndOfStream)
            {
                fileList.Add(strmL.ReadLine());
            }
            strmL.Close();

            for (int i = 0; i < fileList.Count; i++)
            {
                // Case-insensitive: FLASH.bin is accepted only on MOBILE_DEVICE and NK.bin only on
                // WINCE_DEVICE.
                if (string.Compare(fileList[i], "FLASH.bin", true) == 0 && deviceType != MOBILE_DEVICE)
                {
                    fileNotExistLabel.Text = "Unavailable Image";
                    return false;
                }
                else if (string.Compare(fileList[i], "NK.bin", true) == 0 && deviceType != WINCE_DEVICE)
                {
                    fileNotExistLabel.Text = "Unavailable Image";
                    return false;
                }
            }
           

            RegistryKey pProfileKey = null, ceToolsKey = null;
            pProfileKey = Registry.LocalMachine;
            ceToolsKey = profileKey.OpenSubKey("Windows CE Tools", true);
            // A device without the key has no platform to check the image against.
            string checkPlatformType = null;
            if (ceToolsKey != null)
            {
                checkPlatformType = (string)ceToolsKey.GetValue("Platform");
                ceToolsKey.Close();
            }
            pProfileKey.Close();
            // Each of these platform values requires its own image type; a missing key or any
            // other value skips both checks.
            if (checkPlatformType == "{733fbced-d7f5-46db-99d5-b96a8a7efdb8}" && updateImageType != WINCE_DEVICE)
            {
                fileNotExistLabel.Text = "Unavailable Image";
                return false;
            }
            else if (checkPlatformType == "{8007c3cf-78a8-44bf-99d0-d26980477a1a}" && updateImageType != TAURUS_DEVICE)
            {
                fileNotExistLabel.Text = "Unavailable Image";
                return false;
            }

            // Every entry must be a relative name with no dot-only segment and must exist in the
            // card's OS folder.
            for (int i = 0; i < fileList.Count; i++)
            {
                if (string.Compare(fileList[i], "FLASH.bin", true) == 0 || string.Compare(fileList[i], "NK.bin", true) == 0)
                {
                    bChangeFlash = true;
                }
                if (!IsImageEntryName(fileList[i]))
                {
                    return false;
                }
                if (!File.Exists("\\" + SDPath + "\\_TALVAVEL_\\OS\\" + fileList[i]))
                {
                    return false;
                }
            }




            // All sizes are summed before any copy starts, so the bar can reach 100 at the last
            // byte.
            foreach (string sFilePath in fileList.ToArray())
            {
                FileStream fileReadStream = new FileStream("\\" + SDPath + "\\_TALVAVEL_\\OS\\" + sFilePath, FileMode.Open, FileAccess.Read);
                fileTotalSize = fileTotalSize + fileReadStream.Length;
                fileReadStream.Close();
            }

            #endregion

            return true;
        }

        /// <summary>
        /// Counts FileCopy calls in both phases; the OS loop uses it as its index.
        /// </summary>
        int iTransNumber = 0;

        /// <summary>
        /// Accepts relative names such as "NK.bin" or "sub\x.bin"; rejects empty, rooted or
        /// drive-qualified names and any segment like ".." or "...".
        /// </summary>
        private static bool IsImageEntryName(string name)
        {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.IndexOf(':') >= 0)
                return false;
            foreach (string part in name.Split('\\', '/'))
            {
                string p = part.Trim();
                // A single "." passes; segments are trimmed first, so " .. " is rejected too.
                if (p.Length > 1 && p.Trim('.').Length == 0)
                    return false;
            }
            return true;
        }

        public delegate void InvokeProgress(int value);
        /// <summary>
        /// Streams are kept in fields, and each call closes any left open by an earlier call before
        /// it opens new ones.
        /// </summary>
        FileStream fileWriteStream = null;
        FileStream fileReadStream = null;
        byte[] buffer;
        private void FileCopy(string fileFullPath, string destFullPath)
        {
            iTransNumber++;
            if (fileReadStream != null)
            {
                fileReadStream.Close();
            }
            fileReadStream = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read);
            if (fileWriteStream != null)
            {
                fileWriteStream.Close();
            }
            // FileMode.Create replaces any existing file at the destination.
            fileWriteStream = new FileStream(destFullPath, FileMode.Create, FileAccess.Write);

            long fileLength = fileReadStream.Length;
            // A 100000-byte file is copied as 40960, 40960 and 18080 bytes, with a progress update
            // after each chunk.
            if (fileLength > BUFFER_SIZE)
            {
                buffer = new byte[BUFFER_SIZE];
                int perReadLength = 0;
                long transLength = 0;
                while (transLength < fileLength)
                {
                    perReadLength = fileReadStream.Read(buffer, 0, BUFFER_SIZE);
                    fileWriteStream.Write(buffer, 0, perReadLength);
                    transLength = transLength + perReadLength;
                    readPosition = readPosition + perReadLength;
                    InvokeProgress progress = new InvokeProgress(SynchProgressBar);
                    // With a total of 120000 and readPosition 30000, the bar is set to 25; a total
                    // of zero throws here.
                    this.Invoke(progress, new object[] { (int)(readPosition * 100 / fileTotalSize) });
                }
            }
            else
            {
                buffer = new byte[fileLength];
                int readLength = fileReadStream.Read(buffer, 0, (int)fileLength);
                fileWriteStream.Write(buffer, 0, readLength);
                readPosition = readPosition + readLength;
                InvokeProgress progress = new InvokeProgress(SynchProgressBar);
                this.Invoke(progress, new object[] { (int)(readPosition * 100 / fileTotalSize) });
            }
            fileReadStream.Close();
            fileWriteStream.Close();
        }

        /// <summary>
        /// Mounts only the partitions whose folder is missing; returns true only if both folders
        /// exist afterwards.
        /// </summary>
        private bool UnlockPartition()
        {
            if (!Directory.Exists("\\SYSTEM"))
            {
                MountPartition("MOUNT SYSTEM");
            }

            if (!Directory.Exists("\\CAB"))
            {
                MountPartition("MOUNT CAB");
            }

            // MountPartition does not wait for Unlock.exe, so a fixed one-second pause comes
            // before the check.
            System.Threading.Thread.Sleep(1000);
            return Directory.Exists("\\SYSTEM") && Directory.Exists("\\CAB");
        }

        /// <summary>
        /// Reports only whether Unlock.exe started, not whether it succeeded; Close releases the
        /// handle and leaves the process running.
        /// </summary>
        private bool MountPartition(string arg)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();

            process.StartInfo.FileName = "Unlock.exe";
            process.StartInfo.Arguments = arg;
            process.StartInfo.UseShellExecute = false;
            bool result = process.Start();
            process.Close();

            return result;
        }

        public void SynchProgressBar(int value)
        {
            update_progressBar.Value = value;
        }

        private void CreateFlag()
        {
            if(bChangeFlash)
            {
                bChangeFlash = false;
                // An empty marker file in \SYSTEM, written before that partition is unmounted.
                FileStream fileStream = System.IO.File.Create("\\SYSTEM\\CP60Flag.111");
                fileStream.Close();
            }
            try
            {
                MountPartition("UNMOUNT SYSTEM");
                MountPartition("UNMOUNT CAB");
            }
            catch { }
            // COLDBOOT is outside the try and runs after the unmount requests.
            MountPartition("COLDBOOT");
        }
    }
}
