/*
 * Places a desktop shortcut named after the product that points at the installed exe, with the
 * install folder as its working directory. It drives the Windows Script Host shell COM object
 * through reflection. Any failure is logged, not thrown, so a missing shortcut never fails the
 * update.
 */
namespace QUABETIX
{
    public static class Shortcut
    {
        // WScript.Shell over late binding: no COM interop reference needed.
        public static void TryCreateOnDesktop(string exePath, string workDir)
        {
            try
            {
                string desktop = System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.DesktopDirectory);
                string lnk = System.IO.Path.Combine(desktop, Brand.Name + ".lnk");
                // If the ProgID is not registered, the next call throws and the catch below
                // handles it.
                System.Type t = System.Type.GetTypeFromProgID("WScript.Shell");
                object shell = System.Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null, shell, new object[] { lnk });
                System.Type lt = link.GetType();
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                    null, link, new object[] { exePath });
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                    null, link, new object[] { workDir });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod,
                    null, link, null);
                Program.Say(T.Get("ShortcutCreated"));
            }
            catch (System.Exception ex)
            {
                // A missing desktop shortcut is not the end of the world.
                Program.Log("shortcut failed " + ex.Message);
            }
        }
    }
}
