namespace Alsanor.Security
{
    public static partial class AlsanorMachineSigner
    {
        /// <summary>
        /// Nom caché du dossier parent des clés : il n'est pas décodé, les clés vont donc dans
        /// {baseDir}/keys.
        /// </summary>
        private static string KeysParentFolder() => string.Empty;
    }
}
