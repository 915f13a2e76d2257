/*
 * Applies a staged update by moving the files listed in a manifest inside the TempUpdate folder
 * into the working directory, then removing that folder and starting the main program. Main exits
 * unless the manifest exists; otherwise doUpdate reads it line by line and calls install for each
 * entry. Before moving a new file in, install checks its path with isInsideAppFolder and may
 * compare hashes with isFilesMatch or keep a numbered backup. Every step goes through log to both
 * the console and UpdateLog.txt, and all paths resolve against the current working directory.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace AutoUpdateExe
{
    class Program
    {
        const string _logFileName = "UpdateLog.txt";
        const string _tempFolderPath = "TempUpdate";
        /// <summary>
        /// Each manifest line holds four colon-separated fields: file name, overwrite flag, parent
        /// flag and backup flag, where "1" means set.
        /// </summary>
        const string _updateInfoFileName = "ExtractedFiles.txt";

        static void Main(string[] args)
        {
            // Without a manifest there is nothing to install, so the program ends silently.
            if (!File.Exists(Path.Combine(_tempFolderPath, _updateInfoFileName)))
                return;

            Console.WriteLine("Starting intallation in 3 seconds..");
            Thread.Sleep(3000);
            try
            {
                doUpdate();
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed manifest line, is logged, and the console
                // stays open until a key is pressed.
                log(String.Format("Unhandled exception!\n{0}", ex));
                Console.WriteLine("Press any key to close..");
                Console.ReadKey();
            }
            try
            {
                // Tries to start the log file after the run; any failure here is ignored.
                Process.Start(_logFileName);
            }
            catch { }
        }

        private static void doUpdate()
        {
            if (File.Exists(_logFileName))
            {
                try
                {
                    // Clearing the old log means each run's log holds only this installation.
                    File.Delete(_logFileName);
                }
                catch { }
            }
            log("Started installation");

            string parentFileOriginalName = null;

            foreach (string line in File.ReadAllLines(Path.Combine(_tempFolderPath, _updateInfoFileName)))
            {
                string[] lineParts = line.Split(':');
                string fileName = lineParts[0];
                // A line with fewer than four fields throws here or on the next two lines, which
                // stops the whole update.
                bool isOverwrite = lineParts[1] == "1";
                bool isParentFile = lineParts[2] == "1";
                bool isBackup = lineParts[3] == "1";

                install(fileName, isOverwrite, isParentFile, isBackup);

                if (isParentFile)
                {
                    // The parent entry carries a ".parent" suffix, so "App.exe.parent" gives
                    // "App.exe", which is started at the end; if several lines are parent entries,
                    // the last one wins.
                    parentFileOriginalName = fileName.Substring(0, fileName.Length - ".parent".Length);
                }
            }

            // This runs only after every listed file is installed, so a manifest without a parent
            // entry still installs all files but leaves the temp folder in place.
            if (parentFileOriginalName == null)
            {
                throw new Exception("Parent file not found.");
            }

            if (Directory.Exists(_tempFolderPath))
            {
                try
                {
                    Directory.Delete(_tempFolderPath, true);
                }
                catch
                {
                    File.Delete(Path.Combine(_tempFolderPath, _updateInfoFileName)); // Else the next start would install again
                }
            }

            Process.Start(parentFileOriginalName);

            log("Completed installation");
        }

        private static void install(string fileName, bool isOverwrite, bool isParentFile, bool isBackup)
        {
            // Names that resolve outside the working directory are rejected before any file is
            // touched.
            if (!isInsideAppFolder(fileName))
            {
                throw new Exception(String.Format("File '{0}' is outside the application folder.", fileName));
            }

            string updateNewFileName = Path.Combine(_tempFolderPath, fileName);

            log(String.Format("Installing '{0}'", updateNewFileName));

            if (isParentFile)
            {
                log("Renaming parent file to original name");
                string parentFileName = fileName;
                fileName = fileName.Substring(0, fileName.Length - ".parent".Length);
                // The stripped name is checked again because it is the target that gets replaced.
                if (!isInsideAppFolder(fileName))
                {
                    throw new Exception(String.Format("File '{0}' is outside the application folder.", fileName));
                }
                File.Move(Path.Combine(_tempFolderPath, parentFileName), updateNewFileName);
            }

            if (File.Exists(fileName))
            {
                // Parent files skip the overwrite, identical-content and backup checks and always
                // replace the existing file.
                if (!isParentFile)
                {
                    if (!isOverwrite)
                    {
                        log("Perserving original file");
                        return; // Do not continue
                    }
                    else if (isFilesMatch(fileName))
                    {
                        log("Skipping identical files");
                        return;
                    }
                    else if (isBackup)
                    {
                        // Make backup
                        string backupDir = Path.GetDirectoryName(fileName);
                        string backupFileName = Path.GetFileName(fileName);
                        int backupNo = 0;
                        string backupFileNameFull = Path.Combine(backupDir, String.Format("{0}.bak{1}", backupFileName, backupNo));
                        
                        // Finds the lowest free backup number: if "App.dll.bak0" exists, the copy
                        // goes to "App.dll.bak1", and so on.
                        while (File.Exists(backupFileNameFull)) { 
                            backupNo++;
                            backupFileNameFull = Path.Combine(backupDir, String.Format("{0}.bak{1}", backupFileName, backupNo));
                        }
                        log("Backing up original file");
                        File.Copy(fileName, backupFileNameFull);
                    }
                }

                log("Removing old file");
                File.Delete(fileName);
            }

            // Only names with a folder part need that folder created, since File.Move throws when
            // the target folder is missing.
            if (fileName.Contains(Path.DirectorySeparatorChar))
            {
                string fileFolder = fileName.Remove(fileName.LastIndexOf(Path.DirectorySeparatorChar));

                if (!Directory.Exists(fileFolder))
                {
                    log("Creating missing folder");
                    Directory.CreateDirectory(fileFolder);
                }
            }

            log("Writing new file");
            File.Move(updateNewFileName, fileName);
        }

        private static bool isInsideAppFolder(string path)
        {
            // The trailing separator stops a sibling such as "C:\AppOld\x" from matching the base
            // "C:\App\", and a name like "..\x" resolves to "C:\x", which also fails.
            string baseDir = Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static bool isFilesMatch(string originalName)
        {
            string updateFileName = Path.Combine(_tempFolderPath, originalName);

            // Hashes the installed file and its staged copy in full; equal digests make install
            // skip the entry.
            using (MD5 md5 = MD5.Create())
                return md5.ComputeHash(File.ReadAllBytes(originalName))
                            .SequenceEqual(md5.ComputeHash(File.ReadAllBytes(updateFileName)));
        }

        private static void log(string text)
        {
            // Opening in append mode and closing after each line keeps earlier entries on disk
            // even if the update throws later.
            using (StreamWriter sw = new StreamWriter(_logFileName, true))
            {
                sw.WriteLine(text);
            }
            Console.WriteLine(text);
        }
    }

}
