/*
 * Checks the updater's rules in isolation, without a server or Program.Main. Manifest starts from
 * the valid fields of ReleaseServer.ManifestFields and changes a single key, so each bad case
 * differs from a good manifest in one field only. The remaining tests cover version comparison,
 * reading the installed version file, and a swap whose new folder cannot be moved.
 */
using Xunit;

namespace QUABETIX.Tests
{
    // The rules the jobs rest on: manifest checks, version order, the version file, the swap.
    public class RuleTests
    {
        static string Manifest(string key, object value)
        {
            System.Collections.Generic.Dictionary<string, object> d = ReleaseServer.ManifestFields(
                "2.0.0", "https://example.com/p.zip", new string('a', 64));
            // A null value drops the key entirely rather than setting it to a JSON null.
            if (value == null) d.Remove(key);
            else d[key] = value;
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(d);
        }

        [Fact]
        public void ManifestParserRefusesWhatItCannotTrust()
        {
            // Each of these must throw UpdaterException with Code 1. The cases are broken JSON, a
            // JSON array, a missing, numeric or non-numeric version, a hash too short, a root
            // folder that climbs up or nests, and a plain http package URL on a host that is not
            // loopback.
            string[] bad =
            {
                "{", "[1]", Manifest("version", null), Manifest("version", 2),
                Manifest("version", "two"), Manifest("sha256", "abc"),
                Manifest("root_folder_name", ".."), Manifest("root_folder_name", "a/b"),
                Manifest("package_url", "http://example.com/p.zip")
            };
            foreach (string json in bad)
            {
                UpdaterException ex = Assert.Throws<UpdaterException>(() => ManifestParser.Parse(json));
                Assert.Equal(1, ex.Code);
            }
            // An upper-case hash is accepted and stored in lower case. A plain http URL is
            // accepted when its host is the loopback address.
            Assert.Equal(new string('a', 64),
                         ManifestParser.Parse(Manifest("sha256", new string('A', 64))).Sha256);
            ManifestParser.Parse(Manifest("package_url", "http://127.0.0.1:1/p.zip"));
            System.Collections.Generic.Dictionary<string, object> i18n =
                new System.Collections.Generic.Dictionary<string, object> { { T.Lang, "local" } };
            // changelog_i18n is an object keyed by language, and the entry under T.Lang is the one
            // returned as Changelog.
            Assert.Equal("local", ManifestParser.Parse(Manifest("changelog_i18n", i18n)).Changelog);
        }

        [Fact]
        public void VersionsCompareByNumber()
        {
            // Parts compare as numbers, so 2.10 comes after 2.9. A leading v and a missing
            // trailing zero do not change the order, and a part that is not a number throws.
            Assert.Equal(1, Versions.Compare("2.10", "2.9"));
            Assert.Equal(0, Versions.Compare("2.4", "v2.4.0"));
            Assert.Throws<UpdaterException>(() => Versions.Compare("2.x", "1"));
        }

        [Fact]
        public void InstalledVersionIsUnknownWhenUnreadable()
        {
            string dir = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "q7test-" + System.Guid.NewGuid().ToString("N"));
            // A missing folder, broken JSON and a version that is not a string all give null
            // rather than an exception.
            Assert.Null(Installed.ReadVersion(dir));
            System.IO.Directory.CreateDirectory(dir);
            string file = System.IO.Path.Combine(dir, "q7-version.json");
            System.IO.File.WriteAllText(file, "{");
            Assert.Null(Installed.ReadVersion(dir));
            System.IO.File.WriteAllText(file, "{\"version\":2}");
            Assert.Null(Installed.ReadVersion(dir));
            System.IO.Directory.Delete(dir, true);
        }

        [Fact]
        public void SwapPutsOldFolderBackWhenNewCannotMove()
        {
            string dir = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "q7test-" + System.Guid.NewGuid().ToString("N"));
            string target = System.IO.Path.Combine(dir, "Q7MACRO");
            System.IO.Directory.CreateDirectory(target);
            System.IO.File.WriteAllText(System.IO.Path.Combine(target, "old.txt"), "old");
            // The new folder does not exist, so moving it fails. Replace must throw and leave the
            // old folder under the target name with its file.
            Assert.Throws<UpdaterException>(
                () => Swap.Replace(target, System.IO.Path.Combine(dir, "missing"), "1"));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(target, "old.txt")));
            System.IO.Directory.Delete(dir, true);
        }
    }
}
