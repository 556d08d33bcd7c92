/*
 * A command-line tool that extracts the parts of zip packages (.isp* files) into a target folder
 * and can optionally install the .msp patches it finds. Main lowercases the arguments and turns a
 * leading '-' into '/', sets up logging, and hands the list to Unzipper.Unzip. Unzip works out the
 * target folder and the source files from the arguments, and UnzipFiles handles each file. For
 * each file, UnzipFiles.ExtractPatch writes every package part to disk and, with /i, msiexec then
 * runs on the extracted patches. The process exit code is the number of files that extracted
 * successfully, or -1 if no target or no files were found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Siemens.Automation.Setup.Sia.SiaUnzip
{
    /// <summary>
    /// Entry point: it normalizes the arguments, picks the mode, runs the extraction, and can
    /// delete the log file afterwards.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Exit code used when the tool only shows help.
        /// </summary>
        const int success = 0;
        /// <summary>
        /// Module of the running assembly; it supplies both the executable name shown in help and
        /// the folder that "." and the no-argument scan refer to.
        /// </summary>
        private static Module mod;
        private static string szExe;
        /// <summary>
        /// Folder holding the executable; Unzip uses it as the meaning of a "." argument.
        /// </summary>
        private static string szAppPath;

        /// <summary>
        /// Arguments are handled in this order: help, the implicit install mode, logging setup, the
        /// delete flag, the unzip flags, the unzip itself, and finally the log cleanup.
        /// </summary>
        static void Main(string[] args)
        {
            // Convert args to lower case and replace - with / allways
            List<string> ListArgs = new List<string>();

            Assembly assembly = Assembly.GetExecutingAssembly();
            mod = assembly.GetModules()[0];
            szExe = Path.GetFileName(mod.FullyQualifiedName);
            szAppPath = Path.GetDirectoryName(mod.FullyQualifiedName);
            
            // Every argument is lowercased, including paths, so "-X" becomes "/x" and "C:\Pkg"
            // becomes "c:\pkg".
            foreach (string argItem in args)
            {
                string newParam;                
                // Only a leading dash is replaced, so "-scanrec" becomes "/scanrec" while dashes
                // inside a path are left alone.
                if (argItem.StartsWith("-", StringComparison.OrdinalIgnoreCase))
                {
                    newParam = "/" + argItem.Substring(1);
                }
                else
                {
                    newParam = argItem;
                }
                ListArgs.Add(newParam.ToLowerInvariant());
            }

            // A bit lame, but ok
            if (ListArgs.Contains("/h") || ListArgs.Contains("/?"))
            {
                // Help wins over all other options, even when they are given together.
                ShowInfo();
                Environment.ExitCode = success;
                return;
            }

            // The test uses the raw args, so an empty argument list is the only case that can
            // trigger the automatic install.
            if (args.Length == 0)
            {
                // if called without parameters->parse only-> : 
                
                string[] files;
                bool isSiaAvailable=false;
                bool hasIsp=false;
                // Scans only the executable's own folder, not its subfolders, looking for the
                // named executable and for any file whose extension begins with ".isp".
                files = System.IO.Directory.GetFiles(szAppPath);
                foreach (string file in files)
                {
                    if (string.Compare(Path.GetFileName(file), "sia2.exe", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        isSiaAvailable = true;
                    }
                    if (Path.GetExtension(file).StartsWith(".isp", StringComparison.OrdinalIgnoreCase))
                    {
                        hasIsp = true;
                    }
                }

                // The arguments are added only if that executable is absent, an .isp* file is
                // present, and ispTool.config.direct exists. File.Exists resolves that name
                // against the current working directory.
                if (!isSiaAvailable)
                {
                    if (hasIsp && File.Exists("ispTool.config.direct"))
                    {
                        // This builds the command "/i /scanrec .": install every .isp* file found
                        // recursively under the executable's folder. The list then has three
                        // items, so it passes the count check below.
                        ListArgs.Add("/i");
                        ListArgs.Add("/scanrec");
                        ListArgs.Add(".");
                    }
                } 
                
            }

            
            // At least two items are needed, such as an option plus a path. A run with no
            // arguments that does not meet the auto-install conditions ends up here and shows
            // help.
            if (ListArgs.Count < 2)
            {
                ShowInfo();
                Environment.ExitCode = success;
                return;
            }

            LogFile LogInstance = LogFile.CreateInstance();
            LogInstance.LogLevel = 1;


            // Storing this state, decide in the end, if deleting is allowed.
            bool doLoggDelete = false;

            bool doUnzip = false;
            Unzipper Unz = new Unzipper();

            // With /l or /log, the log goes under the common application data folder. Its name
            // carries a seconds-resolution timestamp, for example "SiaUz.20240131235959.log" for
            // that moment.
            if (ListArgs.Contains("/l", StringComparer.OrdinalIgnoreCase) ||
                ListArgs.Contains("/log", StringComparer.OrdinalIgnoreCase))
            {
                string logPath;
                logPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData); 
                logPath = logPath + "\\" + "Siemens\\Automation\\Logfiles\\Setup" + "\\" + "SiaUz." + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";

                LogInstance.FullPath = logPath;
            }

            // /d only marks the log for deletion; whether it is actually deleted is decided after
            // the unzip, based on its result.
            if (ListArgs.Contains("/d") || ListArgs.Contains("/del"))
            {
                doLoggDelete = true;
            }


            // Only launch unzipper in ‘usefull context’ 			
            if (ListArgs.Contains("/c") || 
                ListArgs.Contains("/x") || 
                ListArgs.Contains("/i"))
            {
                // Console echo of the log messages is hooked up only when an unzip will run. Other
                // option combinations log nothing and leave the exit code at its default.
                doUnzip = true;
                Unz.LogMessageEvent += new LogMessageHandler(OnUnzipperLogEvent);
            }


            if (doUnzip)
            {
                // The count Unzip returns becomes the exit code: -1 when arguments could not be
                // resolved, and 0 or more successfully handled files otherwise.
                Environment.ExitCode = Unz.Unzip(ListArgs, szAppPath);

                Unz.SetContext("Main()");
                Unz.RaiseLogMessage(LogMessageSeverity.Info1,
                    "Exiting with return value (= no. of extracted files): " +
                    Environment.ExitCode.ToString());
            }


            // performing logfile delete, due to '/d' parameter
            if (doLoggDelete)
            {
                // The log is removed only after a run that handled at least one file and recorded
                // no errors or warnings. The file must also actually exist.
                if (Environment.ExitCode > 0)
                {
                    if (LogInstance.Errors == 0 && LogInstance.Warnings == 0)
                    {
                        if (!String.IsNullOrEmpty(LogInstance.FullPath))
                        {
                            if (File.Exists(LogInstance.FullPath))
                            {
                                string fileName = LogInstance.FullPath;
                                LogFile.CreateInstance();
                                int attempt = 0;
                                // Up to four delete attempts, each after a 100 ms pause. The loop
                                // stops once the file is gone or the counter passes 3, and
                                // failures while the file is still locked are swallowed.
                                do
                                {
                                    try
                                    {
                                        attempt++;
                                        System.Threading.Thread.Sleep(100);
                                        File.Delete(fileName);
                                    }
                                    catch (Exception )
                                    {			// File is still in use
                                    }
                                }

                                while (File.Exists(fileName) && attempt <= 3);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Prints usage to the console. szExe must already be set by Main, because the usage line
        /// includes it.
        /// </summary>
        private static void ShowInfo()
        {
            Console.WriteLine("This program does ZIP extracting from files");
            Console.WriteLine(" ");
            Console.WriteLine("USAGE:");
            Console.WriteLine("If called or clicked, without parameters, and not in SIA context,"); 
            Console.WriteLine("   it will install all .isp* files (e.g. *.isp11) in it's own directory (also UNC path)");
            Console.WriteLine(" ");
            Console.WriteLine("USAGE:");

            Console.WriteLine("{0} <options> TargetDir ispToExtract1 <ispToExtract1> <ispToExtract2...>", szExe);
            Console.WriteLine(" ");
            Console.WriteLine("TargetDir - path to the target directory");
            Console.WriteLine("     TargetDir can already exist or not.");
            Console.WriteLine("ispToExtract1.. - existing path with .isp* files or a given single .isp* file");
            Console.WriteLine("    (Files can have any extension - not only .isp11)");
            Console.WriteLine("    There can be multiple files or paths in the command line.");
            Console.WriteLine("    The single character '.' is replaced by the tool's directory, not the current dir.");

            Console.WriteLine(" ");
            Console.WriteLine("<options> - one or more options from following list:");
            Console.WriteLine("    /h    - show this command line help");
            Console.WriteLine("    /log  - enable file logging (in well known Siemens Setup Frame log directory)");
            Console.WriteLine("    /del  - deletes logfile after execution and only in case, if no errors occured during execution (cleanup)");
            Console.WriteLine("    /x    - extract only .msp file to target directory");
            Console.WriteLine("    /i    - install .isp files given from the list.g. for single dev. inst.)");
            Console.WriteLine("    /c    - internal usage in SIA");
            Console.WriteLine(" ");
        }


        /// <summary>
        /// Sends each unzipper log message to the console, formatted by LogFile.
        /// </summary>
        static void OnUnzipperLogEvent(object sender, LogMessageEventArgs e)
        {
            Console.WriteLine(LogFile.GetMessageText(e));
        }


    }

    /// <summary>
    /// Resolves the target and source arguments, extracts each source package through UnzipFiles,
    /// and with /i installs the extracted patches and removes the temporary folder. SetContext and
    /// RestoreContext are paired in every method that sets a context, including its early return.
    /// </summary>
    public class Unzipper : MessageSender
    {
        private const System.Windows.Forms.MessageBoxButtons MB_Ok = System.Windows.Forms.MessageBoxButtons.OK;
        private const System.Windows.Forms.MessageBoxIcon MB_Warn = System.Windows.Forms.MessageBoxIcon.Warning;
        private const System.Windows.Forms.MessageBoxIcon MB_Info = System.Windows.Forms.MessageBoxIcon.Information;
        private const System.Windows.Forms.MessageBoxIcon MB_Err = System.Windows.Forms.MessageBoxIcon.Error;
        /// <summary>
        /// Set by /x. On its own it makes extraction go straight into the target folder instead of
        /// a unique subfolder.
        /// </summary>
        private bool noguid = false;
        /// <summary>
        /// Set by /i. It forces a unique subfolder under the temp path and runs msiexec on what was
        /// extracted.
        /// </summary>
        private bool Do_install = false;


        /// <summary>
        /// Returns -1 for empty arguments, an unresolved target, or no source files; otherwise it
        /// returns the UnzipFiles success count. Options are read with Contains on lowercase
        /// literals, so this relies on Main having lowercased them.
        /// </summary>
        public int Unzip(List<string> newArgs, string szAppPath)
        {
            int nReturnfound = -1;
            string tmpStr = null;
            SetContext("Unzip()");

            if (newArgs == null || newArgs.Count == 0)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "No commandline arguments!");
                RestoreContext();
                return nReturnfound;
            }

            string targetDirectory = null;
            List<string> files = new List<string>();

            RaiseLogMessage(LogMessageSeverity.Header,
                String.Format("START Arguments analyze: {0} items",
                    newArgs.Count));

            if (newArgs.Contains("/x"))
            {
                RaiseLogMessage("Extract function recognized!");
                this.noguid = true;
            }
            if (newArgs.Contains("/i"))
            {
                RaiseLogMessage("Install function recognized!");
                this.Do_install = true;
                // With /i the target is already set to the temp folder, so every non-option
                // argument afterwards is treated as a source instead of a target.
                targetDirectory = Path.GetTempPath();
            }

            // recognize remaining parameters
            foreach (string newParam in newArgs)
            {
                // Options only get logged here; their effect comes from the Contains checks above
                // and below.
                if (newParam.StartsWith("/", StringComparison.OrdinalIgnoreCase))
                {
                    RaiseLogMessage("Option: " + newParam);
                }
                else
                    if (String.IsNullOrEmpty(targetDirectory))
                    {
                        // The first non-option argument becomes the target when /i is absent.
                        // Every later one is a source file or folder.
                        RaiseLogMessage("Target directory path: " + newParam);
                        // recognize target folder
                        try
                        {
                            tmpStr = "trying to recognize target folder path";
                            // Relative paths resolve against the current working directory. "."
                            // only means the executable's folder in the source branch below.
                            targetDirectory = System.IO.Path.GetFullPath(newParam);
                            RaiseLogMessage("Target directory path set to: " + targetDirectory);

                            tmpStr = "trying to check existence of directory";
                            if (!System.IO.Directory.Exists(targetDirectory))
                            {
                                RaiseLogMessage("Creating target directory...");

                                tmpStr = "trying to create nonexistent directory";
                                System.IO.Directory.CreateDirectory(targetDirectory);
                            }
                            else
                            {
                                RaiseLogMessage(LogMessageSeverity.Debug,
                                "Target direcory is already present");
                            }

                        }
                        catch (System.Exception ExcTarget)
                        {
                            RaiseLogMessage(LogMessageSeverity.Error,
                                string.Format("Error {0}: {1}",
                                tmpStr, ExcTarget.Message));
                            // If the target cannot be resolved or created, parsing stops. The
                            // target stays unset unless GetFullPath succeeded, so the check below
                            // still decides whether to extract.
                            break;
                        }
                    }
                    else // recognize file source path
                    {
                        RaiseLogMessage("Interpreting '" + newParam + "'");

                        string sourceItem;
                        // For sources, "." is replaced by the executable's folder rather than the
                        // working directory, as the help text says.
                        if (newParam == ".")
                        {
                            sourceItem = szAppPath;
                        }
                        else
                        {
                            sourceItem = newParam;
                        }

                        // recognize source (path or file)
                        sourceItem = Path.GetFullPath(sourceItem);
                        RaiseLogMessage("Source param: '" + sourceItem + "'");

                        // A folder source adds every file matching *.isp* in that folder. With
                        // /scanrec it also searches all subfolders, and each hit is added as a
                        // full path.
                        if (System.IO.Directory.Exists(sourceItem))
                        {
                            if (newArgs.Contains("/scanrec"))
                            {
                                RaiseLogMessage("Directory source recognized (with recursive search): " + sourceItem);
                                foreach (string file in System.IO.Directory.GetFiles(sourceItem, "*.isp*", System.IO.SearchOption.AllDirectories))
                                {
                                    files.Add(System.IO.Path.GetFullPath(file));
                                }
                            }
                            else
                            {
                                RaiseLogMessage("Directory source recognized (no recursive search): " + sourceItem);
                                // Order is replevant: [tested with numbered servicepacks]
                                foreach (string file in System.IO.Directory.GetFiles(sourceItem, "*.isp*", System.IO.SearchOption.TopDirectoryOnly))
                                {
                                    files.Add(System.IO.Path.GetFullPath(file));
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                RaiseLogMessage("File source recognized: " + sourceItem);
                                // A path that is neither a folder nor an existing file produces
                                // only a warning, and parsing continues with the next argument.
                                if (System.IO.File.Exists(sourceItem))
                                {
                                    RaiseLogMessage("Adding existing file to queue...");
                                    files.Add(sourceItem);
                                }
                                else
                                {
                                    RaiseLogMessage(LogMessageSeverity.Warning,
                                        "File doesn't exist: " + sourceItem);
                                }
                            }
                            catch (System.Exception ExcSource)
                            {
                                RaiseLogMessage(LogMessageSeverity.Error,
                                    "Error trying to recognize file path: " + ExcSource.Message);
                                // Any exception while checking a file source also ends parsing.
                                // Files already queued are still extracted.
                                break; // argument reconizing failed > no unzip
                            }
                        }
                    }
            }



            // Honey pot: unzip
            RaiseLogMessage(LogMessageSeverity.Footer, "END of arguments analyze");
            // The target folder is checked again at this point because a failed creation above can
            // leave a resolved path that does not exist.
            if (!String.IsNullOrEmpty(targetDirectory) &&
                System.IO.Directory.Exists(targetDirectory))
            {
                if (files.Count > 0)
                {
                    nReturnfound = UnzipFiles(targetDirectory, files);
                }
                else
                {
                    RaiseLogMessage(LogMessageSeverity.Error, "There are no files to unzip. Terminating program");
                }
            }
            else
            {
                RaiseLogMessage(LogMessageSeverity.Error, "Target directory has been not recognized. Terminating program.");
            }

            RestoreContext();
            return nReturnfound;
        }


        /// <summary>
        /// Handles each queued file on its own: a failure in one file is logged, that file is
        /// marked ERROR, and the loop moves on. The returned count includes only files whose
        /// extraction produced at least one path.
        /// </summary>
        private int UnzipFiles(string targetDirectory, List<string> files)
        {
            SetContext("UnzipFiles()");
            int nFound = 0;
            string unzipFolder;
            bool result;
            string myguid;
            RaiseLogMessage(LogMessageSeverity.Header, "START handling files");

            foreach (string fileItem in files)
            {
                result = false;
                RaiseLogMessage(LogMessageSeverity.Header, "FILE: " + fileItem);

                try
                {

                    // unzipping of .isp* into a unique folder to avoid colliding
                    // directory names in different SIA context (A, Sb/c); installing always
                    // does, because the folder is deleted afterwards
                    if (!noguid || Do_install)
                    {
                        // For example, a target C:\T gives a folder such as C:\T\_isp_<new guid>.
                        // Because it is new for every file, two packages with the same part names
                        // do not overwrite each other.
                        myguid = "_isp_" + Guid.NewGuid().ToString();
                        unzipFolder = Path.Combine(targetDirectory, myguid);
                    }
                    else
                    {
                        unzipFolder = targetDirectory;
                    }


                    RaiseLogMessage("Trying to unzip into folder: " + unzipFolder);

                    // Start of unzipping here
					UnzipFiles zipper = new UnzipFiles ();
					// ExtractPatch returns the first extracted part path, or null when nothing was
					// extracted. That result decides success below.
					string unzipresult = zipper.ExtractPatch (fileItem, unzipFolder);
					
                    if (!String.IsNullOrEmpty(unzipresult))
                    {
                        if (this.Do_install)
                        {
                            RaiseLogMessage("Entering install function for " + fileItem + "...");
                            // Installation runs only after a successful extraction. It deletes
                            // unzipFolder, which was a fresh GUID folder because Do_install forces
                            // one.
                            exec_install_isp(unzipFolder);
                        }
                        result = true;
                        nFound++;
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    RaiseLogMessage(LogMessageSeverity.Error, ex.Message);
                }

                RaiseLogMessage(LogMessageSeverity.Footer, "FILE DONE. Result: " +
                    (result ? "SUCCESS" : "ERROR"));
            }

            RaiseLogMessage(LogMessageSeverity.Footer, "END handling files");

            RestoreContext();
            return nFound;
        }

        /// <summary>
        /// Installs every .msp in the top level of the extracted folder one after another, shows a
        /// message box after each, then removes the folder and its whole tree.
        /// </summary>
        private void exec_install_isp(string unzipToFolder)
        {
            string[] msps = System.IO.Directory.GetFiles(unzipToFolder, "*.msp", System.IO.SearchOption.TopDirectoryOnly);
            int retcode;
            foreach (string msp in msps)
            {
                string LogFile;
                string returnMessage;
                System.Windows.Forms.MessageBoxIcon msgbox_icon;

                // Each patch gets its own verbose MSI log, named after the patch file plus a
                // timestamp, in the same log folder as the tool log.
                LogFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\" + "Siemens\\Automation\\Logfiles\\Setup" + "\\" + "_ISP_internal_Inst_" + System.IO.Path.GetFileName(msp) + "." + System.DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".log";
                RaiseLogMessage("Setting MSI logfile name: " + LogFile + ".");

                RaiseLogMessage("Starting MSI (without generators) for : " + msp + "...");
                // /update applies the patch and REINSTALL=ALL reinstalls all features. /qb shows
                // basic progress UI, and /L*v writes the verbose log to the path above.
                retcode = Call_exe("msiexec.exe", "/update \"" + msp + "\" /qb ADS_SIA=1 REINSTALL=ALL /L*v \"" + LogFile + "\"");

                // 0 is success and 3010 is success with a restart required. Everything else,
                // including the -1 from a failed launch, gets the error icon.
                switch (retcode)
                {
                    case 0:
                        msgbox_icon = MB_Info;
                        break;
                    case 3010:
                        msgbox_icon = MB_Warn;
                        break;
                    default:
                        msgbox_icon = MB_Err;
                        break;
                }

                returnMessage = "Filename: '" + System.IO.Path.GetFileName(msp);
                // The modal box blocks until the user closes it, so the next patch does not start
                // before then.
                System.Windows.Forms.MessageBox.Show(
                    returnMessage + "'\r\nMSI Return code: " + retcode.ToString() + "\r\n",
                    "ISP (HSP/SSP) developer install (internal use only!!)'",
                    MB_Ok,
                    msgbox_icon);

            }
            System.Threading.Thread.Sleep(1000); // if wait isn't done, directory will not be deleted.
            RaiseLogMessage("Deleting Temporary Directory: " + unzipToFolder);
            DirectoryInfo di = new DirectoryInfo(unzipToFolder);
            DeleteFileSystemInfo(di);
        }


        /// <summary>
        /// Starts the process and waits for it by polling HasExited every 300 ms. It returns the
        /// exit code, or -1 when starting or waiting throws, and that error is logged.
        /// </summary>
        private int Call_exe(string exeFile, string arguments)
        {
            int retcode;
            ProcessStartInfo myProcessStartInfo = new ProcessStartInfo(exeFile, arguments);

            Process myProcess = null;
            try
            {
                myProcess = Process.Start(myProcessStartInfo);
                while (myProcess.HasExited != true)
                {
                    System.Threading.Thread.Sleep(300);
                }


                retcode = myProcess.ExitCode;
                myProcess.Close();
            }
            catch (Exception ex)
            {
                retcode = -1;
                if (myProcess != null) myProcess.Close();
                string exceptionMessage = string.Format("Error while executing: '{0}'! \r\n\r\nSystemtext: \r\n{1}", exeFile, ex.Message);
                RaiseLogMessage(LogMessageSeverity.Error, exceptionMessage);
            }
            return retcode;
        }


        /// <summary>
        /// Deletes a file or folder tree depth first: children are deleted before their parent,
        /// because a folder can only be deleted once it is empty.
        /// </summary>
        private void DeleteFileSystemInfo(System.IO.FileSystemInfo fsi)
        {
            // Resetting the attributes clears flags such as read-only, which would otherwise make
            // Delete throw.
            fsi.Attributes = System.IO.FileAttributes.Normal;
            System.IO.DirectoryInfo di = fsi as System.IO.DirectoryInfo;

            if (di != null)
            {
                foreach (System.IO.FileSystemInfo dirInfo in di.GetFileSystemInfos())
                {
                    DeleteFileSystemInfo(dirInfo);
                }
            }
            // A failed delete is logged and the recursion continues. A parent whose child failed
            // will itself fail and be logged as well.
            try
            {
                fsi.Delete();
            }
            catch (System.Exception e)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "Error during deleting: " + fsi.FullName + e.Message);
            }
        }
    }

    // Handles the extraction of files from a package
    public class UnzipFiles : MessageSender
    {
        private const int BUFFER_SIZE = 32768;

        /// <summary>
        /// returns the path to the extracted patch on success or null otherwise.
        /// </summary>
        /// <returns></returns>
        public string ExtractPatch(string packagePath, string targetDirectory)
        {
            IList<string> filePaths;
            // The extension argument has no effect on the result: every part is extracted,
            // whatever its name.
            filePaths = ExtractPackageParts(packagePath, targetDirectory, "msp");

            // The null check only guards the call; ExtractPackageParts returns a list, which may
            // be empty.
            if (filePaths == null || filePaths.Count == 0)
            {
                return null;
            }

            // With several parts, the first one returned by GetParts is the result.
            return filePaths[0];
        }


        /// <summary>
        /// Recreates the target folder, then extracts every part. Errors are logged instead of
        /// thrown, and the paths written so far are returned.
        /// </summary>
        private IList<string> ExtractPackageParts(string packagePath, string targetDirectory, string extension)
        {
            try
            {
                // Directory.Delete without the recursive flag only removes an empty folder.
                // Otherwise it throws an IOException, which is logged, and extraction continues
                // into the existing folder.
                if (Directory.Exists(targetDirectory))
                {
                    Directory.Delete(targetDirectory);
                }
                Directory.CreateDirectory(targetDirectory);
            }
            catch (UnauthorizedAccessException)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "UnauthorizedAccessException for: " + targetDirectory);
            }
            catch (ArgumentNullException)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "ArgumentNullException for: " + targetDirectory);
            }
            catch (ArgumentException)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "ArgumentException for: " + targetDirectory);
            }
            catch (DirectoryNotFoundException)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "DirectoryNotFoundException for: " + targetDirectory);
            }
            catch (IOException)
            {
                RaiseLogMessage(LogMessageSeverity.Error, "IOException for: " + targetDirectory);
            }


            // This list collects one entry per part written, in the order GetParts yields them.
            var localPaths = new List<string>();

            try
            {
                // The package file is opened read-only and shared for reading, so other readers
                // are not blocked.
                using (var stream = File.Open(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var package = Siemens.Automation.Basics.IO.Packaging.ZlibPackage.Open(stream, FileMode.Open, FileAccess.Read))
                    {
                        var packageParts = package.GetParts();

                        foreach (var item in packageParts)
                        {
                            var fileName = item.Uri.OriginalString.ToLowerInvariant();
                            RaiseLogMessage("Found part filename :" + fileName);
                            // A part that throws ends the loop. The IOException handler below
                            // catches it, and the parts already written stay in the list.
                            localPaths.Add(ExtractPart(item, targetDirectory));
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Other exception types are not caught here; they reach the try block in
                // Unzipper.UnzipFiles.
                RaiseLogMessage(LogMessageSeverity.Error, "Cannot open or extract .zip file :" + packagePath);
            }
            return localPaths;
        }


        /// <summary>
        /// Maps a part URI to a path under the target folder, refuses any path that would land
        /// outside it, creates the missing folders, and writes the part's bytes.
        /// </summary>
        private static string ExtractPart(PackagePart packagePart, string targetDirectory)
        {

            string part = string.Empty;
            string path = string.Empty;

            // A URI such as "/sub/a.msp" becomes "sub\a.msp" on Windows. The leading separator is
            // trimmed because Path.Combine would otherwise treat the part as rooted and ignore the
            // target.
            part = packagePart.Uri.OriginalString.Replace('/', Path.DirectorySeparatorChar);
            if (part.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                part = part.TrimStart(Path.DirectorySeparatorChar);
            }

            path = Path.Combine(targetDirectory, part);

            // The base gets a trailing separator so the prefix check is exact. For example, "C:\T"
            // becomes "C:\T\", so a path under "C:\T2" does not pass as being inside C:\T.
            string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves ".." segments before the comparison, so "..\x.msp" under C:\T
            // becomes C:\x.msp and is rejected with an IOException.
            if (!Path.GetFullPath(path).StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Package part lies outside of the target directory: " + packagePart.Uri.OriginalString);
            }

            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create overwrites an existing file of the same name.
            using (var fw = new FileStream(path, FileMode.Create))
            {
                CopyStream(packagePart.GetStream(), fw);
            }
            return path;
        }

        /// <summary>
        /// Copies from the current position of source until Read returns 0, in chunks of
        /// BUFFER_SIZE bytes. Streams are neither flushed nor reset here.
        /// </summary>
        public static void CopyStream(Stream source, Stream target)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            int bytes = 0;
            // Only the number of bytes actually read is written, so a short final chunk of, say,
            // 100 bytes writes 100 bytes and not the whole 32768-byte buffer.
            while ((bytes = source.Read(buffer, 0, BUFFER_SIZE)) > 0)
            {
                target.Write(buffer, 0, bytes);
            }
        }
    }
}
