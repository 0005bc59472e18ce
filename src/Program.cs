/*
 * Runs the updater from start to finish. It fetches and checks the manifest, compares the
 * installed version, downloads and verifies the package, and extracts it beside the install
 * folder. It then waits for the program to exit, swaps the folders, cleans up, and may add a
 * shortcut and start the program. Every failure becomes an exit code through
 * UpdaterException.Code. The logPath field is set once in Main and then read by Log.
 */
namespace QUABETIX
{
    public static class Program
    {
        /// <summary>
        /// Null turns Log into a no-op.
        /// </summary>
        static string logPath;

        // 0 done, 1 generic failure, 2 hash mismatch, 3 this updater too old
        public static int Main(string[] args)
        {
            // Ask for long-path behaviour so deep install folders still work.
            System.AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            // These switches are set before any path is handled, because the runtime reads them
            // when path handling is first used.
            System.AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);

            Options opt = Options.Parse(args);
            // This stays true unless Run returns normally, so the finally block prompts only after
            // a failure.
            bool showPrompt = true;
            try
            {
                System.Console.OutputEncoding = System.Text.Encoding.UTF8;
                System.Console.Title = Brand.Name + " Updater";
            }
            catch (System.IO.IOException)
            {
                // No console attached (launched hidden) - nothing to draw on.
            }

            // Log into the program's AppData folder unless --log names a file.
            if (opt.Log != null)
            {
                logPath = opt.Log;
            }
            else
            {
                try
                {
                    string dir = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(
                            System.Environment.SpecialFolder.ApplicationData),
                        Brand.DataFolder);
                    System.IO.Directory.CreateDirectory(dir);
                    logPath = System.IO.Path.Combine(dir, "updater.log");
                }
                catch (System.Exception)
                {
                    // Without a usable AppData folder, the updater runs with logging off.
                    logPath = null;
                }
            }

            try
            {
                // UpdaterException is caught first to keep its exit code. Any other exception
                // returns 1 and logs with its stack trace.
                Run(opt);
                showPrompt = false;
                return 0;
            }
            catch (UpdaterException ex)
            {
                Say(T.Get("Failed") + " " + ex.Message);
                Log("ERROR " + ex.Message);
                return ex.Code;
            }
            catch (System.Exception ex)
            {
                Say(T.Get("Failed") + " " + ex.Message);
                Log("ERROR " + ex);
                return 1;
            }
            finally
            {
                // Keep the window open after a failure so the message can be read.
                if (showPrompt && !opt.Yes)
                {
                    Say("");
                    Say(T.Get("PressEnter"));
                    try
                    {
                        System.Console.ReadLine();
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
        }

        static void Run(Options opt)
        {
            // OR-ing adds TLS 1.2 to the enabled protocols without removing any.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;
            Say(Brand.Name + " Updater v" + Brand.UpdaterVersion);
            Say(T.Get("Checking"));
            Log("start api=" + opt.Api + " target=" + opt.Target + " pid=" + opt.Pid);

            Manifest m = FetchManifest(opt.Api);
            Log("manifest version=" + m.Version);

            // An updater older than the manifest requires stops here and points
            // to the site for a new one.
            if (Versions.Compare(Brand.UpdaterVersion, m.MinLauncherVersion) < 0)
            {
                throw new UpdaterException(
                    string.Format(T.Get("TooOld"), Brand.SiteUrl), 3);
            }

            string appDir = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The default install folder is RootFolderName next to the updater exe. GetFullPath
            // normalises it so the ".new-" and ".old-" suffixes form sibling paths.
            string target = System.IO.Path.GetFullPath(
                opt.Target ?? System.IO.Path.Combine(appDir, m.RootFolderName));
            string exePath = System.IO.Path.Combine(target, Brand.ExeName);

            // With no folder there is no version to read, and a fresh install is the only case
            // that gets a desktop shortcut.
            bool fresh = !System.IO.Directory.Exists(Files.Long(target));
            string installed = fresh ? null : Installed.ReadVersion(target);
            // An unknown installed version always updates, and --force updates even when the
            // install is the same or newer. For example, installed "2.4" against manifest "2.4.0"
            // compares as 0 and counts as up to date.
            if (installed != null && !opt.Force && Versions.Compare(installed, m.Version) >= 0)
            {
                Say(string.Format(T.Get("UpToDate"), installed));
                if (opt.Launch) Launch(exePath, opt.Pid);
                return;
            }

            Say(string.Format(T.Get("NewVersion"), m.Version, installed ?? "-"));
            if (!string.IsNullOrEmpty(m.Changelog)) Say(m.Changelog.Trim());

            // One UTC stamp, to the second, names the temp zip, the .new- folder and Swap's .old-
            // folder, so the leftovers of one run share a suffix.
            string stamp = System.DateTime.UtcNow
                .ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string zipPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                Brand.Name.Replace(" ", "") + "-" + m.Version + "-" + stamp + ".zip");
            // The extraction folder sits beside the target, so Swap's folder move stays on the
            // same volume.
            string newRoot = target + ".new-" + stamp;

            try
            {
                Download.Run(m.PackageUrl, zipPath, m.Sha256);
                Say(T.Get("Extracting"));
                Zip.Extract(zipPath, newRoot);
                // The package must hold a top folder named RootFolderName that contains the exe.
                string newExtracted = System.IO.Path.Combine(newRoot, m.RootFolderName);
                if (!System.IO.File.Exists(
                        Files.Long(System.IO.Path.Combine(newExtracted, Brand.ExeName))))
                    throw new UpdaterException(T.Get("BadPackage"), 1);

                // Waiting happens only after download and extraction, so the running program is
                // needed to close only just before the swap.
                WaitForApp(opt.Pid, exePath);
                Say(T.Get("Installing"));
                // Swap.Replace moves the old folder back itself if the new one
                // cannot take its place.
                Swap.Replace(target, newExtracted, stamp);
                Log("installed " + m.Version);
            }
            finally
            {
                // Cleanup runs on success and on failure. After a good swap, the extracted folder
                // has moved, so only the empty newRoot remains to delete.
                Files.TryDelete(zipPath);
                Files.TryDeleteDir(newRoot);
            }

            if (fresh && opt.Shortcut) Shortcut.TryCreateOnDesktop(exePath, target);

            Say(string.Format(T.Get("Done"), m.Version));
            // Zero skips the process wait, since WaitForApp already ran before the swap.
            if (opt.Launch) Launch(exePath, 0);
        }

        static Manifest FetchManifest(string api)
        {
            // Trimming the trailing "/" avoids a double slash when --api ends with one.
            string url = api.TrimEnd(new char[] { '/' }) + "/release/manifest.json";
            string json;
            try
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers[System.Net.HttpRequestHeader.UserAgent] =
                        Brand.Name + "-Updater/" + Brand.UpdaterVersion;
                    json = wc.DownloadString(url);
                }
            }
            catch (System.Net.WebException ex)
            {
                throw new UpdaterException(T.Get("NoServer") + " (" + ex.Message + ")", 1);
            }
            return ManifestParser.Parse(json);
        }

        /// <summary>
        /// Waits up to 60 s for the given process, then polls by exe path up to 600 times at 500
        /// ms, which is 5 minutes. If the program is still running, the update fails with code 1
        /// before any folder is moved.
        /// </summary>
        static void WaitForApp(int pid, string exePath)
        {
            if (pid > 0)
            {
                try
                {
                    System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(pid);
                    Say(T.Get("WaitingApp"));
                    // A false return on timeout is ignored; the path polling below covers that
                    // case.
                    p.WaitForExit(60 * 1000);
                }
                catch (System.ArgumentException)
                {
                    // Already gone.
                }
            }
            bool told = false;
            for (int i = 0; i < 600 && Running.IsRunning(exePath); i++)
            {
                if (!told)
                {
                    Say(T.Get("AppRunning"));
                    told = true;
                }
                System.Threading.Thread.Sleep(500);
            }
            if (Running.IsRunning(exePath))
                throw new UpdaterException(T.Get("AppRunning"), 1);
        }

        /// <summary>
        /// A missing exe returns quietly. Otherwise the exe is started through the shell, with its
        /// own folder as the working directory.
        /// </summary>
        static void Launch(string exePath, int waitPid)
        {
            if (!System.IO.File.Exists(Files.Long(exePath))) return;
            if (waitPid > 0) WaitForApp(waitPid, exePath);
            Say(T.Get("Launching"));
            System.Diagnostics.ProcessStartInfo si =
                new System.Diagnostics.ProcessStartInfo(exePath);
            si.WorkingDirectory = System.IO.Path.GetDirectoryName(exePath);
            si.UseShellExecute = true;
            System.Diagnostics.Process.Start(si);
        }

        public static void Say(string line)
        {
            try
            {
                // Writing fails with an IOException when the console handle is
                // invalid; the updater carries on without output then.
                System.Console.WriteLine(line);
            }
            catch (System.IO.IOException)
            {
            }
        }

        /// <summary>
        /// Each line gets a local timestamp in the sortable "s" format; write errors are swallowed
        /// so logging never stops the update.
        /// </summary>
        public static void Log(string line)
        {
            if (logPath == null) return;
            try
            {
                System.IO.File.AppendAllText(logPath,
                    System.DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                    + " " + line + System.Environment.NewLine);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
