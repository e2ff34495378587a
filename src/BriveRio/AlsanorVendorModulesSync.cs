namespace BriveRio
{
    /// <summary>
    /// Al arrancar, recorre las carpetas locales de módulos (Modules/&lt;productId&gt;);
    /// cada una pasa por LicenseGate antes de cargarse.
    /// </summary>
    internal static class AlsanorVendorModulesSync
    {
        public static void BootSyncOnStartup(string rootDir)
        {
            AlsanorModuleLoader.LoadAll(rootDir);
        }
    }
}
