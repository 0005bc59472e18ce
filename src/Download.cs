/*
 * Downloads the update package to a file while computing its SHA-256, then compares the digest
 * with the manifest's value. Interrupted, failed or mismatched downloads become UpdaterException
 * codes that Program.Main returns. Progress is redrawn in place on one console line.
 */
using System.Net;
using System.Security.Cryptography;

namespace QUABETIX
{
    public static class Download
    {
        // Streams the package to disk while hashing it, so the archive is never
        // held in memory and never read a second time.
        public static void Run(string url, string dest, string expectedSha)
        {
            // The User-Agent matches the one FetchManifest sends for the manifest.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = Brand.Name + "-Updater/" + Brand.UpdaterVersion;
            req.AllowAutoRedirect = true;
            // A dead server should end the attempt, not hang the updater forever.
            req.Timeout = 30 * 1000;
            // Timeout limits the wait for the response, and ReadWriteTimeout limits each read from
            // the body, so a stalled transfer ends with a WebException.
            req.ReadWriteTimeout = 60 * 1000;

            using (SHA256 sha = SHA256.Create())
            {
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (System.IO.Stream src = resp.GetResponseStream())
                    using (System.IO.FileStream fs = new System.IO.FileStream(
                               dest, System.IO.FileMode.Create,
                               System.IO.FileAccess.Write))
                    {
                        // ContentLength is -1 when the server sends no length, which switches both
                        // the percentage and the progress text to megabytes only.
                        long total = resp.ContentLength;
                        long done = 0;
                        // Each read takes at most 81920 bytes, and each chunk is written to disk
                        // and fed to the hash before the next read.
                        byte[] buf = new byte[81920];
                        int n;
                        int lastPct = -1;
                        System.DateTime lastDraw = System.DateTime.MinValue;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n);
                            sha.TransformBlock(buf, 0, n, null, 0);
                            done += n;
                            // Without a Content-Length, total is -1 and pct follows the megabytes
                            // the line shows, to one decimal.
                            int pct = total > 0 ? (int)(done * 100 / total) : (int)(done * 10 / 1048576);
                            // Draw on change, max every 150 ms.
                            if (pct != lastPct && (System.DateTime.UtcNow - lastDraw)
                                    .TotalMilliseconds > 150)
                            {
                                Progress(done, total);
                                lastPct = pct;
                                lastDraw = System.DateTime.UtcNow;
                            }
                        }
                        // A final unthrottled draw makes the line show the true end state, because
                        // the last change may have fallen inside the 150 ms gap.
                        Progress(done, total);
                        // An empty line ends the carriage-return progress line, so the next
                        // message starts on a fresh line.
                        Program.Say("");
                        // This check runs only when the length is known. If the stream closed
                        // early, for example at 4 MB of 10 MB, the update stops with code 1.
                        if (total > 0 && done != total)
                            throw new UpdaterException(T.Get("Incomplete"), 1);
                    }
                }
                catch (WebException ex)
                {
                    // Only WebException is translated here; the Incomplete UpdaterException thrown
                    // above passes through unchanged.
                    throw new UpdaterException(T.Get("DownloadFailed")
                                               + " (" + ex.Message + ")", 1);
                }
                // The hash must be finalised before sha.Hash can be read.
                sha.TransformFinalBlock(new byte[0], 0, 0);

                // BitConverter gives "AB-CD-…", so dashes are removed and letters lowercased to
                // match the manifest value, which ManifestParser has already lowercased.
                string actual = System.BitConverter
                    .ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                Program.Say(T.Get("Verifying"));
                if (actual != expectedSha)
                {
                    // On a mismatch the file stays at dest; Program.Run deletes it in its finally
                    // block.
                    Program.Log("sha mismatch expected=" + expectedSha + " actual=" + actual);
                    throw new UpdaterException(T.Get("HashMismatch"), 2);
                }
            }
        }

        static void Progress(long done, long total)
        {
            // Invariant culture keeps "." as the decimal mark whatever the user's locale is.
            string mb = (done / 1048576.0).ToString("0.0",
                            System.Globalization.CultureInfo.InvariantCulture);
            // {1,3} right-aligns the percent. For example, 5242880 of 10485760 bytes gives
            // "Downloading   50%  5.0 / 10.0 MB".
            string line = total > 0
                ? string.Format("{0}  {1,3}%  {2} / {3} MB", T.Get("Downloading"),
                                done * 100 / total, mb,
                                (total / 1048576.0).ToString("0.0",
                                    System.Globalization.CultureInfo.InvariantCulture))
                : string.Format("{0}  {1} MB", T.Get("Downloading"), mb);
            try
            {
                // "\r" returns to the start of the line, and padding to 60 characters covers what
                // remains of a longer earlier line.
                System.Console.Write("\r" + line.PadRight(60));
            }
            catch (System.IO.IOException)
            {
            }
        }
    }
}
