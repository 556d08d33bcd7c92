/*
 * Runs the SiaUnzip program end to end under Mono against archives built by the Packages helper,
 * and checks its exit codes, console output, extracted files, log files and the message boxes it
 * shows. Each test gets a fresh folder under the system temp path that the constructor creates and
 * Dispose deletes. Run starts the program with that folder as working directory and as TMPDIR,
 * polls until it exits, and answers any message box through xdotool, so the tests need an X
 * display and xdotool installed. Across the tests the expected exit code equals the number of
 * packages that extract, 255 when there is no file at all, and 0 for the help text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SiaUnzip.Tests
{
    /// <summary>Runs SiaUnzip.exe under Mono, as its users start it.</summary>
    public class SiaUnzipTests : IDisposable
    {
        /// <summary>
        /// The program is run in this folder. It lower-cases its arguments and takes those that
        /// start with '/' for options, so the tests give it lower-case relative paths.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "siaunzip-tests." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test method, so each test starts with its own empty
        /// folder.
        /// </summary>
        public SiaUnzipTests()
        {
            Directory.CreateDirectory(m_Folder);
        }

        /// <summary>
        /// Removes everything a run left in the folder, including extracted output and the temp
        /// folder; log files written outside it are cleaned up by their own test.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// -H asks for help directly, and /x alone gives the program too few arguments; both are
        /// expected to print the usage and exit with 0.
        /// </summary>
        [Theory]
        [InlineData("-H")]
        [InlineData("/x")]
        public void HelpIsShownForHOrTooFewArguments(string argument)
        {
            string output;
            Assert.Equal(0, Run(out output, argument));
            Assert.Contains("USAGE:", output);
        }

        [Fact]
        public void ExtractWritesEveryPartWithItsFoldersIntoTheTarget()
        {
            // The directory entry sub/ has no content and the second archive has a non-ASCII name,
            // so the run checks that folders are recreated and that Latin-1 names come out intact.
            Packages.Create(At("a.isp11"), "a.msp", "first", "sub/", null, "sub/b.txt", "second");
            Packages.Create(At("b.isp11"), "c.msp", "third", "café.msp", "latin");

            string output;
            // Two archives are given and both extract, so the expected code is 2.
            Assert.Equal(2, Run(out output, "/x", "out", "a.isp11", "b.isp11"));

            Assert.Equal("first", File.ReadAllText(At("out/a.msp")));
            Assert.Equal("second", File.ReadAllText(At("out/sub/b.txt")));
            Assert.Equal("third", File.ReadAllText(At("out/c.msp")));
            Assert.Equal("latin", File.ReadAllText(At("out/café.msp")));
        }

        [Fact]
        public void ExtractForSetupPutsEachPackageIntoItsOwnIspFolder()
        {
            Packages.Create(At("a.isp11"), "a.msp", "first");
            Packages.Create(At("b.isp11"), "b.msp", "second");

            string output;
            // /c puts each archive into its own folder under out; only the _isp_ prefix of those
            // names is checked, so the file names are sorted rather than relying on folder order.
            Assert.Equal(2, Run(out output, "/c", "out", "a.isp11", "b.isp11"));

            var folders = Directory.GetDirectories(At("out"));
            Assert.Equal(2, folders.Length);
            Assert.All(folders, f => Assert.StartsWith("_isp_", Path.GetFileName(f)));
            Assert.Equal(new[] { "a.msp", "b.msp" }, folders.SelectMany(Directory.GetFiles).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void FolderSourceTakesItsSubfoldersOnlyWithScanrec()
        {
            // One package sits directly in src and one in src/deep, next to a text file that is
            // not a package.
            Packages.Create(At("src/a.isp11"), "a.msp", "first");
            Packages.Create(At("src/deep/b.isp14"), "b.msp", "second");
            File.WriteAllText(At("src/readme.txt"), "not a package");

            string output;
            // Without /scanrec only src/a.isp11 is taken, giving 1; with it the package in deep
            // adds a second, giving 2.
            Assert.Equal(1, Run(out output, "/x", "top", "src"));
            Assert.Equal(2, Run(out output, "/x", "all", "/scanrec", "src"));

            Assert.False(File.Exists(At("top/b.msp")));
            Assert.True(File.Exists(At("all/b.msp")));
        }

        [Fact]
        public void MissingFileIsSkippedAndNoFileAtAllFails()
        {
            Packages.Create(At("a.isp11"), "a.msp", "first");

            string output;
            // The missing file is reported and skipped, and the remaining package still gives 1;
            // with only the missing file the run ends with 255.
            Assert.Equal(1, Run(out output, "/x", "out", "missing.isp11", "a.isp11"));
            Assert.Contains("File doesn't exist", output);

            Assert.Equal(255, Run(out output, "/x", "out2", "missing.isp11"));
            Assert.Contains("There are no files to unzip", output);
        }

        [Fact]
        public void FileThatIsNotAZipFailsAlone()
        {
            // A text file with the package extension fails to open, yet the archive after it is
            // still extracted and the run returns 1.
            File.WriteAllText(At("bad.isp11"), "not a zip archive");
            Packages.Create(At("a.isp11"), "a.msp", "first");

            string output;
            Assert.Equal(1, Run(out output, "/x", "out", "bad.isp11", "a.isp11"));
            Assert.Contains("Result: ERROR", output);
            Assert.True(File.Exists(At("out/a.msp")));
        }

        [Fact]
        public void PartLeavingTheTargetStopsThePackage()
        {
            // The middle entry's name climbs out of the target with ../; the assertions expect the
            // entry before it written, nothing written outside out, and the entry after it not
            // written, so that package stops at the bad entry.
            Packages.Create(At("evil.isp11"), "ok.msp", "ok", "../evil.msp", "evil", "after.msp", "after");

            string output;
            Run(out output, "/x", "out", "evil.isp11");

            Assert.True(File.Exists(At("out/ok.msp")));
            Assert.False(File.Exists(At("evil.msp")));
            Assert.False(File.Exists(At("out/after.msp")));
        }

        [Fact]
        public void LogIsDeletedOnlyAfterACleanRun()
        {
            // Logs go to a fixed folder under the common application data folder, outside the test
            // folder, so the files already there are recorded and only new ones are compared.
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Siemens/Automation/Logfiles/Setup");
            Packages.Create(At("a.isp11"), "a.msp", "first");
            File.WriteAllText(At("bad.isp11"), "not a zip archive");
            Directory.CreateDirectory(logFolder);
            var before = Directory.GetFiles(logFolder, "SiaUz.*.log");

            string output;
            // With /log and /del, a run that hits no error is expected to leave no new log file
            // behind.
            Assert.Equal(1, Run(out output, "/log", "/del", "/x", "clean", "a.isp11"));
            Assert.Empty(Directory.GetFiles(logFolder, "SiaUz.*.log").Except(before));

            // With an unreadable archive in the run the log is kept and holds the open error; the
            // test deletes it itself because Dispose cleans only the test folder.
            Assert.Equal(1, Run(out output, "/log", "/del", "/x", "failed", "bad.isp11", "a.isp11"));
            var kept = Directory.GetFiles(logFolder, "SiaUz.*.log").Except(before).Single();
            Assert.Contains("Cannot open or extract .zip file", File.ReadAllText(kept));
            File.Delete(kept);
        }

        [Fact]
        public void InstallRunsWindowsInstallerForEachPatchAndRemovesTheFolder()
        {
            Packages.Create(At("a.isp11"), "a.msp", "patch", "readme.txt", "text");

            string output;
            int boxes;
            // This overload is used to get the count of message boxes, and this run is expected to
            // show exactly one.
            Assert.Equal(1, Run(Program, out output, out boxes, "/i", "a.isp11"));

            // The patch is handed to the program found first on PATH from a folder under temp
            // named with _isp_, and temp is empty afterwards, so that folder was removed.
            Assert.Contains("msiexec.exe (stand-in): patch " + At("temp/_isp_"), output);
            Assert.Equal(1, boxes);
            Assert.Empty(Directory.GetFileSystemEntries(At("temp")));

            // With /x too, the package still goes into its own folder, and only that is deleted.
            File.WriteAllText(At("temp/unrelated.txt"), "kept");
            Assert.Equal(1, Run(Program, out output, out boxes, "/x", "/i", "a.isp11"));

            Assert.Contains("msiexec.exe (stand-in): patch " + At("temp/_isp_"), output);
            Assert.Equal(new[] { At("temp/unrelated.txt") }, Directory.GetFileSystemEntries(At("temp")));
        }

        [Fact]
        public void StartWithoutArgumentsInstallsThePackagesBesideTheTool()
        {
            // The tool folder gets a copy of the program together with its managed library and its
            // native library, so the program runs from there with a.isp11 beside it.
            var tool = At("tool");
            Directory.CreateDirectory(tool);
            foreach (var file in new[] { "SiaUnzip.exe", "Basics.dll", "libzlibwapi-tia.so" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(tool, file));
            }
            Packages.Create(At("tool/a.isp11"), "a.msp", "patch");
            File.WriteAllText(At("ispTool.config.direct"), "");

            string output;
            int boxes;
            // No arguments are passed; the run is expected to install the one package beside the
            // tool, show one message box and leave temp empty.
            Assert.Equal(1, Run(Path.Combine(tool, "SiaUnzip.exe"), out output, out boxes));

            Assert.Equal(1, boxes);
            Assert.Empty(Directory.GetFileSystemEntries(At("temp")));
        }

        /// <summary>
        /// Relative paths given to the program resolve against the same folder, because it is the
        /// program's working directory.
        /// </summary>
        private string At(string relativePath)
        {
            return Path.Combine(m_Folder, relativePath);
        }

        /// <summary>
        /// The program built next to the test assembly, which Run uses unless a test passes another
        /// copy.
        /// </summary>
        private static string Program
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiaUnzip.exe"); }
        }

        /// <summary>Runs the program and returns its exit code.</summary>
        private int Run(out string output, params string[] args)
        {
            // Drops the box count for tests that do not check it.
            int boxes;
            return Run(Program, out output, out boxes, args);
        }

        /// <summary>
        /// Runs a copy of the program in the test folder as README starts it: MONO_IOMAP=all,
        /// stubs/ on PATH, and the temp folder in the test folder. Each message box it shows on
        /// the X display is closed with Return and counted; after a minute the program is killed.
        /// </summary>
        private int Run(string program, out string output, out int boxes, params string[] args)
        {
            // The tests run from tests/SiaUnzip.Tests/bin/<configuration>/<framework>/.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // mono receives the program path and each argument wrapped in double quotes and joined
            // with spaces, so an argument that contains spaces stays whole.
            var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { program }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = m_Folder
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            // Mono takes its temporary path from TMPDIR, so the program's temp folders land inside
            // the test folder, where the install tests look for them; the folder is created first
            // so that it exists.
            startInfo.EnvironmentVariables["TMPDIR"] = At("temp");
            Directory.CreateDirectory(At("temp"));

            boxes = 0;
            // Window id of the last box answered: a box that is still listed on the next poll
            // after Return is not counted a second time.
            string closed = null;
            using (var process = Process.Start(startInfo))
            {
                // Output is read in the background so the program cannot stall on a full pipe
                // while the loop waits for it to exit.
                var reading = process.StandardOutput.ReadToEndAsync();
                var deadline = DateTime.Now.AddMinutes(1);
                // Polls every 300 ms; each pass checks the one-minute deadline, then looks for a
                // window named developer install.
                while (!process.WaitForExit(300))
                {
                    if (DateTime.Now > deadline)
                    {
                        // After the kill, reading.Result holds everything the program wrote until
                        // then, and that goes into the failure message.
                        process.Kill();
                        Assert.Fail("The program did not end: " + reading.Result);
                    }
                    var box = Xdotool("search --name \"developer install\"");
                    if (box.Length > 0)
                    {
                        Xdotool("key --window " + box + " Return");
                        if (box != closed)
                        {
                            boxes++;
                            closed = box;
                        }
                    }
                }
                output = reading.Result;
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns the first line of xdotool's output, trimmed: for search this is the first
        /// matching window id, or empty when nothing matches; error output is redirected so it
        /// stays off the test console.
        /// </summary>
        private static string Xdotool(string arguments)
        {
            var startInfo = new ProcessStartInfo("xdotool", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}
