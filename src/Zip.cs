using System.IO.Compression;

namespace QUABETIX
{
    public static class Zip
    {
        // Extracts only inside dest. A package whose entries climb out with
        // "..\..\" is refused instead of written somewhere we did not ask.
        public static void Extract(string zipPath, string dest)
        {
            // A trailing separator keeps the prefix test exact: without it "C:\app.new" would also
            // accept "C:\app.newer\x".
            string root = System.IO.Path.GetFullPath(dest)
                .TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar })
                + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(Files.Long(root));
            using (System.IO.Compression.ZipArchive a =
                       System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                foreach (System.IO.Compression.ZipArchiveEntry e in a.Entries)
                {
                    // GetFullPath resolves ".." segments, so the check below sees where the entry
                    // really lands.
                    string target = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(root, e.FullName));
                    if (!target.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
                        throw new UpdaterException(T.Get("BadPackage") + " (" + e.FullName + ")", 1);
                    // Entries ending in a separator are folders and have no data to write.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\"))
                    {
                        System.IO.Directory.CreateDirectory(Files.Long(target));
                        continue;
                    }
                    System.IO.Directory.CreateDirectory(
                        Files.Long(System.IO.Path.GetDirectoryName(target)));
                    // Overwrites an existing file, so a duplicate entry name leaves the last one.
                    e.ExtractToFile(Files.Long(target), true);
                }
            }
        }
    }

    public static class Swap
    {
        // The installed folder is never written into: it is moved aside and the
        // complete new folder takes its place. If that move fails, the old folder
        // is moved back.
        public static void Replace(string target, string newRoot, string stamp)
        {
            string backup = null;
            if (System.IO.Directory.Exists(Files.Long(target)))
            {
                // The stamp keeps this backup apart from any left by earlier runs.
                backup = target + ".old-" + stamp;
                Files.MoveDir(target, backup);
            }
            try
            {
                Files.MoveDir(newRoot, target);
            }
            catch (System.Exception)
            {
                // Put the old folder back rather than leave no program at all.
                if (backup != null) Files.MoveDir(backup, target);
                // If the restore move itself fails, its exception replaces this one and the old
                // folder stays under the backup name.
                throw;
            }
            // Reached only after the new folder is in place; a failure to delete is only logged.
            if (backup != null) Files.TryDeleteDir(backup);
        }
    }
}
