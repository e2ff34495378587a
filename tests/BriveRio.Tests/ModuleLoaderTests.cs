/*
 * Tests the static helpers of AlsanorModuleLoader in fresh temporary folders. It checks that the
 * README is written once and kept after edits, that LoadAll and TryLoadRemote only ask LicenseGate
 * about ids that pass validation, how product ids are normalised, and how NOVA_PLUGINS_DIR is
 * resolved. LicenseGate and the environment variable are process-wide, so each test restores them
 * in finally.
 */
using Xunit;

namespace BriveRio.Tests;

public class ModuleLoaderTests
{
    /// <summary>
    /// Each call makes a new, uniquely named folder under the system temp folder, so tests share no
    /// files.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("briverio-").FullName;

    [Fact]
    public void EnsureRootAndReadme_WritesReadmeOnce_AndKeepsEdits()
    {
        var root = Path.Combine(TempDir(), "Modules");
        AlsanorModuleLoader.EnsureRootAndReadme(root);
        var readme = Path.Combine(root, "README.txt");
        Assert.Contains("\"productId\": \"(AUCUN)\"", File.ReadAllText(readme));

        // After the file is overwritten, a second call leaves the edited README in place.
        File.WriteAllText(readme, "editado");
        AlsanorModuleLoader.EnsureRootAndReadme(root);
        Assert.Equal("editado", File.ReadAllText(readme));
    }

    [Fact]
    public void LoadAll_SkipsWhatTheGateRefuses_NeverAsksForUnsafeIds()
    {
        var root = TempDir();
        // Only PRODX should reach the gate: "bad.id" holds a dot, and GOOD's manifest names
        // "../evil", so neither GOOD nor that id is asked about.
        Directory.CreateDirectory(Path.Combine(root, "PRODX"));
        Directory.CreateDirectory(Path.Combine(root, "bad.id"));
        var named = Directory.CreateDirectory(Path.Combine(root, "GOOD"));
        File.WriteAllText(Path.Combine(named.FullName, "manifest.json"), "{\"productId\":\"../evil\"}");

        var before = AlsanorModuleLoader.LicenseGate;
        var asked = new List<string>();
        AlsanorModuleLoader.LicenseGate = pid => { asked.Add(pid); return false; };
        try
        {
            AlsanorModuleLoader.LoadAll(root);
            Assert.Equal(new[] { "PRODX" }, asked);
            Assert.False(AlsanorModuleLoader.IsLoaded("PRODX"));

            // An unsafe id fails before the gate is consulted; PRODX is asked once more and
            // refused, which gives two entries in all.
            Assert.False(AlsanorModuleLoader.TryLoadRemote("bad.id"));
            Assert.False(AlsanorModuleLoader.TryLoadRemote("PRODX"));
            Assert.Equal(new[] { "PRODX", "PRODX" }, asked);
        }
        finally
        {
            AlsanorModuleLoader.LicenseGate = before;
        }
    }

    [Fact]
    public void Pid_Normalize_TrimsUppercasesAndTurnsUnderscoresIntoDashes()
    {
        // "  my_prod " is trimmed, upper-cased and has its underscore turned into a dash, giving
        // "MY-PROD"; input of only whitespace gives null.
        Assert.Equal("MY-PROD", AlsanorModuleLoader.AlsanorPid.Normalize("  my_prod "));
        Assert.Null(AlsanorModuleLoader.AlsanorPid.Normalize("   "));
    }

    [Fact]
    public void ResolveNovaPluginsDir_TakesTheEnvFolderOnlyWhenItExists()
    {
        var dir = TempDir();
        try
        {
            Environment.SetEnvironmentVariable("NOVA_PLUGINS_DIR", dir);
            Assert.Equal(dir, AlsanorModuleLoader.ResolveNovaPluginsDir());
            Environment.SetEnvironmentVariable("NOVA_PLUGINS_DIR", Path.Combine(dir, "missing"));
            // When the named folder is missing, another directory is returned instead.
            Assert.NotEqual(Path.Combine(dir, "missing"), AlsanorModuleLoader.ResolveNovaPluginsDir());
        }
        finally
        {
            Environment.SetEnvironmentVariable("NOVA_PLUGINS_DIR", null);
        }
    }
}
