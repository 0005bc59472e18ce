/*
 * Turns the server's manifest JSON into a checked Manifest, stopping with BadManifest on the first
 * field that is missing or malformed. Versions parses and orders version strings for the manifest
 * checks and for Program. Installed reads the version file of an existing install and treats any
 * problem as "unknown".
 */
using System.Text.RegularExpressions;

namespace QUABETIX
{
    /// <summary>
    /// ManifestParser.Parse fills the fields. All of them except Changelog are non-empty once Parse
    /// returns.
    /// </summary>
    public class Manifest
    {
        public string Version;
        public string MinAppVersion;
        public string PackageUrl;
        public string Sha256;
        public string RootFolderName;
        public string MinLauncherVersion;
        public string Changelog;
    }

    // Reads release/manifest.json and refuses anything that does not look the way
    // we expect. A broken manifest must stop the update, not half-install it.
    public static class ManifestParser
    {
        /// <summary>
        /// Only lowercase hex is accepted, which is why Parse lowercases sha256 before testing it.
        /// </summary>
        static readonly Regex Hex64 = new Regex("^[a-f0-9]{64}$");
        /// <summary>
        /// Letters, digits, space, dot, underscore and hyphen only. With no separators allowed, the
        /// folder name cannot point into another directory.
        /// </summary>
        static readonly Regex SafeName = new Regex("^[A-Za-z0-9 ._-]+$");

        /// <summary>
        /// A value that is present but not a JSON string, such as a number, counts as missing. A
        /// missing optional key yields "".
        /// </summary>
        static string Str(System.Collections.Generic.Dictionary<string, object> d,
                          string key, bool required)
        {
            object v;
            if (d.TryGetValue(key, out v) && v is string) return (string)v;
            if (required) throw new UpdaterException(T.Get("BadManifest") + " (" + key + ")", 1);
            return "";
        }

        public static Manifest Parse(string json)
        {
            System.Collections.Generic.Dictionary<string, object> d;
            try
            {
                // Malformed JSON throws and a valid non-object such as an array gives null after
                // the cast. Both end in the same BadManifest error.
                d = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(json)
                    as System.Collections.Generic.Dictionary<string, object>;
            }
            catch (System.Exception)
            {
                d = null;
            }
            if (d == null) throw new UpdaterException(T.Get("BadManifest"), 1);

            Manifest m = new Manifest();
            m.Version = Str(d, "version", true);
            m.MinAppVersion = Str(d, "min_app_version", true);
            m.PackageUrl = Str(d, "package_url", true);
            m.Sha256 = Str(d, "sha256", true).ToLowerInvariant();
            m.RootFolderName = Str(d, "root_folder_name", true);
            m.MinLauncherVersion = Str(d, "min_launcher_version", true);
            m.Changelog = Str(d, "changelog", false);

            object i18n;
            // When changelog_i18n holds a string for T.Lang, it replaces the plain changelog;
            // otherwise the plain one stays.
            if (d.TryGetValue("changelog_i18n", out i18n)
                && i18n is System.Collections.Generic.Dictionary<string, object>)
            {
                object pick;
                if (((System.Collections.Generic.Dictionary<string, object>)i18n)
                        .TryGetValue(T.Lang, out pick) && pick is string)
                {
                    m.Changelog = (string)pick;
                }
            }

            // The parsed parts are discarded, so these calls serve only to throw on a bad version
            // string.
            Versions.Parse(m.Version);
            Versions.Parse(m.MinLauncherVersion);
            if (!Hex64.IsMatch(m.Sha256))
                throw new UpdaterException(T.Get("BadManifest") + " (sha256)", 1);
            // The trim test rejects names made only of dots. For example, "..." trims to "" and is
            // refused.
            if (!SafeName.IsMatch(m.RootFolderName) || m.RootFolderName.Trim(new char[] { '.' }) == "")
                throw new UpdaterException(T.Get("BadManifest") + " (root_folder_name)", 1);

            System.Uri u;
            if (!System.Uri.TryCreate(m.PackageUrl, System.UriKind.Absolute, out u))
                throw new UpdaterException(T.Get("BadManifest") + " (package_url)", 1);
            // Plain http is accepted only for a loopback host; any other URL must use https.
            bool local = u.IsLoopback && u.Scheme == System.Uri.UriSchemeHttp;
            if (u.Scheme != System.Uri.UriSchemeHttps && !local)
                throw new UpdaterException(T.Get("BadManifest") + " (https)", 1);

            return m;
        }
    }

    /// <summary>
    /// Handles version strings with an optional "v" and up to three numeric parts.
    /// </summary>
    public static class Versions
    {
        // 2.4 and 2.4.0 are the same version.
        public static int[] Parse(string v)
        {
            // Missing parts become 0, so "v2.4" parses to {2, 4, 0}.
            System.Text.RegularExpressions.Match m =
                System.Text.RegularExpressions.Regex.Match(
                    v.Trim(), @"^v?(\d+)(?:\.(\d+))?(?:\.(\d+))?$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) throw new UpdaterException("Invalid version: " + v, 1);
            int[] parts = new int[3];
            for (int i = 0; i < 3; i++)
            {
                parts[i] = m.Groups[i + 1].Success
                    ? int.Parse(m.Groups[i + 1].Value,
                                System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
            }
            return parts;
        }

        /// <summary>
        /// Parts are compared as numbers, left to right, and the first difference decides. For
        /// example, "2.10" against "2.9" returns 1.
        /// </summary>
        public static int Compare(string a, string b)
        {
            int[] x = Parse(a), y = Parse(b);
            for (int i = 0; i < 3; i++)
            {
                if (x[i] != y[i]) return x[i] < y[i] ? -1 : 1;
            }
            return 0;
        }
    }

    // q7-version.json next to the exe names the installed version; a missing
    // or unreadable file counts as unknown.
    public static class Installed
    {
        /// <summary>
        /// Returns null for a missing file, unreadable JSON, a non-string version, or a version
        /// that Versions.Parse rejects, because its exception is caught below.
        /// </summary>
        public static string ReadVersion(string target)
        {
            try
            {
                string vf = System.IO.Path.Combine(target, "q7-version.json");
                if (!System.IO.File.Exists(Files.Long(vf))) return null;
                System.Collections.Generic.Dictionary<string, object> d =
                    new System.Web.Script.Serialization.JavaScriptSerializer()
                        .DeserializeObject(System.IO.File.ReadAllText(Files.Long(vf)))
                        as System.Collections.Generic.Dictionary<string, object>;
                object v;
                if (d != null && d.TryGetValue("version", out v) && v is string)
                {
                    Versions.Parse((string)v);
                    return (string)v;
                }
            }
            catch (System.Exception)
            {
            }
            return null;
        }
    }
}
