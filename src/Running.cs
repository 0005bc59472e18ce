namespace QUABETIX
{
    public static class Running
    {
        // Best-effort: a process with the same name that lives elsewhere is not us.
        public static bool IsRunning(string exePath)
        {
            // Matches by name first, then compares the full path of the main module,
            // case-insensitively as Windows paths are.
            string name = System.IO.Path.GetFileNameWithoutExtension(exePath);
            string full = System.IO.Path.GetFullPath(exePath);
            foreach (System.Diagnostics.Process p in
                     System.Diagnostics.Process.GetProcessesByName(name))
            {
                try
                {
                    if (string.Equals(p.MainModule.FileName, full,
                                      System.StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (System.Exception)
                {
                    // Access denied against an elevated/other process.
                }
            }
            // A process whose module cannot be read counts as not running.
            return false;
        }
    }

    public static class Files
    {
        // Adds the \\?\ prefix so paths beyond MAX_PATH still work on Windows; where the
        // separator is not a backslash (Mono on Unix) the path is returned unchanged.
        public static string Long(string fullPath)
        {
            if (System.IO.Path.DirectorySeparatorChar != '\\') return fullPath;
            // Paths already prefixed are left alone so calling this twice is harmless.
            if (fullPath.StartsWith(@"\\?\")) return fullPath;
            // Network paths need the UNC form: \\server\share becomes \\?\UNC\server\share.
            if (fullPath.StartsWith(@"\\")) return @"\\?\UNC\" + fullPath.Substring(2);
            return @"\\?\" + fullPath;
        }

        // Windows renames often refuse right after the old process exited
        // (search indexer, AV scanner). A few polite retries beat a hard
        // failure here, but a lock that never lifts still ends in an error,
        // and nothing on disk has changed at that point.
        public static void MoveDir(string from, string to)
        {
            // Up to 21 attempts with 500 ms between them, about 10 seconds, before giving up with
            // Locked.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    System.IO.Directory.Move(Long(from), Long(to));
                    return;
                }
                catch (System.IO.IOException)
                {
                    if (tries >= 20) throw new UpdaterException(T.Get("Locked"), 1);
                    System.Threading.Thread.Sleep(500);
                }
                catch (System.UnauthorizedAccessException)
                {
                    if (tries >= 20) throw new UpdaterException(T.Get("Locked"), 1);
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Errors are swallowed; this runs in cleanup, where a failure must not hide the real one.
        /// </summary>
        public static void TryDelete(string file)
        {
            try
            {
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            }
            catch (System.Exception)
            {
            }
        }

        public static void TryDeleteDir(string dir)
        {
            // A leftover folder beside the install is cosmetic, not an error.
            for (int tries = 0; tries < 5; tries++)
            {
                try
                {
                    if (System.IO.Directory.Exists(Long(dir))) System.IO.Directory.Delete(Long(dir), true);
                    return;
                }
                catch (System.Exception)
                {
                    System.Threading.Thread.Sleep(400);
                }
            }
            Program.Log("could not delete " + dir);
        }
    }
}
