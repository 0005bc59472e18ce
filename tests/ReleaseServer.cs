/*
 * Serves a test release over HTTP on a free loopback port. A request for /release/manifest.json
 * returns Fields serialized as JSON, and a request for any other path returns the Package bytes.
 * Offer sets both fields together, so the sha256 in the manifest matches the package that is
 * served. Tests may still change Fields, Package, Chunked or Short afterwards, because Serve reads
 * them on every request. A background thread answers one request at a time until Dispose closes
 * the listener, and parallel test runs are turned off for the whole assembly.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUABETIX.Tests
{
    // Test helper: serves release/manifest.json built from Fields and the package on 127.0.0.1.
    public sealed class ReleaseServer : System.IDisposable
    {
        readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        public readonly string Url;
        public System.Collections.Generic.Dictionary<string, object> Fields;
        public byte[] Package;
        // Chunked sends no Content-Length; Short promises more bytes than it sends.
        public bool Chunked;
        public bool Short;
        /// <summary>
        /// Counts requests for any path other than the manifest. Only the serving thread increments
        /// it.
        /// </summary>
        public int PackageRequests;

        public ReleaseServer()
        {
            // Port 0 lets the system choose a free port. The probe is stopped again and only the
            // port number is kept, for the listener prefix.
            System.Net.Sockets.TcpListener probe =
                new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            System.Threading.Thread t = new System.Threading.Thread(Serve);
            t.IsBackground = true;
            t.Start();
        }

        // Offers a package with a manifest that carries its real SHA-256.
        public void Offer(string version, byte[] package)
        {
            Package = package;
            System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
            // BitConverter gives upper-case hex with dashes between the bytes. With the dashes
            // removed, 32 hash bytes become 64 hex characters.
            Fields = ManifestFields(version, Url + "release/package.zip",
                                    System.BitConverter.ToString(sha.ComputeHash(package)).Replace("-", ""));
        }

        // Every key ManifestParser requires.
        public static System.Collections.Generic.Dictionary<string, object> ManifestFields(
            string version, string packageUrl, string sha256)
        {
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "version", version },
                { "min_app_version", "1.0.0" },
                { "package_url", packageUrl },
                { "sha256", sha256 },
                { "root_folder_name", "Q7MACRO" },
                { "min_launcher_version", "1.0.0" }
            };
        }

        // A zip of name and content pairs, stored uncompressed.
        public static byte[] Zip(params string[] pairs)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // Passing true keeps ms open after the archive is disposed. The archive finishes
            // writing the zip when it is disposed, so ToArray must come after the using block.
            using (System.IO.Compression.ZipArchive a = new System.IO.Compression.ZipArchive(
                       ms, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                // Arguments are read in pairs: an even index holds the entry name and the next
                // index holds its content.
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    using (System.IO.StreamWriter w = new System.IO.StreamWriter(a.CreateEntry(
                               pairs[i], System.IO.Compression.CompressionLevel.NoCompression).Open()))
                    {
                        w.Write(pairs[i + 1]);
                    }
                }
            }
            return ms.ToArray();
        }

        void Serve()
        {
            while (true)
            {
                System.Net.HttpListenerContext c;
                try
                {
                    // GetContext throws once Dispose closes the listener, and that exception ends
                    // the thread.
                    c = listener.GetContext();
                }
                catch (System.Exception)
                {
                    return;
                }
                bool manifest = c.Request.Url.AbsolutePath == "/release/manifest.json";
                byte[] body = manifest
                    ? System.Text.Encoding.UTF8.GetBytes(
                        new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Fields))
                    : Package;
                if (!manifest) PackageRequests++;
                if (Chunked && !manifest) c.Response.SendChunked = true;
                else c.Response.ContentLength64 = body.Length + (Short && !manifest ? 100 : 0);
                c.Response.OutputStream.Write(body, 0, body.Length);
                // Abort drops the connection instead of finishing the response, so the client sees
                // the stream end before the promised length.
                if (Short && !manifest) c.Response.Abort();
                else c.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
