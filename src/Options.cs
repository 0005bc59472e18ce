/*
 * Turns command-line arguments into an Options object. By default it uses the built-in API
 * address, launches after updating and creates a desktop shortcut.
 */
namespace QUABETIX
{
    public class Options
    {
        public string Api = Brand.ApiUrl;
        public string Target;
        public int Pid;
        public bool Launch = true;
        public bool Yes;
        public bool Force;
        public bool Shortcut = true;
        public string Log;

        /// <summary>
        /// Unknown arguments are skipped. A flag that needs a value is ignored when it comes last,
        /// because v is null then, and i++ skips the value once it is used.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string v = (i + 1 < args.Length) ? args[i + 1] : null;
                if (a == "--api" && v != null) { o.Api = v; i++; }
                else if (a == "--target" && v != null) { o.Target = v; i++; }
                else if (a == "--pid" && v != null)
                {
                    // Pid stays 0 when not given, which tells WaitForApp and Launch not to wait on
                    // a process.
                    o.Pid = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); i++;
                }
                else if (a == "--no-launch") o.Launch = false;
                else if (a == "--yes") o.Yes = true;
                else if (a == "--force") o.Force = true;
                else if (a == "--no-shortcut") o.Shortcut = false;
                else if (a == "--log" && v != null) { o.Log = v; i++; }
            }
            return o;
        }
    }
}
