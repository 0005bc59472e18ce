/*
 * Runs the updater end to end. Each test builds a package zip, offers it through a ReleaseServer
 * on the loopback address, calls Program.Main in process against a fresh temp folder, and then
 * checks the exit code, the target folder, any leftover sibling folders and the log. The
 * constructor creates the folder and the server, and Dispose stops the server and deletes the
 * folder, so every test starts with no install. The exit codes expected here are 0 for installed
 * or up to date, 1 for an unreachable server or a damaged or short download, 2 for a wrong hash,
 * and 3 for a too-old updater.
 */
using Xunit;

namespace QUABETIX.Tests
{
    // One test a job of ../shared/JOBS.md, each through Program.Main against a ReleaseServer.
    public class JobTests : System.IDisposable
    {
        /// <summary>
        /// The folder name carries a GUID written without dashes, so each test instance gets its
        /// own folder and runs do not share one. Dispose deletes the folder with everything in it.
        /// </summary>
        readonly string dir = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "q7test-" + System.Guid.NewGuid().ToString("N"));
        readonly string target;
        readonly string log;
        readonly ReleaseServer server = new ReleaseServer();

        public JobTests()
        {
            // The target sits inside dir. The tests therefore look for leftover Q7MACRO.new-* and
            // Q7MACRO.old-* folders in dir, next to the target.
            target = System.IO.Path.Combine(dir, "Q7MACRO");
            log = System.IO.Path.Combine(dir, "updater.log");
            System.IO.Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            server.Dispose();
            System.IO.Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds the shared command line, and the extra arguments go after the log path. Run
        /// always passes --yes, unlike the process test below, which runs without it and waits for
        /// Enter. Because Main is called directly, its return value is the exit code the tests
        /// compare.
        /// </summary>
        int Run(params string[] extra)
        {
            System.Collections.Generic.List<string> args = new System.Collections.Generic.List<string>
            {
                "--api", server.Url, "--target", target, "--yes", "--log", log
            };
            args.AddRange(extra);
            return Program.Main(args.ToArray());
        }

        /// <summary>
        /// Both entries sit under the Q7MACRO root folder that ManifestFields names. The version
        /// file holds the version passed in, so Package("5.0.1") hashes differently from
        /// Package("5.0.0").
        /// </summary>
        static byte[] Package(string version)
        {
            return ReleaseServer.Zip(
                "Q7MACRO/Q7MACRO.exe", "program",
                "Q7MACRO/q7-version.json", "{\"version\":\"" + version + "\"}");
        }

        // An install of the given version with a file the packages do not hold.
        void InstallOld(string version)
        {
            System.IO.Directory.CreateDirectory(target);
            System.IO.File.WriteAllText(System.IO.Path.Combine(target, "q7-version.json"),
                                        "{\"version\":\"" + version + "\"}");
            System.IO.File.WriteAllText(System.IO.Path.Combine(target, "old-only.txt"), "old");
        }

        void AssertOldInstall()
        {
            // A failed run must leave everything as InstallOld made it: the same version, the
            // extra file still present, and the target as the only folder in dir, with no new-* or
            // old-* folder left behind.
            Assert.Equal("1.0.0", Installed.ReadVersion(target));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(target, "old-only.txt")));
            Assert.Single(System.IO.Directory.GetDirectories(dir));
        }

        [Fact]
        public void FreshInstall()
        {
            server.Offer("2.0.0", Package("2.0.0"));
            // --no-launch keeps Main from starting the installed program, which here is only a
            // text file.
            Assert.Equal(0, Run("--no-launch"));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(target, "Q7MACRO.exe")));
            Assert.Equal("2.0.0", Installed.ReadVersion(target));
            Assert.Empty(System.IO.Directory.GetDirectories(dir, "Q7MACRO.new-*"));
            Assert.Contains("installed 2.0.0", System.IO.File.ReadAllText(log));
            // Mono has no Windows Script Host: the shortcut fails, is logged, and is not fatal.
            Assert.Contains("shortcut failed", System.IO.File.ReadAllText(log));
        }

        [Fact]
        public void DownloadDrawsProgressWithoutContentLength()
        {
            server.Offer("2.0.0", Package("2.0.0"));
            server.Chunked = true;
            System.IO.TextWriter console = System.Console.Out;
            System.IO.StringWriter output = new System.IO.StringWriter();
            System.Console.SetOut(output);
            try
            {
                // Download.Run is called directly with the package URL. The hash passed is the
                // upper-case hex that Offer stored, turned into lower case.
                Download.Run(server.Url + "release/package.zip",
                             System.IO.Path.Combine(dir, "package.zip"),
                             ((string)server.Fields["sha256"]).ToLowerInvariant());
            }
            finally
            {
                System.Console.SetOut(console);
            }
            // The first block draws and the end draws again.
            string[] draws = output.ToString().Split(new string[] { "\r" + T.Get("Downloading") },
                                                     System.StringSplitOptions.None);
            // Splitting on carriage return plus the Downloading label yields one piece before the
            // first draw and one piece after each draw. Three pieces therefore mean exactly two
            // draws.
            Assert.Equal(3, draws.Length);
        }

        [Fact]
        public void UpdateReplacesOlderInstall()
        {
            InstallOld("1.0.0");
            server.Offer("2.0.0", Package("2.0.0"));
            Assert.Equal(0, Run("--no-launch"));
            // The old-only file must be gone, which proves the folder was replaced rather than
            // merged. No Q7MACRO.old-* backup may remain once the swap succeeds.
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(target, "old-only.txt")));
            Assert.Equal("2.0.0", Installed.ReadVersion(target));
            Assert.Empty(System.IO.Directory.GetDirectories(dir, "Q7MACRO.old-*"));
        }

        [Fact]
        public void UpToDateSkipsDownloadUnlessForced()
        {
            InstallOld("2.0.0");
            server.Offer("2.0.0", Package("2.0.0"));
            Assert.Equal(0, Run("--no-launch"));
            // The installed 2.0.0 equals the offered 2.0.0, so the package must not be requested
            // at all. --force then installs anyway, which adds Q7MACRO.exe, a file InstallOld
            // never writes.
            Assert.Equal(0, server.PackageRequests);
            Assert.Equal(0, Run("--no-launch", "--force"));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(target, "Q7MACRO.exe")));
        }

        [Fact]
        public void TooOldUpdaterExitsThree()
        {
            server.Offer("2.0.0", Package("2.0.0"));
            // Setting min_launcher_version to 1.0.1 makes Main stop with 3 before it creates
            // anything at the target.
            server.Fields["min_launcher_version"] = "1.0.1";
            Assert.Equal(3, Run("--no-launch"));
            Assert.False(System.IO.Directory.Exists(target));
        }

        [Fact]
        public void WrongHashOrShortPackageInstallsNothing()
        {
            InstallOld("1.0.0");
            server.Offer("5.0.0", Package("5.0.0"));
            // The manifest keeps the hash of the 5.0.0 package while the server sends the 5.0.1
            // package, so the hash check fails. The run exits 2, the old install stays as it was,
            // and no downloaded zip named with the version is left in the temp path.
            server.Package = Package("5.0.1");
            Assert.Equal(2, Run("--no-launch"));
            AssertOldInstall();
            Assert.Empty(System.IO.Directory.GetFiles(
                System.IO.Path.GetTempPath(), "QUABETIXMACRO-5.0.0-*.zip"));

            server.Package = Package("5.0.0");
            // Short announces 100 more bytes than it sends and then aborts, so the download ends
            // early. This case fails with 1, not 2.
            server.Short = true;
            Assert.Equal(1, Run("--no-launch"));
            AssertOldInstall();
        }

        [Fact]
        public void DamagedPackageLeavesInstallUntouched()
        {
            InstallOld("1.0.0");
            // The only entry lies under Other instead of the Q7MACRO root folder the manifest
            // names, so the package is refused with 1.
            server.Offer("2.0.0", ReleaseServer.Zip("Other/Q7MACRO.exe", "program"));
            Assert.Equal(1, Run("--no-launch"));
            AssertOldInstall();

            // An entry named ../x would land in dir, outside the folder being unpacked. The run
            // must fail and no x file may appear next to the target.
            server.Offer("2.0.0", ReleaseServer.Zip("Q7MACRO/Q7MACRO.exe", "program", "../x", "out"));
            Assert.Equal(1, Run("--no-launch"));
            AssertOldInstall();
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dir, "x")));
        }

        [Fact]
        public void UnreachableServerExitsOneAndWaitsForEnter()
        {
            // Disposing the server closes the listener, so connections to its Url are refused from
            // now on.
            server.Dispose();
            // Main resets Console.In under Mono, so the exe itself is run, without --yes.
            System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo("mono",
                "\"" + typeof(Program).Assembly.Location + "\" --api " + server.Url + " --log \"" + log + "\"");
            si.UseShellExecute = false;
            si.RedirectStandardInput = true;
            si.RedirectStandardOutput = true;
            System.Diagnostics.Process updater = System.Diagnostics.Process.Start(si);
            // The process must still be alive after 2 seconds because it waits for Enter. A single
            // newline on its input then lets it end with 1 within 10 seconds.
            Assert.False(updater.WaitForExit(2000));
            updater.StandardInput.WriteLine();
            Assert.True(updater.WaitForExit(10000));
            Assert.Equal(1, updater.ExitCode);
        }

        [Fact]
        public void WaitsForProgramByPidThenByPath()
        {
            server.Offer("2.0.0", Package("2.0.0"));
            // A 2-second sleep acts as the running program. Passing its pid makes Main wait for
            // it, so the process has exited by the time Main returns.
            System.Diagnostics.Process app = System.Diagnostics.Process.Start("sleep", "2");
            Assert.Equal(0, Run("--no-launch", "--no-shortcut", "--pid", app.Id.ToString()));
            Assert.True(app.HasExited);
            Assert.Equal("2.0.0", Installed.ReadVersion(target));

            // The path check runs a copy of sleep from the installed exe path. That process counts
            // as running until it is killed and waited for.
            string exe = System.IO.Path.Combine(target, Brand.ExeName);
            System.IO.File.Copy("/bin/sleep", exe, true);
            System.Diagnostics.Process copy = System.Diagnostics.Process.Start(exe, "30");
            Assert.True(Running.IsRunning(exe));
            copy.Kill();
            copy.WaitForExit();
            Assert.False(Running.IsRunning(exe));
        }

        [Fact]
        public void StartsProgramWhenUpToDate()
        {
            InstallOld("2.0.0");
            server.Offer("2.0.0", Package("2.0.0"));
            string exe = System.IO.Path.Combine(target, Brand.ExeName);
            string started = System.IO.Path.Combine(dir, "started");
            // The installed exe is a shell script that creates the started file, so its start can
            // be seen from outside the process.
            System.IO.File.WriteAllText(exe, "#!/bin/sh\ntouch '" + started + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + exe).WaitForExit();
            Assert.Equal(0, Run());
            // The program starts in the background, so the test polls up to 50 times at 100 ms
            // intervals, which is about 5 seconds.
            for (int i = 0; i < 50 && !System.IO.File.Exists(started); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(System.IO.File.Exists(started));
        }
    }
}
