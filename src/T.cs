/*
 * Holds the updater's user-facing texts in three languages and chooses one language once, from the
 * UI culture. Get returns the chosen language's text for a key, and Lang is also read by
 * ManifestParser to pick a localised changelog.
 */
namespace QUABETIX
{
    public static class T
    {
        /// <summary>
        /// Computed once, when the type is first used; the language does not change for the rest of
        /// the run.
        /// </summary>
        public static readonly string Lang = PickLang();

        static string PickLang()
        {
            string n = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Only "tr" and "es" have their own texts. Any other language, for example "de", falls
            // back to "en".
            return (n == "tr" || n == "es") ? n : "en";
        }

        /// <summary>
        /// Every row holds three strings in the fixed order tr, en, es, which Get relies on.
        /// Placeholders are filled by string.Format at the callers: the site address for TooOld,
        /// the version for UpToDate and Done, and the new and installed versions for NewVersion.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string[]> Texts =
            new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "Checking",       new string[] { "Sürüm bilgisi alınıyor…", "Checking for updates…", "Buscando actualizaciones…" } },
            { "NoServer",       new string[] { "Sunucuya ulaşılamadı.", "Cannot reach the server.", "No se puede conectar con el servidor." } },
            { "BadManifest",    new string[] { "Sunucudan gelen sürüm bilgisi geçersiz.", "The version info from the server is invalid.", "La información de versión del servidor no es válida." } },
            { "TooOld",         new string[] { "Bu güncelleyici çok eski. Yenisini {0} adresinden indir.", "This updater is too old. Download the new one from {0}.", "Este actualizador es demasiado antiguo. Descarga el nuevo en {0}." } },
            { "UpToDate",       new string[] { "Program güncel (v{0}).", "Already up to date (v{0}).", "Ya está actualizado (v{0})." } },
            { "NewVersion",     new string[] { "Yeni sürüm: v{0} (kurulu: {1})", "New version: v{0} (installed: {1})", "Nueva versión: v{0} (instalada: {1})" } },
            { "Downloading",    new string[] { "İndiriliyor", "Downloading", "Descargando" } },
            { "Incomplete",     new string[] { "İndirme yarıda kesildi. Tekrar dene.", "The download was interrupted. Please try again.", "La descarga se interrumpió. Inténtalo de nuevo." } },
            { "DownloadFailed", new string[] { "İndirme başarısız.", "Download failed.", "La descarga falló." } },
            { "Verifying",      new string[] { "Dosya doğrulanıyor…", "Verifying the file…", "Verificando el archivo…" } },
            { "HashMismatch",   new string[] { "İndirilen dosya doğrulanamadı (SHA-256 uyuşmuyor). Kurulum yapılmadı.", "The downloaded file failed verification (SHA-256 mismatch). Nothing was installed.", "El archivo descargado no superó la verificación (SHA-256 distinto). No se instaló nada." } },
            { "Extracting",     new string[] { "Dosyalar çıkarılıyor…", "Extracting files…", "Extrayendo archivos…" } },
            { "BadPackage",     new string[] { "Paket bozuk ya da beklenen dosyaları içermiyor.", "The package is damaged or missing files.", "El paquete está dañado o le faltan archivos." } },
            { "WaitingApp",     new string[] { "Programın kapanması bekleniyor…", "Waiting for the program to close…", "Esperando a que se cierre el programa…" } },
            { "AppRunning",     new string[] { "Program hâlâ açık. Kapatınca kurulum devam edecek.", "The program is still open. Close it to continue.", "El programa sigue abierto. Ciérralo para continuar." } },
            { "Installing",     new string[] { "Kuruluyor…", "Installing…", "Instalando…" } },
            { "Locked",         new string[] { "Program klasöründeki dosyalar kullanımda. Programı kapatıp tekrar dene.", "Files in the program folder are in use. Close the program and try again.", "Los archivos de la carpeta del programa están en uso. Cierra el programa e inténtalo de nuevo." } },
            { "Done",           new string[] { "Kurulum tamamlandı: v{0}. Ayarların korunuyor.", "Installed v{0}. Your settings are kept.", "Instalada la v{0}. Tus ajustes se conservan." } },
            { "Launching",      new string[] { "Program başlatılıyor…", "Starting the program…", "Iniciando el programa…" } },
            { "ShortcutCreated",new string[] { "Masaüstüne kısayol eklendi.", "Desktop shortcut created.", "Acceso directo creado en el escritorio." } },
            { "Failed",         new string[] { "Hata:", "Error:", "Error:" } },
            { "PressEnter",     new string[] { "Kapatmak için Enter'a bas.", "Press Enter to close.", "Pulsa Intro para cerrar." } }
        };

        /// <summary>
        /// An unknown key returns the key itself, so a misspelt key shows up as text instead of
        /// throwing. With Lang "es", "Failed" returns row[2].
        /// </summary>
        public static string Get(string key)
        {
            string[] row;
            if (!Texts.TryGetValue(key, out row)) return key;
            return Lang == "tr" ? row[0] : Lang == "es" ? row[2] : row[1];
        }
    }
}
