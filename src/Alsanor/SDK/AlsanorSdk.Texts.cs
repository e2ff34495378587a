/*
 * Gives AlsanorSdk the type and member names it needs, the SDK assembly's version as text, and a
 * set of text accessors. Type names come from typeof and member names from nameof, so a rename of
 * AlsanorModuleLoader, AlsanorLicenseHub or their members carries through here, and removing one
 * of them breaks the build rather than a lookup at run time. The names are returned in the forms
 * that reflection lookups take: an assembly-qualified type name, a namespace-qualified type name
 * prefix, and bare member identifiers.
 */
using BriveRio;

namespace Alsanor.SDK
{
    /// <summary>
    /// Accesseurs des textes d'AlsanorSdk. Le code d'origine cache ces chaînes : aucune n'est
    /// décodée ni remplacée par un texte en clair, chacune rend string.Empty. Seuls les noms lus
    /// par réflexion désignent les membres du projet, et PluginVersion lit la version de l'assembly.
    /// </summary>
    public static partial class AlsanorSdk
    {
        // Réflexion : hook de licence serveur (AlsanorModuleLoader.LicenseGate)
        private static string LicensingTypePrefix() => typeof(AlsanorModuleLoader).FullName + ", ";
        /// <summary>
        /// LicensingTypePrefix above is AlsanorModuleLoader's namespace-qualified name followed by
        /// ", ", the part that comes before the assembly name in an assembly-qualified type name;
        /// nameof here yields only the bare identifier LicenseGate, with no type qualifier.
        /// </summary>
        private static string ShouldServerRunFieldName() => nameof(AlsanorModuleLoader.LicenseGate);

        // Réflexion : gate joueur et résumé serveur (AlsanorLicenseHub)
        private static string LoaderTypeName() => typeof(AlsanorLicenseHub).AssemblyQualifiedName;
        /// <summary>
        /// LoaderTypeName above is the full assembly-qualified name of AlsanorLicenseHub, with
        /// assembly name, version, culture and public key token, the form Type.GetType needs to
        /// find a type outside the calling assembly; Require is again a bare name, so it does not
        /// tell overloads apart.
        /// </summary>
        private static string RequirePlayerMethodName() => nameof(AlsanorLicenseHub.Require);
        private static string SummaryMethodName() => nameof(AlsanorLicenseHub.GetServerLicenseSummary);
        /// <summary>
        /// nameof on a member of the nested ServerSummary type gives only that member's own name,
        /// ExpUnix, not ServerSummary.ExpUnix.
        /// </summary>
        private static string ExpUnixPropertyName() => nameof(AlsanorLicenseHub.ServerSummary.ExpUnix);
        private static string FoundPropertyName() => nameof(AlsanorLicenseHub.ServerSummary.Found);

        private static string PluginVersion() => typeof(AlsanorSdk).Assembly.GetName().Version?.ToString() ?? string.Empty;

        // Textes cachés
        private static string AlreadyRegisteredMarker() => string.Empty;
        private static string AlreadyRegisteredPrefix() => string.Empty;
        private static string AlreadyRegisteredSuffix() => string.Empty;
        private static string AnsiCyanCode() => string.Empty;
        private static string AnsiGreenCode() => string.Empty;
        private static string AnsiMagentaCode() => string.Empty;
        private static string AnsiRedCode() => string.Empty;
        private static string AnsiResetCode() => string.Empty;
        private static string AnsiYellowCode() => string.Empty;
        private static string BannerLine1() => string.Empty;
        private static string BannerLine2() => string.Empty;
        private static string BannerLine3() => string.Empty;
        private static string BannerLine4() => string.Empty;
        private static string BannerLine5() => string.Empty;
        private static string CloseButtonText() => string.Empty;
        private static string CommandErrorMessage() => string.Empty;
        private static string CommandErrorPrefix() => string.Empty;
        private static string CommandErrorTitle() => string.Empty;
        private static string DateFormat() => string.Empty;
        private static string DaysSuffix() => string.Empty;
        private static string DefaultSteamId() => string.Empty;
        private static string ErrorSeparator() => string.Empty;
        private static string ExpiredText() => string.Empty;
        private static string ExpiryLabel() => string.Empty;
        private static string ExpiryMiddle() => string.Empty;
        private static string ExpiryPrefix() => string.Empty;
        private static string ExpirySuffix() => string.Empty;
        private static string ExpiryUnknownText() => string.Empty;
        private static string HoursAfterDaysSuffix() => string.Empty;
        private static string HoursSuffix() => string.Empty;
        private static string JsonMediaType() => string.Empty;
        private static string LicenseCheckErrorPrefix() => string.Empty;
        private static string LicensedMessage() => string.Empty;
        private static string LicensedSuffix() => string.Empty;
        private static string MinutesSuffix() => string.Empty;
        private static string NoLicensingHookMessage() => string.Empty;
        private static string NotLicensedMessage() => string.Empty;
        private static string NotLicensedSuffix() => string.Empty;
        private static string PluginVersionHeader() => string.Empty;
        private static string PongMessage() => string.Empty;
        private static string ProofFieldName() => string.Empty;
        private static string PurgeErrorPrefix() => string.Empty;
        private static string PurgeNothingRemovedText() => string.Empty;
        private static string RegisterErrorPrefix() => string.Empty;
        private static string ServerNotFoundText() => string.Empty;
        private static string Spacer() => string.Empty;
        private static string StatusActiveText() => string.Empty;
        private static string StatusHeader() => string.Empty;
        private static string StatusInactiveText() => string.Empty;
        private static string StatusLabel() => string.Empty;
        private static string TestPanelErrorMessage() => string.Empty;
        private static string TestPanelErrorPrefix() => string.Empty;
        private static string TestPanelErrorTitle() => string.Empty;
        private static string TestPanelPlayerLabel() => string.Empty;
        private static string TestPanelSteamIdLabel() => string.Empty;
        private static string TestPanelTextEnd() => string.Empty;
        private static string TestPanelTitlePrefix() => string.Empty;
        private static string TestPanelTitleSuffix() => string.Empty;
        private static string UnknownPlayerName() => string.Empty;
        private static string UnknownText() => string.Empty;
        private static string UnknownValue() => string.Empty;
        private static string WatchdogErrorPrefix() => string.Empty;
        private static string WatchdogFailMiddle() => string.Empty;
        private static string WatchdogFailPrefix() => string.Empty;
        private static string WatchdogFailSuffix() => string.Empty;
        private static string WatchdogFailedStatus() => string.Empty;
        private static string WatchdogRecoveredStatus() => string.Empty;
        private static string WatchdogSeparatorLine() => string.Empty;
        private static string WatchdogStopMiddle() => string.Empty;
        private static string WatchdogStopNotice() => string.Empty;
        private static string WatchdogStopPrefix() => string.Empty;
        private static string WatchdogStopSuffix() => string.Empty;
        private static string WatchdogStoppedStatus() => string.Empty;
        private static string LoaderTypeNameFallback() => string.Empty;
    }
}
