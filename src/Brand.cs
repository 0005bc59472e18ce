namespace QUABETIX
{
    // Product name, file names and addresses the updater uses.
    public static class Brand
    {
        public const string Name = "QUABETIX MACRO";
        public const string DataFolder = "Q7MACRO";
        public const string ExeName = "Q7MACRO.exe";
        public const string ApiUrl = "https://api.release-host.example";
        public const string SiteUrl = "https://release-host.example";
        /// <summary>
        /// Compared with min_launcher_version; below it the updater exits with code 3.
        /// </summary>
        public const string UpdaterVersion = "1.0.0";
    }
}
