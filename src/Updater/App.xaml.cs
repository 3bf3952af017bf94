/*
 * Runs a single-instance updater that reads a four-line config beside the executable, fetches a
 * remote info file and compares the version on its second line with the local one. If the online
 * version is newer and the user agrees, it downloads a zip and copies its contents over the
 * application folder. Replaced files are first copied to Temp\Old so a failed copy can be rolled
 * back, and the Temp folder is removed afterwards. Failures are collected in the '#'-separated
 * Errors string and written, with the overall result, to TEMP.cfg before the configured program is
 * started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.IO.Compression;
using System.IO;

namespace Updater
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const string MutexName = "##||ThisApp||##";
        private readonly Mutex _mutex;
        private bool createdNew;

        public App()
        {
            // Asks for initial ownership of the named mutex; createdNew is false when another
            // process already created it, and that instance asks to shut down here.
            _mutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                Application.Current.Shutdown(0);
            }
        }

        /// <summary>
        /// Starts true and stays true when no update is found, the user declines, or the config
        /// cannot be read; only a failed download, parse or copy sets it false.
        /// </summary>
        bool ResultUpdate = true;
        public string text;
        /// <summary>
        /// Defaults that GetConfigFromFile overwrites when the matching config line has the
        /// expected prefix.
        /// </summary>
        public string VERSION = "1.0";
        public string UPDATE_INFO_LINK = "";
        public string UPDATE_DATA_LINK = "";
        public string APPNAME = "CalculMental.exe";

        /// <summary>
        /// Only a prefix: CheckUpdate appends the file ID taken from the configured link.
        /// </summary>
        string DownloadInfoLink = "https://drive.google.com/uc?export=download&id=";
        string DownloadDataLink = "https://drive.google.com/uc?export=download&id=";
        string RootFolder;
        /// <summary>
        /// Relative to RootFolder; UpdateAllFile turns them into the absolute paths stored in the
        /// two fields below.
        /// </summary>
        string TempFolder = @"Temp";
        string TempFolderDownl = @"Temp\New";
        string TempFolderFiles = @"Temp\Old";
        string tempfolderdown;
        string tempfolderfile;

        /// <summary>
        /// Every message is followed by '#', so the string is a '#'-terminated list that
        /// GenerateEndFile writes unchanged.
        /// </summary>
        string Errors = "";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Repeats the single-instance check so a second instance touches no file and launches
            // nothing.
            if (!createdNew)
                return;

            //Gettin Content

            RootFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // A missing or short config skips the check entirely, so the result stays true and
            // only Errors records the problem.
            if (GetConfigFromFile())
            {
                CheckUpdate();
            }

            // Runs after any outcome, including a failed config read, so TEMP.cfg describes this
            // run before the program is launched.
            GenerateEndFile();

            //Launch App
            LaunchApp();
            Application.Current.Shutdown(0);
        }

        private void LaunchApp()
        {
            System.Diagnostics.Process appExe = new System.Diagnostics.Process();
            // APPNAME is used as given and is not joined with RootFolder.
            appExe.StartInfo.FileName = APPNAME;
            appExe.StartInfo.Arguments = "";
            appExe.Start();
        }

        private void GenerateEndFile()
        {
            // The old file is deleted first so the two lines are its whole content; RESULT is
            // written as True or False.
            string path = RootFolder + "\\TEMP.cfg";
            if (File.Exists(path))
                File.Delete(path);

            string[] lines = new string[]
            {
                "RESULT=" + this.ResultUpdate.ToString(),
                "ERRORS=" + Errors
            };

            File.WriteAllLines(path, lines);
        }

        public bool GetConfigFromFile()
        {
            try
            {
                // Lines are read by position in the order VERSION, UPDATE_INFO_LINK,
                // UPDATE_DATA_LINK, APPNAME; a line with the wrong prefix keeps the field's
                // default, and fewer than four lines throws, which is caught below.
                string[] lines = File.ReadAllLines(RootFolder + "\\Update_Config.cfg");

                // 8 and 17 are the lengths of the 'VERSION=' or 'APPNAME=' prefixes and of the
                // 'UPDATE_INFO_LINK=' or 'UPDATE_DATA_LINK=' prefixes.
                if (lines[0].StartsWith("VERSION="))
                    VERSION = lines[0].Substring(8);
                if (lines[1].StartsWith("UPDATE_INFO_LINK="))
                    UPDATE_INFO_LINK = lines[1].Substring(17);
                if (lines[2].StartsWith("UPDATE_DATA_LINK="))
                    UPDATE_DATA_LINK = lines[2].Substring(17);
                if (lines[3].StartsWith("APPNAME="))
                    APPNAME = lines[3].Substring(8);

                return true;
            }
            catch (Exception e)
            {
                Errors += e.Message + "#";
                return false;
            }
        }

        public void CheckUpdate()
        {
            // A link that does not match the pattern yields an empty ID, leaving the bare prefix
            // as the URL.
            DownloadInfoLink += GetFileIDFromLink(UPDATE_INFO_LINK);
            DownloadDataLink += GetFileIDFromLink(UPDATE_DATA_LINK);

            // The resolved URLs are logged into Errors on every check, not only on failure.
            Errors += DownloadInfoLink + "#";
            Errors += DownloadDataLink + "#";

            try
            {
                StartCheckUpdate();
            }
            catch (Exception err)
            {
                Errors += err.Message + "#";
                ResultUpdate = false;
            }
        }

        private string GetFileIDFromLink(string link)
        {
            // Group 1 captures the ID between /file/d/ and /view in a sharing link; when there is
            // no match, Groups[1].Value is an empty string.
            Match m = Regex.Match(link, @"https:\/\/drive\.google\.com\/file\/d\/([0-9A-z \-_]*)\/view\?usp=sharing");

            return m.Groups[1].Value;
        }

        private string GetFileInfoFile()
        {
            try
            {
                WebClient client = new WebClient();
                System.IO.Stream stream = client.OpenRead(DownloadInfoLink);
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                return sr.ReadToEnd();
            }
            catch (Exception e)
            {
                throw e;
            }
            
        }

        private void StartCheckUpdate()
        {
            string content;
            string actual;
            try
            {
                content = GetFileInfoFile();
            }
            catch (Exception e)
            {
                ResultUpdate = false;
                Errors += e.Message + "#";
                // The failure is recorded here, and the wrapped exception is caught by
                // CheckUpdate, which appends its message as well.
                throw new Exception("Une erreur de téléchargement est survenue : \n" + e.Message);
            }

            actual = GetVersionsFromFile(content);

            Console.WriteLine($"Version actuel en ligne : {actual}");

            // Only a strictly newer online version prompts the user. Yes runs the update and its
            // result replaces ResultUpdate, No changes nothing, and Cancel only notes the
            // cancellation in Errors.
            if (CheckUpdateVersion(actual))
            {
                MessageBoxResult result = MessageBox.Show("Une nouvelle version est disponible voulez-vous la télécharger?", "Mise a jour", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
                switch (result)
                {
                    case MessageBoxResult.Yes:
                        ResultUpdate = UpdateAllFile();
                        break;
                    case MessageBoxResult.No:
                        break;
                    case MessageBoxResult.Cancel:
                        Errors += "Mise à jour annulé#";
                        break;
                }
            }
            else
                Console.WriteLine("No Update");
        }

        private string GetVersionsFromFile(string content)
        {
            // Expects the version on the second line, after the first 'V' and ended by a space;
            // for example 'App V1.4.2 stable' gives '1.4.2'. A line with no 'V' or no following
            // space throws, and the exception reaches CheckUpdate.
            string[] lines = content.Split('\n');

            string actual = "";

            string BETA = lines[1].Split('V')[1];
            int i = 0;

            while (BETA[i] != ' ')
            {
                actual += BETA[i];
                i++;
            }

            return actual;
        }

        private bool CheckUpdateVersion(string NewV)
        {
            // Compares numerically part by part: '1.0.1' against '1.0' is newer because the extra
            // part is reached, '1.2' against '1.10' is older since 2 < 10, and equal versions
            // return false. A non-numeric part makes int.Parse throw.
            string[] NewVersion = NewV.Split('.');
            string[] OldVersion = VERSION.Split('.');

            for (int a = 0; a < NewVersion.Length; a++)
            {
                if (a >= OldVersion.Length)
                    return true;

                if (int.Parse(NewVersion[a]) > int.Parse(OldVersion[a]))
                    return true;

                if (int.Parse(NewVersion[a]) < int.Parse(OldVersion[a]))
                    return false;
            }

            return false;
        }

        private bool UpdateAllFile()
        {
            bool res = true;

            // Temp\New receives the extracted update and Temp\Old the backups. Both are emptied
            // first so stale files are not installed and File.Copy into Temp\Old never meets an
            // existing file.
            string tempfolder = $"{this.RootFolder}\\{TempFolder}";
            this.tempfolderdown = $"{this.RootFolder}\\{TempFolderDownl}";
            this.tempfolderfile = $"{this.RootFolder}\\{TempFolderFiles}";

            //Delet File
            if (Directory.Exists(tempfolderdown)) Directory.Delete(tempfolderdown, true);
            if (Directory.Exists(tempfolderfile)) Directory.Delete(tempfolderfile, true);

            Directory.CreateDirectory(tempfolderdown);
            Directory.CreateDirectory(tempfolderfile);

            string temp_file = $"{tempfolderdown}\\Temp.zip";

            //Téléchargement
            WebClient myWebClient = new WebClient();
            // Download and extraction sit outside the try below, so their failures reach
            // CheckUpdate, which sets ResultUpdate false; no application file has been touched at
            // that point.
            myWebClient.DownloadFile(DownloadDataLink, temp_file);
            myWebClient.Dispose();
            ZipFile.ExtractToDirectory(temp_file, tempfolderdown);
            // The zip is removed before copying so it is not installed into the application
            // folder.
            File.Delete(temp_file);

            try
            {
                // An empty path_folder starts at the top of Temp\New; on any exception, the files
                // backed up so far are copied back.
                ReplaceFile(RootFolder, "");
            }
            catch(Exception e)
            {
                Errors = Errors + e.Message + "#";
                ReplaceFile_Cancel(RootFolder, "");
                res = false;
            }
            
            if (Directory.Exists(tempfolder)) Directory.Delete(tempfolder, true);

            return res;
        }

        private void ReplaceFile(string path_root, string path_folder)
        {
            string dir_from = CreatePath(path_root, TempFolderDownl, path_folder);

            List<string> dirs = Directory.EnumerateDirectories(dir_from).ToList();

            // Subfolders are handled first, depth first. Each gets a matching folder in the app
            // tree and in Temp\Old so later file copies and backups have a destination.
            foreach (string folder in dirs)
            {
                string name_folder = Path.GetFileName(folder);

                string from = CreatePath(path_root, path_folder, name_folder);
                string to = CreatePath(path_root, TempFolderFiles, path_folder, name_folder);

                if (!Directory.Exists(from))
                    Directory.CreateDirectory(from);

                Directory.CreateDirectory(to);

                Console.WriteLine("New Directory : " + from);

                ReplaceFile(path_root, CreatePath(path_folder, name_folder));
            }

            List<string> Files = Directory.EnumerateFiles(dir_from).ToList();

            foreach (string file in Files)
            {
                string name_file = Path.GetFileName(file);

                string destFile = CreatePath(path_root, path_folder, name_file);
                string Backup = CreatePath(path_root, TempFolderFiles, path_folder, name_file);

                string tempFile = CreatePath(dir_from, name_file);

                // An existing file is backed up to Temp\Old before it is replaced, while a new
                // file is simply copied. Files present only in the app folder are left untouched.
                if (File.Exists(destFile))
                {
                    File.Copy(destFile, Backup);
                    File.Delete(destFile);
                    File.Copy(tempFile, destFile);
                }
                else
                {
                    File.Copy(tempFile, destFile);
                }

                Console.WriteLine("File Change : " + destFile);
            }
        }


        private void ReplaceFile_Cancel(string path_root, string path_folder)
        {
            // Mirrors Temp\Old back onto the app folder with the same recursion as ReplaceFile.
            // Only files that had a backup are restored, so files the update newly added stay in
            // place.
            string temp_path = CreatePath(path_root, TempFolderFiles, path_folder);
            List<string> dirs = Directory.EnumerateDirectories(temp_path).ToList();

            foreach (string folder in dirs)
            {
                string name_folder = Path.GetFileName(folder);

                string root_path = CreatePath(path_root, path_folder, name_folder);

                if (!Directory.Exists(root_path))
                    Directory.CreateDirectory(root_path);

                Console.WriteLine("Cancel - New Directory : " + root_path);

                ReplaceFile_Cancel(path_root, CreatePath(path_folder, name_folder));
            }

            List<string> Files = Directory.EnumerateFiles(temp_path).ToList();

            foreach (string file in Files)
            {
                string name_file = Path.GetFileName(file);

                string file_root_path = CreatePath(path_root, path_folder, name_file);

                string fromFile = CreatePath(temp_path, name_file);

                if (File.Exists(file_root_path))
                {
                    // Copy failures are ignored per file so the restore continues with the
                    // remaining files.
                    try
                    {
                        File.Delete(file_root_path);
                        File.Copy(fromFile, file_root_path);
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    try
                    {
                        File.Copy(fromFile, file_root_path);
                    }
                    catch (Exception)
                    {

                    }
                }

                Console.WriteLine("Cancel - File Change : " + file_root_path);
            }
        }

        /// <summary>
        /// Joins segments with a backslash without normalising, so an empty segment such as the
        /// top-level path_folder produces consecutive separators.
        /// </summary>
        private string CreatePath(string a, string b)
        {
            return $"{a}\\{b}";
        }

        private string CreatePath(string a, string b, string c)
        {
            return $"{a}\\{b}\\{c}";
        }

        private string CreatePath(string a, string b, string c, string d)
        {
            return $"{a}\\{b}\\{c}\\{d}";
        }
    }
}
