/*
 * Downloads, verifies and starts product modules entirely in memory. TryLoad (local folder) and
 * TryLoadRemote (product id) both check the id's characters and LicenseGate. Both then reach
 * TryLoadFromPayload, which fetches payload.dll and payload.sig, verifies an RSA SHA-256 signature
 * against the embedded SPKI key, loads the bytes and starts an IModule through Init then Start.
 * Started modules live in the shared _loaded map, which Unload and IsLoaded read. A
 * module_state.json per product folder keeps the last hash and version, so FinalizeLoad can log a
 * first, updated or unchanged load.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using System.Reflection;
using UnityEngine;

namespace BriveRio
{
    public static class AlsanorModuleLoader
    {
        /// <summary>
        /// Set as _http.Timeout in BuildHttp. A request that times out throws, and
        /// TryLoadFromPayload catches that and returns false.
        /// </summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// One shared client for every download, built once when the class is first used.
        /// </summary>
        private static readonly HttpClient _http = BuildHttp();
        /// <summary>
        /// Keys ignore letter case, so ids differing only in case share one entry. A later load of
        /// the same id overwrites the stored entry and does not call Stop on the one it replaces.
        /// </summary>
        private static readonly Dictionary<string, Loaded> _loaded = new Dictionary<string, Loaded>(StringComparer.OrdinalIgnoreCase);
        private const string ModuleBaseUrl = "https://modules.example/mods";
        /// <summary>
        /// Consulted by TryLoad, TryLoadRemote and again by TryLoadFromPayload before any download.
        /// The initial delegate returns true for every id, and being a public field, any caller may
        /// replace it.
        /// </summary>
        public static Func<string, bool> LicenseGate = _ => true;


        // ----- RSA public key (SPKI PEM) -----
        private const string PUBLIC_KEY_PEM = @"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAndIW0K9V+U9atJIstXOC
nItUiD+Df5/goAJq4qBwbSq5H22H9fXU7dw774GlBlxp01fRO3E5Jzei8lNlhv9o
/Fdti+w1k/PUp2Hr7VDNBxlx+3o8516/HRrpbKDZHHngwDYluvb7lfzKWxnzOhtt
lr0dYfNPCT2w+sW5RSKWlrAxZVC41cwIs6aJ0n+rWO06z3aDxhbLa4+FeFeppNm/
hnjPaXqKNHSmMLGWL2wvZVdZgnecyTynSEZAgt5AgXeDCXM++5kgcX1lw9sqKRmM
c9VAWyjnBCd9USbF/8mkIFr1yMibtAqaGckf5myRa8dq2AdTAmLg+iICXVOjVvR/
JZCosdwY82nQTA54ogd1/3fhMkzNKAjGhQWCmR2uNlrCrSsDFPxmm+bLKNfT+/cy
/6n2IZHusJhMem+08fgMxZZHu+spvF2tYkU+uPYE2laUys3Nrv7R532x8HCLBOfg
ybMeXa9q+kabDl/UQ4Xt8Wxl89iuSUTw8EjM10RKfWOdAgMBAAE=
-----END PUBLIC KEY-----";

        /// <summary>
        /// One record per started module: the instance Unload stops, its product id, and the folder
        /// holding its module_state.json.
        /// </summary>
        private class Loaded { public IModule Mod; public string ProductId; public string ModuleDir; }

        /// <summary>
        /// 20 MiB cap on payload.dll. DownloadSmall enforces it both on the declared length and on
        /// the bytes actually read.
        /// </summary>
        private const int MaxModuleBytes = 20 * 1024 * 1024;

        // ----- Utils -----
        private static bool IsSafeProductId(string s)
        {
            // Accepts only ASCII letters, digits, hyphen and underscore, so a joined id cannot add
            // dots or path separators to a folder path or URL. Null or empty fails.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var ch in s)
            {
                bool ok = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') ||
                          (ch >= '0' && ch <= '9') || ch == '-' || ch == '_';
                if (!ok) return false;
            }
            return true;
        }


        /// <summary>
        /// Shape of manifest.json. This class reads only productId and entryType, and JSON fields
        /// not declared here are ignored on deserialization.
        /// </summary>
        private class Manifest
        {
            public string productId;
            public string displayName;
            public string version;
            public string minServerVersion;
            public string entryType; // optional
        }

        /// <summary>
        /// Enables gzip/deflate decompression, asks for binary content and sends a fixed
        /// User-Agent. TryAddWithoutValidation adds these headers without parsing them.
        /// </summary>
        static HttpClient BuildHttp()
        {
            var http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            http.Timeout = HttpTimeout;
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Alsanor-ModuleLoader/1.0");
            http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/octet-stream");
            return http;
        }

        // ========= PUBLIC API =========

        public static string GetDefaultRootDir()
        {
            string exePath;
            // If reading the assembly location throws or yields no directory, the application base
            // directory is used instead.
            try { exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch { exePath = AppDomain.CurrentDomain.BaseDirectory; }
            if (string.IsNullOrEmpty(exePath))
                exePath = AppDomain.CurrentDomain.BaseDirectory;

            var root = Path.Combine(exePath, "Modules");
            // CreateDirectory does nothing when the folder exists, so callers always get an
            // existing path.
            Directory.CreateDirectory(root);
            return root;
        }

        public static void EnsureRootAndReadme(string rootDir = null)
        {
            if (string.IsNullOrEmpty(rootDir)) rootDir = GetDefaultRootDir();
            Directory.CreateDirectory(rootDir);

            var readme = Path.Combine(rootDir, "README.txt");
            // An existing README is never overwritten, so the sample is written once per root.
            if (File.Exists(readme)) return;

            // Placeholder sample only; it lists more fields than Manifest actually reads.
            var manifestSample = new
            {
                productId = "(AUCUN)",
                displayName = "(Aucun)",
                buildDate = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                requires = new[] { "(AUCUN)", "(AUCUN)", "(AUCUN)", "(AUCUN)", "(AUCUN)", "(AUCUN)" },
                permissions = new[] { "(AUCUNE)", "(AUCUNE)", "(AUCUNE)" },
                capabilities = new[] { "(AUCUNE)", "(AUCUNE)", "(AUCUNE)", "(AUCUNE)", "(AUCUNE)" },
                compatibility = new[] { "(AUCUNE)" },
                credit = new { author = "(AUCUN)", link = "(AUCUN)" },
                entryType = "",
                signature = new
                {
                    alg = "(AUCUNE)",
                    sha256_file = new[] { "(AUCUNE)" },
                    files = new[] { "(AUCUN)", "(AUCUN)", "(AUCUN)" }
                }
            };

            File.WriteAllText(readme, JsonConvert.SerializeObject(manifestSample, Formatting.Indented), Encoding.UTF8);
        }

        private static Manifest TryReadLocalManifest(string moduleDir)
        {
            try
            {
                // Matches only a file named manifest.json directly in the folder, not in
                // subfolders. Any read or parse failure returns null, and TryLoad then uses the
                // folder name as product id.
                var files = Directory.GetFiles(moduleDir, "manifest.json");
                if (files == null || files.Length == 0) return null;
                var txt = File.ReadAllText(files[0], Encoding.UTF8);
                return JsonConvert.DeserializeObject<Manifest>(txt);
            }
            catch { return null; }
        }

        private static string EnsureProductDir(string productId, string moduleDir)
        {
            // A supplied moduleDir is used as is, without appending productId; otherwise the
            // folder is <default root>/<productId>.
            if (!string.IsNullOrEmpty(moduleDir))
            {
                // caller fournit un répertoire complet
                Directory.CreateDirectory(moduleDir);
                return moduleDir;
            }
            var root = GetDefaultRootDir();
            var dir = Path.Combine(root, productId);
            Directory.CreateDirectory(dir);
            return dir;
        }


        public static void LoadAll(string rootDir)
        {
            try
            {
                if (string.IsNullOrEmpty(rootDir))
                    rootDir = GetDefaultRootDir();

                // This creates rootDir, so the existence check that follows normally passes.
                EnsureRootAndReadme(rootDir);

                if (!Directory.Exists(rootDir))
                {
                    Debug.Log($"[AlsanorModuleLoader] Root directory does not exist: {rootDir}");
                    return;
                }

                var dirs = Directory.GetDirectories(rootDir); // Modules/<productId>
                // Subfolders are tried one by one. TryLoad catches its own exceptions, so one
                // failing module does not stop the scan.
                foreach (var dir in dirs) TryLoad(dir);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] Scan error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Charge un module depuis un dossier local déjà résolu (ex: packs d'un produit).
        /// Vérifie la license via LicenseGate avant de charger.
        /// </summary>
        public static void TryLoad(string moduleDir)
        {
            try
            {
                if (string.IsNullOrEmpty(moduleDir) || !Directory.Exists(moduleDir))
                {
                    Debug.LogWarning($"[AlsanorModuleLoader] Invalid directory: {moduleDir}");
                    return;
                }

                // A manifest's productId wins even when it differs from the folder name. A
                // manifest without productId yields null, which IsSafeProductId rejects.
                var man = TryReadLocalManifest(moduleDir);
                string productId = man != null
                    ? man.productId
                    : new DirectoryInfo(moduleDir).Name;

                if (!IsSafeProductId(productId))
                {
                    Debug.LogError($"[AlsanorModuleLoader] Unsafe productId '{productId}'");
                    return;
                }

                // Vérif license
                if (!LicenseGate(productId))
                {
                    // The skip is only logged; no exception or return value tells the caller.
                    Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] License not active — skip (local only)");
                    return;
                }

                // On délègue au loader distant, qui détectera le même dossier (rootDir/productId)
                if (TryLoadFromPayload(productId, man?.entryType, moduleDir))
                    return;

                // Second attempt without a preferred entry type, so the id-derived type and then
                // the first IModule are tried. Each attempt downloads the payload again. moduleDir
                // only decides where module_state.json is written; no assembly is read from this
                // folder.
                if (TryLoadFromPayload(productId, null, moduleDir))
                    return;

                Debug.LogWarning($"✧『Alsanor - Licensing』✧ [{productId}] No assembly loaded from local dir");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] TryLoad({moduleDir}) ex: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Charge un module depuis le proxy à partir de l'ID produit.
        /// Vérifie les licences via LicenseGate avant de charger.
        /// Si <paramref name="expectedEntryType"/> est fourni, échoue si mismatch.
        /// </summary>
        public static bool TryLoadRemote(string productId)
        {
            // Passing a null expected type skips the entry type check.
            return TryLoadRemote(productId, null);
        }

        public static bool TryLoadRemote(string productId, string expectedEntryType)
        {
            try
            {
                if (string.IsNullOrEmpty(productId)) return false;
                if (!IsSafeProductId(productId)) return false;

                if (!LicenseGate(productId))
                {
                    Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] License not active — skip");
                    return false;
                }

                // Always loads without a preferred entry type and into the default product folder.
                // The expected type is checked only after the module has already started.
                bool ok = TryLoadFromPayload(productId, /*preferredEntryType*/ null, /*moduleDir*/ null);
                if (!ok) return false;

                // Validation d'EntryType si fourni
                if (!string.IsNullOrEmpty(expectedEntryType) && _loaded.TryGetValue(productId, out var loaded))
                {
                    string actual = loaded.Mod?.GetType()?.FullName;
                    if (!string.Equals(actual, expectedEntryType, StringComparison.Ordinal))
                    {
                        Debug.LogWarning($"✧『Alsanor - Licensing』✧ [{productId}] EntryType mismatch. expected='{expectedEntryType}', actual='{(actual ?? "null")}'. Unloading.");
                        Unload(productId);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] TryLoadRemote({productId}) ex: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        public static void Unload(string productId)
        {
            try
            {
                // Exceptions from Stop are swallowed so the entry is still removed. An unknown id
                // does nothing.
                if (_loaded.TryGetValue(productId, out var loaded))
                {
                    try { loaded.Mod?.Stop(); } catch { }
                    _loaded.Remove(productId);
                    Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] Module stopped");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] Unload({productId}) ex: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public static bool IsLoaded(string productId)
        {
            if (string.IsNullOrEmpty(productId)) return false;
            // The empty check comes first because a Dictionary lookup throws on a null key; the
            // lookup itself ignores case.
            return _loaded.ContainsKey(productId);
        }



        // State persisté par module (zéro extraction disque)
        private class ModuleState
        {
            /// <summary>
            /// Lowercase hex SHA-256 of the last loaded payload, as produced by ComputeSha256Hex.
            /// </summary>
            public string lastSha256;
            public string lastAssemblyVersion;
            /// <summary>
            /// Overwritten by WriteState on every write.
            /// </summary>
            public DateTime lastSeenUtc;
        }

        private static string GetStatePath(string productDir) => Path.Combine(productDir, "module_state.json");

        private static ModuleState ReadState(string productDir)
        {
            try
            {
                var path = GetStatePath(productDir);
                // A missing, unreadable or malformed state returns null, which FinalizeLoad treats
                // as a first load.
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<ModuleState>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { return null; }
        }

        private static void WriteState(string productDir, ModuleState s)
        {
            try
            {
                // Mutates the object passed in before writing. Write failures are swallowed here,
                // so FinalizeLoad's own catch never sees them.
                s.lastSeenUtc = DateTime.UtcNow;
                File.WriteAllText(GetStatePath(productDir), JsonConvert.SerializeObject(s, Formatting.Indented), Encoding.UTF8);
            }
            catch { }
        }

        // ------ API ------

        public static void RemoveEphemeralToken(string productId)
        {
        }

        /// <summary>
        /// Sécurité: on ne supprime JAMAIS de fichiers à l'intérieur du répertoire du jeu.
        /// On NE FAIT RIEN disque et on retourne 0 avec un rapport explicite.
        /// </summary>
        public static int SafePurgePluginBinaries(string productId, out string report, bool includeContentScan = false)
        {
            // Always returns 0 without touching the disk; productId and includeContentScan are not
            // read.
            report = "No-op: file deletion disabled by security policy.";
            return 0;
        }

        /// <summary>
        /// Retourne le répertoire où Nova-Life charge réellement /Plugins.
        /// Priorité: variable d'env NOVA_PLUGINS_DIR si définie et existante.
        /// Sinon: {cwd}/Plugins, puis {cwd}/Nova-life/Plugins, puis {cwd}/Nova-Life/Plugins.
        /// Retourne null si non trouvé.
        /// </summary>
        public static string ResolveNovaPluginsDir()
        {
            try
            {
                // The variable is used only when it names an existing folder; otherwise the
                // working-directory candidates below are tried in order.
                var env = System.Environment.GetEnvironmentVariable("NOVA_PLUGINS_DIR");
                if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;
            }
            catch { }

            try
            {
                var cwd = Directory.GetCurrentDirectory();
                var cand1 = Path.Combine(cwd, "Plugins");
                // Both spellings are tried because on case-sensitive file systems they are
                // different folders.
                var cand2 = Path.Combine(cwd, "Nova-life", "Plugins");
                var cand3 = Path.Combine(cwd, "Nova-Life", "Plugins");
                if (Directory.Exists(cand1)) return cand1;
                if (Directory.Exists(cand2)) return cand2;
                if (Directory.Exists(cand3)) return cand3;
            }
            catch { }

            // Fallback supplémentaire: utiliser le dossier de l'assembly en cours (si possible)
            try
            {
                // The ?? chain only replaces null. An empty result is filtered by the check below,
                // and any exception falls through to returning null.
                var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory;
                if (!string.IsNullOrEmpty(asmDir))
                {
                    var candAsm = Path.Combine(asmDir, "Plugins");
                    if (Directory.Exists(candAsm)) return candAsm;
                }
            }
            catch { }

            return null;
        }

        // ========= Charg reseau / cache =========
        private static bool TryLoadFromPayload(string productId, string preferredEntryType, string moduleDir)
        {
            try
            {
                // Checked again because this is entered from several public paths. The id is also
                // placed into the URLs, and the character check keeps it to one path segment.
                if (!IsSafeProductId(productId)) return false;
                if (!LicenseGate(productId)) return false;

                var baseUrl = ModuleBaseUrl.TrimEnd('/');
                string urlDll = $"{baseUrl}/{productId}/payload.dll";
                string urlSig = $"{baseUrl}/{productId}/payload.sig";

                // 1) Download en mémoire (pas de disque)
                byte[] asmBytes = DownloadSmall(urlDll, MaxModuleBytes);
                if (asmBytes == null || asmBytes.Length == 0)
                {
                    Debug.LogWarning($"[AlsanorModuleLoader] payload.dll absent/unreachable for {productId}");
                    return false;
                }
                // Signature downloads are capped at 8 KiB.
                byte[] sigBytes = DownloadSmall(urlSig, 8 * 1024);
                if (sigBytes == null || sigBytes.Length == 0)
                {
                    Debug.LogWarning($"[AlsanorModuleLoader] payload.sig absent for {productId}");
                    return false;
                }

                // 2) Vérifie signature RSA sur hashedData = DLL bytes
                if (!VerifySignature(asmBytes, sigBytes, PUBLIC_KEY_PEM))
                {
                    // Any verification failure, including a malformed signature, returns false
                    // before the bytes are loaded or any state is written.
                    Debug.LogError($"[AlsanorModuleLoader] Signature verification failed for {productId}");
                    return false;
                }

                // 3) Comparaison état + log propre
                string moduleDirDefault = EnsureProductDir(productId, moduleDir);
                // State is read before loading so FinalizeLoad can compare old and new values. The
                // hash is taken here because TryLoadFromBytes zeroes asmBytes when it returns.
                var prev = ReadState(moduleDirDefault);
                string currentSha = ComputeSha256Hex(asmBytes);

                string earlyEntryType = preferredEntryType;
                if (string.IsNullOrEmpty(earlyEntryType))
                {
                    // The guessed type is the id with hyphens turned into underscores, plus
                    // '.Mod'; for example 'Shop-Core' gives 'Shop_Core.Mod'.
                    string type1 = $"{productId.Replace("-", "_").Replace("_", "_")}.Mod";
                    string type2 = $"{productId.Replace("-", "_").Replace("_", "_")}.Mod";
                    if (TryLoadFromBytes(asmBytes, type1, productId, moduleDirDefault, out var t1v)) return FinalizeLoad(productId, moduleDirDefault, currentSha, t1v, prev);
                    if (TryLoadFromBytes(asmBytes, type2, productId, moduleDirDefault, out var t2v)) return FinalizeLoad(productId, moduleDirDefault, currentSha, t2v, prev);
                    // A null entry type makes TryLoadFromBytes take the first concrete IModule
                    // type in the assembly.
                    if (TryLoadFromBytes(asmBytes, null, productId, moduleDirDefault, out var t0v)) return FinalizeLoad(productId, moduleDirDefault, currentSha, t0v, prev);
                    return false;
                }
                else
                {
                    // If the given type is not found, TryLoadFromBytes still falls back to the
                    // first concrete IModule.
                    if (TryLoadFromBytes(asmBytes, earlyEntryType, productId, moduleDirDefault, out var tv)) return FinalizeLoad(productId, moduleDirDefault, currentSha, tv, prev);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] TryLoadFromPayload({productId}) ex: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Only chooses the log line and records the new hash and version. It returns true on every
        /// path, because the module has already started by the time it runs.
        /// </summary>
        private static bool FinalizeLoad(string productId, string productDir, string currentSha, string loadedVersion, ModuleState previous)
        {
            try
            {
                var newState = new ModuleState
                {
                    lastSha256 = currentSha,
                    lastAssemblyVersion = loadedVersion
                };

                if (previous == null)
                {
                    Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] Loaded in-memory (first time, v={loadedVersion ?? "unknown"}).");
                }
                else
                {
                    bool shaChanged = !string.Equals(previous.lastSha256, currentSha, StringComparison.OrdinalIgnoreCase);
                    bool verChanged = !string.Equals(previous.lastAssemblyVersion ?? "", loadedVersion ?? "", StringComparison.Ordinal);

                    if (shaChanged || verChanged)
                    {
                        Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] Updated: v{previous.lastAssemblyVersion ?? "?"} → v{loadedVersion ?? "?"} in-memory.");
                    }
                    else
                    {
                        Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] Unchanged (v={loadedVersion ?? "unknown"}).");
                    }
                }

                WriteState(productDir, newState);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AlsanorModuleLoader] Persist state failed for {productId}: {ex.Message}");
                return true;
            }
        }


        /// <summary>
        /// Charge un assembly en MEMOIRE uniquement (aucune DLL écrite sur disque).
        /// </summary>
        private static bool TryLoadFromBytes(byte[] asmBytes, string entryTypeOrNull, string productId, string productDir, out string loadedAssemblyVersion)
        {
            // Set before the try so the out value is null on every failure path.
            loadedAssemblyVersion = null;
            try
            {
                if (asmBytes == null || asmBytes.Length == 0) return false;

                // Loads the raw bytes into the current application domain. Nothing is written to
                // disk, and such an assembly is not unloaded later, so Unload can only stop the
                // module.
                var asm = Assembly.Load(asmBytes);
                loadedAssemblyVersion = SafeGetAssemblyVersion(asm);

                Type t = null;
                if (!string.IsNullOrEmpty(entryTypeOrNull))
                    t = asm.GetType(entryTypeOrNull, false, ignoreCase: false);

                if (t == null)
                {
                    // Picks the first match in GetTypes order, and !IsAbstract also excludes
                    // interfaces. When some types fail to load, GetTypes throws
                    // ReflectionTypeLoadException, which the dedicated catch below reports.
                    t = asm.GetTypes().FirstOrDefault(type =>
                        typeof(IModule).IsAssignableFrom(type) &&
                        !type.IsAbstract);

                    if (t == null)
                    {
                        if (!string.IsNullOrEmpty(entryTypeOrNull))
                            Debug.LogError($"[AlsanorModuleLoader] EntryType '{entryTypeOrNull}' introuvable dans payload.dll (in-memory)");
                        else
                            Debug.LogError("[AlsanorModuleLoader] Aucun IModule trouve dans payload.dll (in-memory)");
                        return false;
                    }
                }

                // Requires a public parameterless constructor; otherwise CreateInstance throws and
                // the general catch returns false.
                var inst = Activator.CreateInstance(t);
                // A non-IModule can get here only when a named entry type was found but does not
                // implement IModule.
                var mod = inst as IModule;
                if (mod == null)
                {
                    Debug.LogError($"[AlsanorModuleLoader] {t.FullName} ne derive pas IModule");
                    return false;
                }

                // Init receives null and runs before Start. The module is recorded in _loaded only
                // after both return, so one that throws in either call is not tracked.
                mod.Init(null);
                mod.Start();

                var loaded = new Loaded { Mod = mod, ProductId = productId, ModuleDir = productDir };
                _loaded[productId] = loaded;

                Debug.Log($"✧『Alsanor - Licensing』✧ [{productId}] In-memory module loaded: {t.FullName}, v={loadedAssemblyVersion ?? "?"}");
                return true;
            }
            catch (ReflectionTypeLoadException rtle)
            {
                var sb = new StringBuilder();
                var loaderExceptions = rtle.LoaderExceptions ?? Array.Empty<Exception>();
                foreach (var le in loaderExceptions) sb.AppendLine(le?.Message);
                Debug.LogError($"[AlsanorModuleLoader] ReflectionTypeLoadException:\n{sb}");
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] LoadFromBytes ex: {ex.Message}\n{ex.StackTrace}");
                return false;
            }
            finally
            {
                // Overwrites the caller's array with zeros on every exit, success or failure, so
                // asmBytes holds only zeros once this method returns.
                ZeroIfPossible(asmBytes);
            }
        }


        private static byte[] DownloadSmall(string url, int maxBytes)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Blocks the calling thread until headers arrive. ResponseHeadersRead lets the
                // declared length be checked before the body is read.
                var resp = _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode) return null;

                if (resp.Content.Headers.ContentLength.HasValue)
                {
                    var len = resp.Content.Headers.ContentLength.Value;
                    // A declared length of zero or above maxBytes is rejected without reading the
                    // body. With no declared length, the body is read and checked afterwards.
                    if (len <= 0 || len > maxBytes) return null;
                }

                var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                // Checked again because the response may lack a declared length; the read size
                // itself is then the only guard.
                if (bytes == null || bytes.Length == 0 || bytes.Length > maxBytes) return null;
                return bytes;
            }
        }

        // ========= RSA SPKI =========
        private static bool VerifySignature(byte[] data, byte[] signature, string publicKeyPem)
        {
            try
            {
                // The PEM is parsed on each call and imported into a fresh provider.
                var rsaParams = ParsePublicKeyPem(publicKeyPem);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(rsaParams);
                    byte[] hashed;
                    using (var sha = SHA256.Create())
                    {
                        hashed = sha.ComputeHash(data);
                    }
                    // VerifyHash takes the SHA-256 digest plus the SHA-256 OID, so the signature
                    // must be PKCS#1 v1.5 over SHA-256 of the exact DLL bytes.
                    return rsa.VerifyHash(hashed, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AlsanorModuleLoader] RSA verify ex: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Walks the DER SubjectPublicKeyInfo by hand: outer SEQUENCE, algorithm SEQUENCE, OID,
        /// optional NULL, then a BIT STRING holding the PKCS#1 modulus/exponent SEQUENCE. Sequence
        /// lengths are read but not enforced, and the OID is skipped rather than compared.
        /// </summary>
        private static RSAParameters ParsePublicKeyPem(string pem)
        {
            var text = pem.Trim();
            if (!text.StartsWith("-----BEGIN PUBLIC KEY-----") || !text.EndsWith("-----END PUBLIC KEY-----"))
                throw new ArgumentException("Invalid PEM header/footer");

            // Strips the armor lines and all whitespace so only the Base64 body remains.
            var base64 = text
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace(" ", "")
                .Replace("\t", "")
                .Trim();

            byte[] der = Convert.FromBase64String(base64);

            using (var ms = new MemoryStream(der))
            using (var br = new BinaryReader(ms))
            {
                // SEQUENCE (SPKI)
                ReadAsn1Seq(br);
                // Sequence (AlgId)
                ReadAsn1Seq(br);
                // OID rsaEncryption
                ReadAsn1Oid(br);
                // NULL (optionnel)
                ReadAsn1NullIfAny(br);

                // BIT STRING
                if (br.ReadByte() != 0x03) throw new Exception("keyBitString expected");
                int bitStrLen = ReadAsn1Len(br);
                br.ReadByte(); // unused bits
                // The BIT STRING length counts the unused-bits byte already read, hence minus one.
                byte[] pkcs1 = br.ReadBytes(bitStrLen - 1);

                using (var ms2 = new MemoryStream(pkcs1))
                using (var br2 = new BinaryReader(ms2))
                {
                    // SEQUENCE RSAPublicKey (PKCS#1)
                    ReadAsn1Seq(br2);

                    // INTEGER modulus
                    byte[] mod = ReadAsn1Integer(br2);
                    // INTEGER exponent
                    byte[] exp = ReadAsn1Integer(br2);

                    // DER integers carry a leading zero byte when their top bit is set.
                    // RSAParameters expects unsigned big-endian values, so that byte is dropped.
                    var rsaParams = new RSAParameters
                    {
                        Modulus = TrimLeadingZero(mod),
                        Exponent = TrimLeadingZero(exp)
                    };
                    return rsaParams;
                }
            }
        }

        private static void ReadAsn1Seq(BinaryReader br)
        {
            if (br.ReadByte() != 0x30) throw new Exception("SEQ expected");
            ReadAsn1Len(br);
        }
        private static void ReadAsn1Oid(BinaryReader br)
        {
            if (br.ReadByte() != 0x06) throw new Exception("OID expected");
            int len = ReadAsn1Len(br);
            br.ReadBytes(len);
        }
        private static void ReadAsn1NullIfAny(BinaryReader br)
        {
            // The NULL is consumed only when the next tag is 0x05; otherwise the reader stays at
            // the BIT STRING tag.
            int peek = br.PeekChar();
            if (peek == 0x05)
            {
                br.ReadByte();
                int l = ReadAsn1Len(br);
                if (l != 0) br.ReadBytes(l);
            }
        }
        private static byte[] ReadAsn1Integer(BinaryReader br)
        {
            if (br.ReadByte() != 0x02) throw new Exception("INTEGER expected");
            int len = ReadAsn1Len(br);
            return br.ReadBytes(len);
        }
        /// <summary>
        /// Short form: a first byte below 0x80 is the length itself. Long form: the low seven bits
        /// give how many following big-endian bytes hold the length, up to four. Example: 0x82 0x01
        /// 0x00 reads two bytes and yields 256.
        /// </summary>
        private static int ReadAsn1Len(BinaryReader br)
        {
            int first = br.ReadByte();
            if ((first & 0x80) == 0) return first;
            int num = first & 0x7F;
            if (num == 0 || num > 4) throw new Exception("Long-form too long");
            int len = 0;
            for (int i = 0; i < num; i++) len = (len << 8) | br.ReadByte();
            return len;
        }
        /// <summary>
        /// Removes at most one leading zero byte; a value without one is returned as the same
        /// array.
        /// </summary>
        private static byte[] TrimLeadingZero(byte[] v)
        {
            if (v == null || v.Length == 0) return v;
            if (v[0] != 0x00) return v;
            var res = new byte[v.Length - 1];
            Buffer.BlockCopy(v, 1, res, 0, res.Length);
            return res;
        }

        /// <summary>
        /// Lowercase hex, two characters per byte, so 64 characters for SHA-256.
        /// </summary>
        private static string ComputeSha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static string SafeGetAssemblyVersion(Assembly asm)
        {
            // Returns null instead of throwing; FinalizeLoad then logs it as 'unknown' or '?'.
            try { var v = asm?.GetName()?.Version; return v != null ? v.ToString() : null; }
            catch { return null; }
        }


        /// <summary>
        /// Zeroise best-effort des buffers sensibles (non garanti côté runtime).
        /// </summary>
        private static void ZeroIfPossible(byte[] arr)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++) arr[i] = 0;
        }

        public static class AlsanorPid
        {
            /// <summary>
            /// Trims, turns underscores into hyphens and uppercases, so ' my_mod ' becomes
            /// 'MY-MOD'. Blank or null input gives null.
            /// </summary>
            public static string Normalize(string pid) // pour le hub
                => string.IsNullOrWhiteSpace(pid) ? null : pid.Trim().Replace('_', '-').ToUpperInvariant();
        }
    }
}
