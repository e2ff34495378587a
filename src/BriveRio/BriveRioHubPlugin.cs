/*
 * Manages product licenses for a game server and uses them to decide which vendor modules get
 * loaded. At init it builds an optional API client, points AlsanorModuleLoader.LicenseGate at
 * InternalGateAllows, and walks the catalog: products that pass the check are loaded and the rest
 * are unloaded. It also starts a two-minute re-check timer and registers an admin chat command.
 * Players with admin level 10 or more verify keys and set webhooks through UI panels that lead
 * into VerifyInternal, which signs a canonical JSON body, obtains a signing token and posts the
 * check. All results pass through SaveVerificationToApi, which updates the shared per-steamId,
 * per-product cache under _lock before pushing to the API. The catalog, signing-token and
 * public-catalog state share that same lock.
 */
using Life;
using Life.DB;
using Life.InventorySystem;
using Life.Network;
using Life.UI;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace BriveRio
{
    /// <summary>
    /// Holds only static state, so every plugin instance, timer callback and async verification
    /// reads and writes the same caches, HTTP client and API client.
    /// </summary>
    public class BriveRioHubPlugin : Plugin
    {
        /// <summary>
        /// Kept in a static field because a System.Threading.Timer with no live reference can be
        /// garbage collected and stop firing.
        /// </summary>
        private static System.Threading.Timer _licenseSweepTimer;
        /// <summary>
        /// Stays null when ALSANOR_API_KEY is blank or the client constructor throws. Guarded
        /// callers test HAS_API_KEY and null first. Unguarded callers such as CatalogList and
        /// InternalGetServerLicenseSummary call it inside a try, so a null client sends them to
        /// their fallback.
        /// </summary>
        private static BriveRio.Client.AlsanorLicApiClient _api;

        /// <summary>
        /// Per-product marker file that suppresses automatic loading. Exists counts a marker as
        /// active for six hours after its last write, and it also reports true when the file check
        /// itself throws, so any doubt blocks loading. Set and Clear swallow their own errors, so
        /// flag handling never stops plugin init.
        /// </summary>
        internal static class CrashMarker
        {
            /// <summary>
            /// Falls back to a folder under the application base directory when the loader cannot
            /// report its root. Set and Exists both go through this method, so they agree on where
            /// the flag lives.
            /// </summary>
            private static string Dir()
            {
                try { return Path.Combine(AlsanorModuleLoader.GetDefaultRootDir(), "Data"); }
                catch { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alsanor.Modules", "Data"); }
            }
            /// <summary>
            /// The product id goes into the file name as given. For example, "shop" maps to
            /// Data/shop.crashflag under the chosen root.
            /// </summary>
            private static string FileFor(string pid) => Path.Combine(Dir(), pid + ".crashflag");
            public static bool Exists(string pid)
            {
                try
                {
                    var p = FileFor(pid);
                    if (!File.Exists(p)) return false;
                    // Age comes from the file's last-write time, not from the timestamp written
                    // inside it. A flag written 7 hours ago gives an age above 6 h, is logged as
                    // expired and returns false.
                    var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(p);
                    var active = age < TimeSpan.FromHours(6);
                    UnityEngine.Debug.Log($"[AlsanorCrashFlag] {pid}: {(active ? "ACTIVE" : "expired")} (age={age})");
                    // Only a flag younger than six hours blocks loading. An exception in this
                    // block returns true instead, which also blocks loading.
                    return active;
                }
                catch { return true; }
            }
            public static void Set(string pid)
            {
                try
                {
                    // Creates the Data directory first, because WriteAllText fails when the folder
                    // is absent.
                    Directory.CreateDirectory(Dir());
                    // The round-trip ("o") timestamp is for people reading the file. Each write
                    // also refreshes the file's write time, which restarts the six-hour window.
                    File.WriteAllText(FileFor(pid), DateTime.UtcNow.ToString("o"));
                    UnityEngine.Debug.Log($"[AlsanorCrashFlag] SET {pid} -> {FileFor(pid)}");
                }
                catch { }
            }
            public static void Clear(string pid)
            {
                try
                {
                    var p = FileFor(pid);
                    // Deleting a flag that does not exist is a no-op. The CLEAR log line is
                    // written either way.
                    if (File.Exists(p)) File.Delete(p);
                    UnityEngine.Debug.Log($"[AlsanorCrashFlag] CLEAR {pid}");
                }
                catch { }
            }
        }
        /// <summary>
        /// Safe boot is on when ALSANOR_SAFE_BOOT is exactly "1" (ordinal, so " 1" or "true" do not
        /// count), or when AlsanorSafeBootEnabled.txt exists in the loader root. Any exception
        /// while checking returns false, so boot carries on normally.
        /// </summary>
        private static bool IsSafeBoot()
        {
            try
            {
                if (string.Equals(Environment.GetEnvironmentVariable("ALSANOR_SAFE_BOOT"), "1", StringComparison.Ordinal))
                    return true;

                var extRoot = AlsanorModuleLoader.GetDefaultRootDir();
                return File.Exists(Path.Combine(extRoot, "AlsanorSafeBootEnabled.txt"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs a task without awaiting it and turns its outcome into log lines. A null task is
        /// logged and ignored. A canceled task logs a warning and does not call onError. A faulted
        /// task logs each flattened inner exception and then passes the base exception to onError.
        /// The continuation runs on TaskScheduler.Default (thread pool), so onError callbacks that
        /// touch players or UI hand that work to AlsanorMainThreadInvoker, as the /firoxv handler
        /// does.
        /// </summary>
        private static void FireAndForget(Task task, Action<Exception> onError = null, string context = null)
        {
            if (task == null)
            {
                UnityEngine.Debug.LogError("[AlsanorLog] FireAndForget called with null task. Context=" + (context ?? "<na>"));
                return;
            }

            // An explicit TaskScheduler.Default keeps the continuation off any ambient scheduler.
            // The surrounding try stops a logging failure from turning into an unobserved
            // exception.
            task.ContinueWith(t =>
            {
                try
                {
                    UnityEngine.Debug.Log($"[AlsanorLog] {jr()} Task finished. Context={context ?? "<na>"} Status={t.Status} IsCompleted={t.IsCompleted} IsCanceled={t.IsCanceled} IsFaulted={t.IsFaulted}");

                    if (t.IsCanceled)
                    {
                        UnityEngine.Debug.LogWarning($"[AlsanorLog] Task CANCELED. Context={context ?? "<na>"}");
                        return;
                    }

                    if (t.IsFaulted)
                    {
                        // Flatten unwraps nested AggregateExceptions, so every leaf exception gets
                        // its own numbered log line, starting at 1.
                        var agg = t.Exception?.Flatten();
                        if (agg != null)
                        {
                            int i = 0;
                            foreach (var ex in agg.InnerExceptions)
                            {
                                i++;
                                UnityEngine.Debug.LogError($"[AlsanorLog] Exception[{i}] Context={context ?? "<na>"} Type={ex.GetType().FullName} Msg={ex.Message}\nStack={ex.StackTrace}");
                            }
                            // The callback gets the base exception rather than the aggregate, so
                            // handlers can show ex.Message directly. A throwing callback is logged
                            // and contained.
                            try { onError?.Invoke(agg.GetBaseException() ?? agg); }
                            catch (Exception iex) { UnityEngine.Debug.LogError($"[AlsanorLog] onError callback threw. Type={iex.GetType().Name} Msg={iex.Message}\nStack={iex.StackTrace}"); }
                        }
                        else
                        {
                            UnityEngine.Debug.LogError($"[AlsanorLog] Task FAULTED with no Exception info. Context={context ?? "<na>"}");
                        }
                        return;
                    }

                    UnityEngine.Debug.Log($"[AlsanorLog] Task SUCCEEDED. Context={context ?? "<na>"}");
                }
                catch (Exception lex)
                {
                    UnityEngine.Debug.LogError($"[AlsanorLog] FireAndForget continuation failed. Type={lex.GetType().Name} Msg={lex.Message}\nStack={lex.StackTrace}");
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Returns (server id, machine fingerprint, public IP). Each element becomes an empty
        /// string when its source throws or yields null, and callers append a query parameter only
        /// when its value is non-empty. The IP lookup is a blocking WebClient download, so the
        /// calling thread waits on the network.
        /// </summary>
        private static (string, string, string) GetServerIdentity()
        {
            string id = null;
            string fp = null;
            string ip = null;
            try { id = BriveRioHubPlugin.AlsanorIdentity.TryGetServerPubKeyHex(); } catch { }
            try { fp = BriveRioHubPlugin.AlsanorIdentity.TryGetMachineFp(); } catch { }
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    // The response is trimmed because a plain-text IP reply may carry a trailing
                    // newline, which would otherwise be escaped into the query string.
                    ip = wc.DownloadString("https://ip.license-hub.example").Trim();
                }
            }
            catch { }
            return (id ?? "", fp ?? "", ip ?? "");
        }

        /// <summary>
        /// Reports whether any license for the product is active for this server. The remote verify
        /// endpoint is tried first: when it answers with ok=true, its "any" flag is the result.
        /// Otherwise the local cache is scanned for any user whose entry passes IsLicenseValid.
        /// With no answer from either, the method returns !strict. For example, with
        /// ALSANOR_LICENSE_STRICT unset, the network down and an empty cache, it returns true.
        /// </summary>
        internal static bool InternalAnyActive(string productId)
        {
            // A normalized id that is blank returns false before any network call.
            var pid = AlsanorModuleLoader.AlsanorPid.Normalize(productId);
            if (string.IsNullOrWhiteSpace(pid)) return false;

            var (id, fp, ip) = GetServerIdentity();
            bool strict = string.Equals(Environment.GetEnvironmentVariable("ALSANOR_LICENSE_STRICT"), "1", StringComparison.Ordinal);

            try
            {
                // Query parameters are added only for non-empty identity parts, and each value is
                // escaped with Uri.EscapeDataString.
                var url = TELEMETRY_ENDPOINT + "/verify/"
                        + Uri.EscapeDataString(pid)
                        + (string.IsNullOrEmpty(id) ? "" : "?id=" + Uri.EscapeDataString(id))
                        + (string.IsNullOrEmpty(fp) ? "" : "&fp=" + Uri.EscapeDataString(fp))
                        + (string.IsNullOrEmpty(ip) ? "" : "&ip=" + Uri.EscapeDataString(ip));

                // Blocks the calling thread on the async request, bounded by the shared client's
                // 7-second timeout. Init, the sweep timer and the loader gate all reach this
                // method.
                var body = _http.GetStringAsync(url).GetAwaiter().GetResult();
                var jo = JObject.Parse(body);
                // A missing "ok" counts as false, and ok=false falls through to the cache scan
                // instead of being treated as a denial.
                var ok = (bool)(jo["ok"] ?? false);
                if (ok) return (bool)(jo["any"] ?? false);
            }
            catch { }

            // Sin respuesta remota: usa la caché local
            try
            {
                // The lock is taken because the sweep timer and async verifications write the same
                // dictionaries from other threads.
                lock (_lock)
                {
                    foreach (var byProd in _cache.Values)
                    {
                        if (byProd.TryGetValue(pid, out var lc) && IsLicenseValid(lc))
                            return true;
                    }
                }
            }
            catch { }

            // Reached when the remote check gave no usable answer and no cached license is valid.
            // Only strict mode turns that into a denial.
            return !strict;
        }

        /// <summary>
        /// Gate used by the module loader. It normalizes the id again before calling
        /// InternalAnyActive, and any exception here denies the load.
        /// </summary>
        internal static bool InternalGateAllows(string productId)
        {
            try
            {
                var pid = AlsanorModuleLoader.AlsanorPid.Normalize(productId);
                return InternalAnyActive(pid);
            }
            catch { return false; }
        }

        // ========== CONFIG ==========
        private static readonly string API_BASE = (Environment.GetEnvironmentVariable("ALSANOR_API_BASE")?.TrimEnd('/'))
                              ?? "http://api.license-hub.example:3000/api/license";

        /// <summary>
        /// Read once at type initialization. Changing the environment variable later has no effect
        /// until the process restarts.
        /// </summary>
        private static readonly string API_KEY = Environment.GetEnvironmentVariable("ALSANOR_API_KEY");
        /// <summary>
        /// A whitespace-only key counts as absent, so the API client is not built and every
        /// API-backed path takes its offline branch.
        /// </summary>
        private static readonly bool HAS_API_KEY = !string.IsNullOrWhiteSpace(API_KEY);
        /// <summary>
        /// Target of the signed POST requests for token issuing and license checks. It can be
        /// overridden through ALSANOR_LICENSE_URL.
        /// </summary>
        private static readonly string LICENSE_CHECK_URL = Environment.GetEnvironmentVariable("ALSANOR_LICENSE_URL")
                                      ?? "http://api.license-hub.example:3000/api/license/check";

        /// <summary>
        /// Defaults to the license check URL. The /verify, /verify/raw and /catalog paths are
        /// appended to it, and telemetry events are posted to it directly.
        /// </summary>
        private static readonly string TELEMETRY_ENDPOINT = Environment.GetEnvironmentVariable("ALSANOR_TELEMETRY_URL")
                                      ?? LICENSE_CHECK_URL;

        /// <summary>
        /// One shared client for every request in this class. The 7-second timeout caps how long
        /// each blocking GetResult call can stall its thread.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };

        // ========== ESTADO ==========
        private static readonly object _lock = new object();
        /// <summary>
        /// Outer key is steamId, inner key is productId, and both compare case-insensitively. Each
        /// inner dictionary is created with OrdinalIgnoreCase at every creation site below. Reads
        /// and writes are guarded by _lock.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, LicenseCache>> _cache = new Dictionary<string, Dictionary<string, LicenseCache>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Products registered in process through CatalogEnsure. GetProduct prefers these over
        /// every remote source, and CatalogList always merges them in.
        /// </summary>
        private static readonly Dictionary<string, Product> _runtimeCatalog = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by an exact (steamId, productId) tuple using the default case-sensitive comparer,
        /// unlike the other dictionaries. Each value is a token and its expiry in UTC.
        /// </summary>
        private static readonly Dictionary<(string steamId, string productId), (string Token, DateTime Exp)> _signingTokens = new Dictionary<(string steamId, string productId), (string Token, DateTime Exp)>();

        /// <summary>
        /// Cached view of one user's license for one product. ExpUnix is in Unix seconds, and 0
        /// means no expiry is known. LastStatus holds strings such as "ok", "none" or an error code
        /// from the server.
        /// </summary>
        private class LicenseCache
        {
            public long ExpUnix;
            public string LastStatus;
            public DateTime LastCheckedUtc;
            public string WebhookUrl;
            public string Last4;
            public string LicenseHash;      // e.g., "sha256:....."
            public string LastServerIp;
        }

        /// <summary>
        /// Catalog entry used by the panels and the loading loop. optionalWebhook decides whether
        /// the product panel offers the webhook line.
        /// </summary>
        public class Product
        {
            public string productId;
            public string displayName;
            public string description;
            public bool optionalWebhook;
        }

        /// <summary>
        /// Install metadata from the authenticated product list. EnsureModuleScaffold fills
        /// defaults for blank fields, and EntryType is passed to TryLoadRemote.
        /// </summary>
        private class ProductMeta
        {
            public string ProductId;
            public string DisplayName;
            public string Description;
            public string Assembly;
            public string EntryType;
            public string MinServerVersion;
            public string CurrentVersion;
            public string CurrentSha256;
        }
        /// <summary>
        /// Shape of the check response. Fields absent from the JSON keep their defaults (false, 0,
        /// null), so Ok=false with a null Error is handled by callers as "revoked" or as the
        /// previous status.
        /// </summary>
        private class LicenseCheckResult
        {
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("expUnix")] public long ExpUnix { get; set; }
            [JsonProperty("error")] public string Error { get; set; }
            [JsonProperty("serverIp")] public string ServerIp { get; set; }

            [JsonProperty("bound")] public bool? Bound { get; set; }
            [JsonProperty("ipBound")] public bool? IpBound { get; set; }
        }
        /// <summary>
        /// The JSON names here are PascalCase ("Token", "ExpiresUnix"), unlike the camelCase names
        /// in the check response.
        /// </summary>
        private class IssueTokenResponse
        {
            [JsonProperty("Token")] public string Token { get; set; }
            [JsonProperty("ExpiresUnix")] public long ExpiresUnix { get; set; }
        }
        /// <summary>
        /// Carries the same field names that RemoteCheckByHashAsync builds as an anonymous object,
        /// plus the proof field.
        /// </summary>
        private class LicenseCheckByHashRequest
        {
            [JsonProperty("productId")] public string ProductId { get; set; }
            [JsonProperty("licenseHash")] public string LicenseHash { get; set; }
            [JsonProperty("steamId")] public string SteamId { get; set; }
            [JsonProperty("machineFp")] public string MachineFp { get; set; }
            [JsonProperty("pubKeyHex")] public string PubKeyHex { get; set; }
            [JsonProperty("proof")] public string Proof { get; set; }
        }

        /// <summary>
        /// Formats the current UTC time to the second with no zone suffix. jr and js produce
        /// identical strings.
        /// </summary>
        internal static string jr() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        internal static string js() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Managed thread id as text, so log lines show whether work ran on the init thread, a
        /// timer thread or the pool.
        /// </summary>
        internal static string jt() => System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();

        /// <summary>
        /// Logging helpers at info, warning and error level, each prefixed with thread id and UTC
        /// time. For example, ju("x") on thread 12 logs "[Alsanor] TID:12 UTC:&lt;time&gt; | x".
        /// </summary>
        internal static void ju(string msg) => UnityEngine.Debug.Log($"[Alsanor] TID:{jt()} UTC:{js()} | {msg}");
        internal static void jv(string msg) => UnityEngine.Debug.LogWarning($"[Alsanor] TID:{jt()} UTC:{js()} | {msg}");
        internal static void jw(string msg) => UnityEngine.Debug.LogError($"[Alsanor] TID:{jt()} UTC:{js()} | {msg}");

        /// <summary>
        /// Same fallback idea as CrashMarker.Dir, without the Data subfolder. Scaffolding and local
        /// loading use it so that a loader failure does not stop them.
        /// </summary>
        private static string GetModulesRootDirSafe()
        {
            try
            {            
                return AlsanorModuleLoader.GetDefaultRootDir();
            }
            catch
            {            
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alsanor.Modules");
            }
        }

        /// <summary>
        /// Creates the module folder and writes its manifest, filling blank fields with defaults.
        /// For ProductId "shop.core" with no EntryType or Assembly, this gives EntryType
        /// "shop_core.Plugin" and Assembly "shop.core.dll", with both versions set to "1.0.0".
        /// Returns without touching disk when meta or its id is blank.
        /// </summary>
        private static void EnsureModuleScaffold(ProductMeta meta)
        {
            if (meta == null || string.IsNullOrWhiteSpace(meta.ProductId))
                return;

            var root = GetModulesRootDirSafe();
            var dir = Path.Combine(root, meta.ProductId);
            // CreateDirectory does nothing when the folder already exists, so repeated
            // verifications are harmless.
            Directory.CreateDirectory(dir);

            // A blank CurrentSha256 is written as JSON null rather than an empty string.
            var gm = new
            {
                ProductId = meta.ProductId,
                DisplayName = string.IsNullOrWhiteSpace(meta.DisplayName) ? meta.ProductId : meta.DisplayName,
                CurrentVersion = string.IsNullOrWhiteSpace(meta.CurrentVersion) ? "1.0.0" : meta.CurrentVersion,
                MinServerVersion = string.IsNullOrWhiteSpace(meta.MinServerVersion) ? "1.0.0" : meta.MinServerVersion,
                Assembly = string.IsNullOrWhiteSpace(meta.Assembly) ? (meta.ProductId + ".dll") : meta.Assembly,
                CurrentSha256 = string.IsNullOrWhiteSpace(meta.CurrentSha256) ? null : meta.CurrentSha256,
                EntryType = string.IsNullOrWhiteSpace(meta.EntryType)
                                ? (meta.ProductId.Replace(".", "_") + ".Plugin")
                                : meta.EntryType
            };
            var gmPath = Path.Combine(dir, meta.ProductId + ".g.m");
            // The manifest is overwritten on every call, so metadata changes from the server reach
            // disk on the next successful verification.
            File.WriteAllText(gmPath, JsonConvert.SerializeObject(gm, Formatting.Indented), Encoding.UTF8);

            var readme = new
            {
                ProductId = meta.ProductId,
                DisplayName = meta.DisplayName,
                Description = meta.Description,
                Includes = new[] { "main dll", "alsanor.ps1", "*.fxprotected.bin", "*.g.m" },
                GeneratedAtUtc = DateTime.UtcNow
            };
            var readmePath = Path.Combine(dir, "README.fxmodule.json");
            // The README is written only once, so its GeneratedAtUtc records the first scaffold
            // and user edits survive later calls.
            if (!File.Exists(readmePath))
                File.WriteAllText(readmePath, JsonConvert.SerializeObject(readme, Formatting.Indented), Encoding.UTF8);
        }

        public BriveRioHubPlugin(IGameAPI api) : base(api) { }

        /// <summary>
        /// Startup steps run in a deliberate order. The API client exists before the gate, catalog
        /// and metadata calls that depend on it. LicenseGate is set before any module is loaded.
        /// The license-change subscription and timer come after the initial pass. Most steps have
        /// their own try, so one failing step does not skip the rest. The webhook announcer start
        /// and vendor sync calls have no try here, so an exception from them ends init at that
        /// point.
        /// </summary>
        public override void OnPluginInit()
        {
            ju("Alsanor: Iniciando BriveRioHubPlugin OnPluginInit()");
            base.OnPluginInit();
            ju("Alsanor: base.OnPluginInit() completado");

            // WEBHOOK ANNOUNCER
            AlsanorWebhookAnnouncer.Start();

            // MainThreadInvoker
            try
            {
                // The invoker has to exist before anything is enqueued, because the loading loop,
                // the event handler and the timer all push work through it.
                AlsanorMainThreadInvoker.EnsureExists();
                ju("MainThreadInvoker asegurado");
            }
            catch (Exception mex)
            {
                jw("MainThreadInvoker falló: " + mex);
            }

            // API CLIENT (guarded)
            try
            {
                UnityEngine.Debug.Log($"[AlsanorInit] API_BASE={API_BASE} HAS_API_KEY={HAS_API_KEY}");
                // Without an API key the client stays null, so catalog and metadata lookups fall
                // back to the public endpoint and GetProductMeta returns null.
                _api = HAS_API_KEY
                    ? new BriveRio.Client.AlsanorLicApiClient(API_BASE, API_KEY, TimeSpan.FromSeconds(7))
                    : null;
            }
            catch (Exception apiInitEx)
            {
                UnityEngine.Debug.LogError("[AlsanorInit] Error creando AlsanorLicApiClient: " + apiInitEx);
                _api = null;
            }

            // LicenseGate (antes de cargar módulos)
            try
            {
                ju("Configurando IdProvider Hook antes de cargar módulos");
                // Installed before the loading loop below, so any check the loader makes through
                // LicenseGate already routes to InternalGateAllows.
                AlsanorModuleLoader.LicenseGate = (rawPid) => InternalGateAllows(AlsanorModuleLoader.AlsanorPid.Normalize(rawPid));
                ju("IdProvider hook configurado");
            }
            catch (Exception gex)
            {
                jw("Error configurando IdProvider hook: " + gex);
            }

            // SYNC AUTOMÁTICO DE MODULOS VENDOR
            AlsanorVendorModulesSync.BootSyncOnStartup(null);

            // AlsanorLicenseHub
            try
            {
                ju("Inicializando AlsanorLicenseHub");
                AlsanorLicenseHub.Initialize(this);
                ju("AlsanorLicenseHub inicializado");
            }
            catch (Exception flex)
            {
                jw("Error inicializando AlsanorLicenseHub: " + flex);
            }

            // Root + README
            try
            {
                ju("Asegurando directorio raíz y README");                
                AlsanorModuleLoader.EnsureRootAndReadme(null);
                ju("EnsureRootAndReadme ejecutado OK");                          
            }
            catch (Exception rex)
            {
                jw("Error en EnsureRootAndReadme: " + rex.Message);
            }
            
            // ========== CARGA INMEDIATA DE MÓDULOS CON AUTO-UNLOAD ==========
            try
            {
                ju("Iniciando carga de módulos con verificación de licencias");
                // Safe boot skips the whole loading pass, including the unloads for unlicensed
                // products.
                if (IsSafeBoot())
                {
                    jv("SafeBoot: skipping all module loading.");
                }
                else 
                {
                    ju("Cargando productos del catálogo");
                    // Cargar automáticamente todos los productos licenciados
                    var products = CatalogList();
                    ju($"CatalogList() devolvió {products.Count} product(s)");

                    for (int i = 0; i < products.Count; i++)
                    {
                        var pp = products[i];
                        // Verificar si hay licencia activa
                        bool hasActiveLicense = false;
                        // Each product costs a blocking remote call, up to the 7-second timeout,
                        // on the init thread. A throw is logged and treated as unlicensed.
                        try { hasActiveLicense = InternalAnyActive(pp.productId); }
                        catch (Exception aex) { jw($"InternalAnyActive({pp.productId}) lanzó: {aex}"); }

                        if (!hasActiveLicense)
                        {
                            // pp is declared inside the loop body, so each queued lambda captures
                            // its own product rather than the last one. Unload, purge and token
                            // removal each have their own try, so a failure in one does not skip
                            // the next.
                            AlsanorMainThreadInvoker.Enqueue(() =>
                            {
                                try { AlsanorModuleLoader.Unload(pp.productId); }
                                catch (Exception ex) { jw($"Unload({pp.productId}) falló: {ex}"); }

                                try { AlsanorModuleLoader.SafePurgePluginBinaries(pp.productId, out _, false); }
                                catch (Exception ex) { jw($"SafePurgePluginBinaries({pp.productId}) falló: {ex}"); }

                                try { AlsanorModuleLoader.RemoveEphemeralToken(pp.productId); }
                                catch (Exception ex) { jw($"RemoveEphemeralToken({pp.productId}) falló: {ex}"); }
                            });
                            continue;            
                        }
                        
                        // A crash flag younger than six hours skips loading, even when the license
                        // is active.
                        if (BriveRioHubPlugin.CrashMarker.Exists(pp.productId))
                            continue;

                        bool alreadyLoaded = false;
                        // An exception from IsLoaded counts as not loaded, so the product is still
                        // queued for loading.
                        try { alreadyLoaded = AlsanorModuleLoader.IsLoaded(pp.productId); } catch { }
                        if (alreadyLoaded)
                        {
                            ju($"Módulo {pp.productId} ya estaba cargado — omitiendo.");
                            continue;
                        }

                        ju($"Encolando carga remota de {pp.productId} en hilo principal");
                        // Metadata is fetched here, off the queued action, so the queued work does
                        // no network I/O. A null meta makes TryLoadRemote receive a null
                        // EntryType.
                        var meta = GetProductMeta(pp.productId);
                        ju($"ProductMeta para {pp.productId}: {(meta == null ? "<null>" : "EntryType=" + meta.EntryType)}");

                        AlsanorMainThreadInvoker.Enqueue(() =>
                        {
                            try
                            {
                                ju($"[MainThread] TryLoadRemote {pp.productId} (EntryType={meta?.EntryType})");
                                var ok = AlsanorModuleLoader.TryLoadRemote(pp.productId, meta != null ? meta.EntryType : null);
                                ju($"TryLoadRemote({pp.productId}) devolvió {ok}");
                            }
                            catch (Exception ex)
                            {
                                jw($"Excepción al cargar módulo {pp.productId}: {ex}");
                            }
                        });
                    } // end for
                }// end else (else de IsSafeBoot)
                ju("Carga de módulos con verificación completada");
            } catch (Exception mex)
            {
                jw("Error al cargar módulos de licencia: " + mex.Message);
            }

            // Suscripción a cambios de licencia
            try
            {
                ju("Suscribiendo a AlsanorLicenseHub.OnLicenseChanged");
                // The handler only logs on the raising thread and queues the real work.
                // active=true loads the module unless a crash flag is active or it is already
                // loaded. active=false unloads it. Exceptions inside the queued work are logged,
                // not rethrown.
                AlsanorLicenseHub.OnLicenseChanged += (pid, sid, active) =>
                {
                    ju($"OnLicenseChanged recibido → pid='{pid}', steamId='{sid}', active={active}");
                    AlsanorMainThreadInvoker.Enqueue(() =>
                    {
                        try
                        {
                            ju($"[MainThread] OnLicenseChanged asignado a {pid} (active={active})");
                            if (active)
                            {
                                if (BriveRioHubPlugin.CrashMarker.Exists(pid))
                                {
                                    jv($"Crash flag activo para {pid} — omitiendo carga automática.");
                                    return;
                                }

                                if (AlsanorModuleLoader.IsLoaded(pid))
                                {
                                    ju($"Módulo {pid} ya estaba cargado — omitiendo.");
                                    return;
                                }

                                var productMeta = GetProductMeta(pid);
                                ju($"ProductMeta para {pid}: {(productMeta == null ? "<null>" : "EntryType=" + productMeta.EntryType)}");
                                var ok = AlsanorModuleLoader.TryLoadRemote(pid, productMeta != null ? productMeta.EntryType : null);
                                ju($"TryLoadRemote({pid}) devolvió {ok}");
                            }
                            else
                            {
                                ju($"Licencia inactiva para {pid}, descargando módulo");
                                AlsanorModuleLoader.Unload(pid);
                            }
                        }
                        catch (Exception ex)
                        {
                            jw("Error al actuar sobre cambio de licencia: " + ex);
                        }
                    });
                };
            }
            catch (Exception lex)
            {
                jw("No se pudo suscribir a OnLicenseChanged: " + lex);
            }

            // ---------- TIMER DE RE-VERIF ----------
            try
            {
                // First run after 2 minutes, then every 2 minutes. The async lambda is effectively
                // fire-and-forget for the timer, so everything inside is wrapped in a try that
                // logs. Each run re-checks every catalog product's server-level status, then
                // re-checks cached per-user licenses by hash.
                _licenseSweepTimer = new System.Threading.Timer(async _ =>
                {
                    try
                    {
                        var products = CatalogList();
                        var now = DateTime.UtcNow;

                        for (int i = 0; i < products.Count; i++)
                        {
                            var p = products[i];
                            
                            bool any = false;
                            // Unlike init, this pass queues an unload only. It does not purge
                            // binaries or remove tokens.
                            try { any = InternalAnyActive(p.productId); }
                            catch (Exception ex) { jw($"[SweepTimer] InternalAnyActive({p.productId}) lanzó: {ex}"); }

                            if (!any)
                            {                                
                                AlsanorMainThreadInvoker.Enqueue(() =>
                                {
                                    try { AlsanorModuleLoader.Unload(p.productId); }
                                    catch (Exception ex) { jw($"[SweepTimer] Unload({p.productId}) falló: {ex}"); }
                                });
                            }

                            // Entries are copied into a local map under the lock, so the awaits
                            // below never run while _lock is held.
                            Dictionary<string, LicenseCache> map = null;
                            lock (_lock)
                            {
                                foreach (var kv in _cache)
                                {
                                    var byUser = kv.Value;
                                    if (byUser.TryGetValue(p.productId, out var lc))
                                    {                                       
                                        // A user qualifies for a re-check when their cached status
                                        // is "ok", a license hash is present, and the last check
                                        // is more than 1 minute old. For example, an entry checked
                                        // 2 minutes ago qualifies, and one checked 30 seconds ago
                                        // waits for a later run.
                                        if (lc != null &&
                                            string.Equals(lc.LastStatus, "ok", StringComparison.OrdinalIgnoreCase) &&
                                            !string.IsNullOrEmpty(lc.LicenseHash) &&
                                            now - lc.LastCheckedUtc > TimeSpan.FromMinutes(1))
                                        {
                                            if (map == null) map = new Dictionary<string, LicenseCache>();                                            
                                            map[kv.Key] = lc;
                                        }
                                    }
                                    lc = null;
                                }
                            }

                            // No qualifying users for this product means no network calls, and the
                            // loop moves on to the next product.
                            if (map == null) continue;

                            foreach (var kv in map)
                            {
                                var steam = kv.Key;
                                var lc = kv.Value;
                                ju($"[LicenseSweep] {p.productId}/{steam} re-check (by hash + signed token)");

                                try
                                {
                                    // ConfigureAwait(false) keeps the continuation on the thread
                                    // pool. Player-facing or loader work after this point is
                                    // queued through the invoker.
                                    var res = await RemoteCheckByHashAsync(p.productId, steam, lc.LicenseHash).ConfigureAwait(false);
                                    ju($"[LicenseSweep] {p.productId}: ok={res.Ok} error={res.Error} exp={res.ExpUnix}");

                                    // On failure the server's error, or "revoked" when none is
                                    // given, is stored with expiry 0. The queued action then
                                    // raises the change event and unloads. SaveVerificationToApi
                                    // may already have unloaded for negative statuses when an API
                                    // client exists.
                                    if (!res.Ok)
                                    {
                                        await SaveVerificationToApi(
                                            steam,
                                            p.productId,
                                            licenseKeyPlainOrNull: null,
                                            status: res.Error ?? "revoked",
                                            expUnix: 0,
                                            serverIpOrNull: res.ServerIp
                                        ).ConfigureAwait(false);

                                        AlsanorMainThreadInvoker.Enqueue(() =>
                                        {
                                            try
                                            {
                                                AlsanorLicenseHub.RaiseLicenseChanged(p.productId, steam, false);
                                                ju($"[LicenseSweep] Revocado {p.productId} tras fallo remoto");
                                            }
                                            catch (Exception ex) { jw($"[LicenseSweep] RaiseLicenseChanged(false) falló: {ex}"); }

                                            try
                                            {
                                                AlsanorModuleLoader.Unload(p.productId);
                                                ju($"[LicenseSweep] Módulo {p.productId} descargado tras revocación");
                                            }
                                            catch (Exception ex) { jw($"[LicenseSweep] Unload tras revocación falló: {ex}"); }
                                        });
                                    }
                                    else
                                    {                                       
                                        // Keeps the cached expiry when the server returns none.
                                        // For example, server 0 with cache 5000 stores 5000.
                                        // Saving "ok" also refreshes LastCheckedUtc, so this user
                                        // does not qualify again until a minute has passed.
                                        var newExp = res.ExpUnix > 0 ? res.ExpUnix : lc.ExpUnix;
                                        await SaveVerificationToApi(
                                            steam,
                                            p.productId,
                                            licenseKeyPlainOrNull: null,
                                            status: "ok",
                                            expUnix: newExp,
                                            serverIpOrNull: res.ServerIp
                                        ).ConfigureAwait(false);
                                    }
                                }
                                catch (Exception exSweep)
                                {
                                    jv($"[LicenseSweep] Excepción re-check {p.productId}: {exSweep.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception ex) { jw("[LicenseSweep] Excepción general: " + ex); }
                }, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
                ju("[LicenseSweep] Timer iniciado OK");
            }
            catch (Exception exTimer) { jw("[LicenseSweep] No se pudo iniciar: " + exTimer); }

            // /firoxv
            try
            {
                ju("Registrando comando /firoxv");

                // Admin-only command, requiring adminLevel of at least 10. It queues a notice,
                // then starts VerifyAll without awaiting it. VerifyAll reopens the main panel when
                // it finishes, and on a fault the onError callback queues an error notice and the
                // panel.
                new SChatCommand("/firoxv", "Verifica todas las licencias activas (requiere admin)", "/firoxv", new Action<Player, string[]>((p, a) =>
                {
                    // For a null player the queued p?.Notify does nothing, so the denial path
                    // stays safe to run.
                    if (p == null || p.account == null || p.account.adminLevel < 10)
                    {
                        AlsanorMainThreadInvoker.Enqueue(() => p?.Notify("Alsanor", "No tienes permisos.", NotificationManager.Type.Error, 5f));
                        return;
                    }

                    ju("Ejecutando /firoxv");
                    AlsanorMainThreadInvoker.Enqueue(() => p.Notify("Alsanor", "Verificando licencias…", NotificationManager.Type.Info, 3f));
                    FireAndForget(VerifyAll(p, true), ex =>
                    {
                        AlsanorMainThreadInvoker.Enqueue(() =>
                            p.Notify("Alsanor", "Error verificando: " + ex.Message, NotificationManager.Type.Error, 6f));
                        AlsanorMainThreadInvoker.Enqueue(() => ShowMainPanel(p));
                    }, context: "VerifyAll:/firoxv");
                })).Register();
                ju("Comando /firoxv registrado OK");
            }
            catch (Exception sex)
            {
                jw("Error registrando /firoxv: " + sex);
            }

            // ========== COMANDOS CONSOLA ==========
            try
            {
                System.Console.WriteLine("========================================");
                ju("Inicializando comandos de consola");

                // Returns at once. The banner prints later from a pool thread.
                StartInitBannerAsync(20); // espera 20s y muestra banner AnsiColors

                UnityEngine.Debug.Log("[AlsanorConsole] Comandos de consola registrados");
                ju("Comandos de consola inicializados OK");
            }
            catch (Exception cex)
            {
                jw("Error inicializando comandos de consola: " + cex);
            }
        }

        /// <summary>
        /// Spawn events go to the game bus for every player before the admin filter. Only admins at
        /// level 10 or above get the two notices.
        /// </summary>
        public override void OnPlayerSpawnCharacter(Player player, NetworkConnection conn, Characters ch)
        {
            base.OnPlayerSpawnCharacter(player, conn, ch);
            Alsanor.SDK.AlsanorGameBus.RaisePlayerSpawn(player, conn, ch);
            if (player == null || player.account == null || player.account.adminLevel < 10) return;
            player.Notify("BriveRio", "Sistema de licencias cargado.", NotificationManager.Type.Success, 6f);
            player.Notify("Alsanor", "Usa /firoxv para verificar las licencias.", NotificationManager.Type.Info, 7f);
        }

        /// <summary>
        /// Passes input straight through to the game bus after the base handler. No filtering is
        /// done here.
        /// </summary>
        public override void OnPlayerInput(Player player, KeyCode keyCode, bool onUI)
        {
            base.OnPlayerInput(player, keyCode, onUI);
            Alsanor.SDK.AlsanorGameBus.RaisePlayerInput(player, keyCode, onUI);
        }

        // ==================== BANER INICIO ANSI ALSANOR (GRANDE) ====================

        static readonly string AnsiReset = "\u001b[0m";
        /// <summary>
        /// Standard ANSI SGR color codes. Each banner line ends with AnsiReset, so colors do not
        /// leak into later console output.
        /// </summary>
        static readonly string AnsiCyan = "\u001b[36m";
        static readonly string AnsiMagenta = "\u001b[35m";
        static readonly string AnsiGreen = "\u001b[32m";
        static readonly string AnsiYellow = "\u001b[33m";

        /// <summary>
        /// Clamps the delay to 0–300 seconds, so 20 stays 20, 500 becomes 300 and -5 becomes 0.
        /// Errors are swallowed because nothing observes the task.
        /// </summary>
        private void StartInitBannerAsync(int delaySeconds)
        {
            int d = Math.Max(0, Math.Min(delaySeconds, 300));
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(d));
                    PrintInitBanner();
                }
                catch { }
            });
        }

        /// <summary>
        /// Writes a 74-character '=' separator, the colored art lines, then the separator again,
        /// each wrapped in a color code and reset.
        /// </summary>
        private void PrintInitBanner()
        {
            string sep = new string('=', 74);
            System.Console.WriteLine(AnsiMagenta + sep + AnsiReset);
            System.Console.WriteLine(AnsiCyan + " _______  _______  _______  _______  _______  " + AnsiReset);
            System.Console.WriteLine(AnsiCyan + "(  ____ \\(  ___  )(  ____ )(  ___  )(  ____ \\ " + AnsiReset);
            System.Console.WriteLine(AnsiCyan + "| (    \\/| (   ) || (    )|| (   ) || (    \\/ " + AnsiReset);
            System.Console.WriteLine(AnsiCyan + "| (__    | |   | || (____)|| |   | || (_____ " + AnsiReset);
            System.Console.WriteLine(AnsiCyan + "|  __)   | |   | ||     __)| |   | |(_____  )" + AnsiReset);
            System.Console.WriteLine(AnsiGreen + "| (      | |   | || (\\ (   | |   | |      ) |" + AnsiReset);
            System.Console.WriteLine(AnsiYellow + "| )      | (___) || ) \\ \\__| (___) |/\\____) |" + AnsiReset);
            System.Console.WriteLine(AnsiMagenta + sep + AnsiReset);
        }

        // ========== ALSANOR PLUGIN SYSTEM MODULAR ==========
        private static class PluginStatusHelper
        {
            /// <summary>
            /// One row of license status. displayName comes from the fallback table, or from the
            /// key when the table has no entry.
            /// </summary>
            public struct PluginStatus
            {
                public string key;
                public string displayName;
                public bool active;
            }
            /// <summary>
            /// Table of (key, display name) pairs consulted for names and, when the hub lookup
            /// yields null, for the key list itself.
            /// </summary>
            private static readonly (string key, string name)[] FALLBACK_KEYS = new (string key, string name)[0];
            /// <summary>
            /// The body only returns null, so GetAllStatuses always takes its key list from
            /// FALLBACK_KEYS.
            /// </summary>
            private static string[] TryGetAllKeysFromHub()
            {
                try
                {
                    return null;
                }
                catch { return null; }
            }
            /// <summary>
            /// Builds one status per key by asking AlsanorLicenseHub.IsActive for this player. A
            /// throwing IsActive leaves that row inactive. Any other exception returns a single
            /// fixed entry for alsanor.minervaLoader.
            /// </summary>
            public static List<PluginStatus> GetAllStatuses(Player player)
            {
                try
                {
                    var keys = TryGetAllKeysFromHub() ?? FALLBACK_KEYS.Select(k => k.key).ToArray();
                    var list = new List<PluginStatus>(keys.Length);

                    foreach (var k in keys)
                    {
                        bool active = false;
                        try { active = AlsanorLicenseHub.IsActive(k, player); } catch { }
                        // On a tuple array with no match, FirstOrDefault returns a default tuple
                        // whose name is null, so the next line falls back to the key.
                        var nameEsp = FALLBACK_KEYS.FirstOrDefault(x => x.key == k).name;
                        if (string.IsNullOrEmpty(nameEsp)) nameEsp = k;
                        list.Add(new PluginStatus { key = k, displayName = nameEsp, active = active });
                    }

                    return list;
                }
                catch
                {
                    bool active = false;
                    try { active = AlsanorLicenseHub.IsActive("alsanor.minervaLoader", player); } catch { }
                    return new List<PluginStatus> {
                        new PluginStatus { key="alsanor.minervaLoader", displayName="MinervaLoader", active=active }
                    };
                }
            }
        }

        // ========== ALSANOR IDENTITY  ==========
        internal static class AlsanorIdentity
        {
            /// <summary>
            /// Looks up this plugin class by assembly-qualified name, in the assembly that declares
            /// IModule. It returns null, not an exception, when the type is absent or the lookup
            /// throws.
            /// </summary>
            private static Type FindHubType()
            {
                try
                {
                    var asmName = typeof(IModule).Assembly.GetName().Name;
                    var tHub = Type.GetType("BriveRio.BriveRioHubPlugin, " + asmName, throwOnError: false);
                    return tHub;
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Resolves a server id in fixed priority. First the trimmed ALSANOR_SERVER_ID
            /// variable. Then a public static string-returning InternalGetEffectiveCertSerial found
            /// by reflection. Then the signer's 32-byte public key as 64 uppercase hex characters.
            /// Otherwise null. Each stage swallows its own errors, so a failure moves on to the
            /// next stage.
            /// </summary>
            public static string TryGetServerPubKeyHex()
            {
                // 1) ENV override
                var env = Environment.GetEnvironmentVariable("ALSANOR_SERVER_ID");
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim();

                // 2) Reflection: BriveRioHubPlugin.InternalGetEffectiveCertSerial()
                try
                {
                    var tHub = FindHubType();
                    if (tHub != null)
                    {
                        var m = tHub.GetMethod("InternalGetEffectiveCertSerial",
                                               BindingFlags.Static | BindingFlags.Public);
                        if (m != null && m.ReturnType == typeof(string))
                        {
                            var s = m.Invoke(null, null) as string;
                            if (!string.IsNullOrWhiteSpace(s))
                                return s;
                        }
                    }
                }
                catch { }

                // 3) AlsanorMachineSigner.LoadOrCreateKeys().PublicKey (32B) → HEX
                try
                {
                    var kp = Alsanor.Security.AlsanorMachineSigner.LoadOrCreateKeys();
                    if (kp != null && kp.PublicKey != null && kp.PublicKey.Length == 32)
                    {
                        var pub = kp.PublicKey;
                        var c = new char[pub.Length * 2];
                        // Two hex digits per byte, high nibble first. For example, byte 0x3C
                        // becomes '3' then 'C', so 32 bytes produce 64 characters.
                        for (int i = 0, k = 0; i < pub.Length; i++)
                        {
                            byte b = pub[i];
                            c[k++] = "0123456789ABCDEF"[b >> 4];
                            c[k++] = "0123456789ABCDEF"[b & 0xF];
                        }
                        return new string(c);
                    }
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Resolves a machine fingerprint in fixed priority. First ALSANOR_MACHINE_FP, then a
            /// reflected InternalComputeMachineFp, then a cached id file, then Unity's device
            /// identifier. The last resort is Environment.MachineName, so the method normally
            /// yields a non-null value.
            /// </summary>
            public static string TryGetMachineFp()
            {
                // 1) ENV override
                var env = Environment.GetEnvironmentVariable("ALSANOR_MACHINE_FP");
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim();

                // 2) Reflection: BriveRioHubPlugin.InternalComputeMachineFp()
                try
                {
                    var tHub = FindHubType();
                    if (tHub != null)
                    {
                        var m = tHub.GetMethod("InternalComputeMachineFp",
                                               BindingFlags.Static | BindingFlags.Public);
                        if (m != null && m.ReturnType == typeof(string))
                        {
                            var s = m.Invoke(null, null) as string;
                            if (!string.IsNullOrWhiteSpace(s))
                                return s;
                        }
                    }
                }
                catch { }

                // 3) Archivo AlsanorSecure.Cache\id.hwid
                try
                {
                    // The path is relative, so it resolves against the process's current working
                    // directory, not the plugin or loader root.
                    var path = "AlsanorSecure.Cache/id.hwid";
                    var txt = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : null;
                    if (!string.IsNullOrWhiteSpace(txt))
                        return txt;
                }
                catch { }

                // 4) Fallbacks Unity / sistema
                try
                {
                    // Unity's identifier is used only when it is non-blank and passes the
                    // comparison below. Otherwise control falls through to the machine name.
                    var unityId = SystemInfo.deviceUniqueIdentifier;
                    if (!string.IsNullOrWhiteSpace(unityId) &&
                        !unityId.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase))
                        return unityId;
                }
                catch { }

                return Environment.MachineName;
            }
        }

        // ========== API STATIC ==========
        public static bool IsActiveServer(string productId)
        {
            try
            {
                // Public entry point for other plugins. It normalizes the id and asks
                // InternalAnyActive, so it inherits that method's non-strict default of allowing
                // when nothing answers. Any exception returns false.
                productId = AlsanorModuleLoader.AlsanorPid.Normalize(productId);
                return InternalAnyActive(productId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same answer as IsActiveServer. A denial is also logged as a warning, and a failure to
        /// log never changes the result.
        /// </summary>
        public static bool RequireServer(string productId)
        {
            var ok = IsActiveServer(productId);
            if (!ok) { try { UnityEngine.Debug.LogWarning($"[Visita] Licencia server inactiva para '{productId}', operación denegada"); } catch { } }
            return ok;
        }

        // ========== LICENCIA: UTILIDADES ==========
        // ========== X-ALSANOR-TOKEN: HMAC firma exacta con token ==========
        private static string ComputeHmacSha256Base64WithToken(string data, string token)
        {
            // The token's UTF-8 bytes are the HMAC key. A SHA-256 MAC is 32 bytes, so the result
            // is always 44 Base64 characters.
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(token)))
            {
                var mac = h.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(mac);
            }
        }
        private static string ComputeHmacSha256Base64(string data, string secret)
        {
            // Same computation as the token variant, only with a different parameter name for the
            // key.
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                var mac = h.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(mac);
            }
        }
        /// <summary>
        /// Keeps the first and last characters and stars the middle. "ABCDEFGHIJ" with the default
        /// 4/4 gives "ABCD**GHIJ". Strings of 8 or fewer characters become all stars, and null or
        /// empty gives "&lt;null&gt;".
        /// </summary>
        private static string Mask(string s, int keepStart = 4, int keepEnd = 4)
        {
            if (string.IsNullOrEmpty(s)) return "<null>";
            if (s.Length <= keepStart + keepEnd) return new string('*', s.Length);
            return s.Substring(0, keepStart) + new string('*', s.Length - keepStart - keepEnd) + s.Substring(s.Length - keepEnd);
        }
        /// <summary>
        /// A 300-character string with max 256 gives its first 256 characters plus "...[cut 44]".
        /// Null gives "&lt;null&gt;".
        /// </summary>
        private static string Trunc(string s, int max = 256)
        {
            if (s == null) return "<null>";
            return s.Length <= max ? s : s.Substring(0, max) + $"...[cut {s.Length - max}]";
        }
        /// <summary>
        /// Masks licenseKeyPlain and replaces proof with its length before logging. Text that does
        /// not parse as a JSON object, including arrays, is logged raw but cut at 512 characters.
        /// </summary>
        private static string SafeJsonForLogs(string json)
        {
            try
            {
                var j = JObject.Parse(json);
                if (j["licenseKeyPlain"] != null) j["licenseKeyPlain"] = Mask((string)j["licenseKeyPlain"]);
                if (j["proof"] != null) j["proof"] = $"<base64:{((string)j["proof"]).Length} chars>";
                return j.ToString(Formatting.None);
            }
            catch { return Trunc(json, 512); }
        }

        /// <summary>
        /// Valid means status "ok" (case-insensitive), a positive expiry, and that expiry still in
        /// the future. A status of "active" does not count, even with a future expiry.
        /// </summary>
        private static bool IsLicenseValid(LicenseCache lc)
        {
            if (lc == null) return false;
            if (!string.Equals(lc.LastStatus, "ok", StringComparison.OrdinalIgnoreCase)) return false;
            if (lc.ExpUnix <= 0) return false;
            var now = DateTime.UtcNow;
            var exp = DateTimeOffset.FromUnixTimeSeconds(lc.ExpUnix).UtcDateTime;
            return exp > now;
        }

        /// <summary>
        /// Formats time left. 93784 seconds gives "1d 2h", 3700 gives "1h 1m" and 59 gives "0m".
        /// Expiry 0 or less gives a dash, and a past expiry gives "Vencida".
        /// </summary>
        private static string PrettyRemain(long expUnix)
        {
            if (expUnix <= 0) return "—";
            var remain = expUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (remain <= 0) return "Vencida";
            var ts = TimeSpan.FromSeconds(remain);
            if (ts.TotalDays >= 1) return $"{Math.Floor(ts.TotalDays)}d {ts.Hours}h";
            if (ts.TotalHours >= 1) return $"{Math.Floor(ts.TotalHours)}h {ts.Minutes}m";
            return $"{ts.Minutes}m";
        }

        /// <summary>
        /// Picks a color by days left: more than 20 is green, 15 to 20 is yellow, under 5 is red,
        /// and 5 to under 15 is neutral. An expiry of 0 or a past date gives negative days, so it
        /// shows red.
        /// </summary>
        private static (string Emoji, string Color) ColorRemain(long expUnix)
        {
            var remain = expUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var days = remain / 86400.0;
            if (days > 20) return ("🟢", "#7cff7c");
            if (days >= 15) return ("🟡", "#ffd166");
            if (days < 5) return ("🔴", "#f46b45");
            return ("⚪", "#e5e7eb");
        }

        /// <summary>
        /// Only the last four characters are ever shown. Blank input gives the all-placeholder
        /// form.
        /// </summary>
        private static string MaskKeyLast4(string last4) => string.IsNullOrWhiteSpace(last4) ? "XXXX-XXXX-XXXX-####" : "XXXX-XXXX-XXXX-" + last4;


        /// <summary>
        /// Result of InternalGetServerLicenseSummary. Found=false with ExpUnix 0 stands for both
        /// "no license" and "lookup failed".
        /// </summary>
        internal class ServerLicenseSummary
        {
            public long ExpUnix;
            public string Last4;
            public bool Found;
        }

        /// <summary>
        /// Blocks on the API call. A null client, a network error or a null DTO all end in the
        /// catch and return the not-found summary.
        /// </summary>
        internal static ServerLicenseSummary InternalGetServerLicenseSummary(string productId)
        {
            try
            {
                var dto = _api.GetServerSummaryAsync(productId).GetAwaiter().GetResult();
                return new ServerLicenseSummary
                {
                    ExpUnix = dto.ExpUnix,
                    Last4 = dto.Last4,
                    Found = dto.Found
                };
            }
            catch
            {
                return new ServerLicenseSummary { Found = false, ExpUnix = 0, Last4 = null };
            }
        }

        // ========== PANEL PRINCIPAL (usando backend) ==========
        // Caché público → catálogo visible para todos aunque nadie posea licencia
        private static readonly HashSet<string> _publicCatalogIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue makes the first call fetch, because its age is always past the 5-minute window.
        /// </summary>
        private static DateTime _publicCatalogFetchedUtc = DateTime.MinValue;

        /// <summary>
        /// Refreshes the public catalog id set at most every 5 minutes. The timestamp moves only
        /// after a successful parse, so a failed or non-ok response is retried on the next call.
        /// </summary>
        private static void EnsurePublicCatalogCache()
        {
            // refresca cada 5 min
            if (DateTime.UtcNow - _publicCatalogFetchedUtc < TimeSpan.FromMinutes(5)) return;

            try
            {
                // Blocks the caller for up to the client timeout, and this runs under callers such
                // as GetProduct and CatalogHas.
                var endpoint = TELEMETRY_ENDPOINT + "/catalog";
                var resp = _http.GetAsync(endpoint).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // The body is read before the status test, and a non-success status leaves the old
                // set untouched.
                if (!resp.IsSuccessStatusCode) return;

                var root = JObject.Parse(body);
                if (!(bool)(root["ok"] ?? false)) return;

                var arr = root["catalog"] as JArray;
                if (arr == null) return;

                // Clear and refill happen under one lock, so readers never see a half-filled set.
                // Blank ids are skipped.
                lock (_lock)
                {
                    _publicCatalogIds.Clear();
                    foreach (var it in arr)
                    {
                        var id = (string)it["productId"];
                        if (!string.IsNullOrWhiteSpace(id)) _publicCatalogIds.Add(id);
                    }
                    _publicCatalogFetchedUtc = DateTime.UtcNow;
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks sources in order: runtime registrations, then the authenticated product list,
        /// then the public catalog cache. Each remote stage is reached only when the earlier ones
        /// did not find the id, and a blank id returns false at once.
        /// </summary>
        private static bool CatalogHas(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId)) return false;
            lock (_lock)
            {
                if (_runtimeCatalog.ContainsKey(productId)) return true;
            }

            // Intenta API autenticado primero
            if (HAS_API_KEY && _api != null)
            {
                try
                {
                    // Fetches the full product list on each call and matches by case-insensitive
                    // id. Errors fall through to the public cache.
                    var prod = _api.GetProductsAsync().GetAwaiter().GetResult()
                        .FirstOrDefault(x => string.Equals(x.ProductId, productId, StringComparison.OrdinalIgnoreCase));
                    if (prod != null) return true;
                }
                catch { }
            }

            // Si no, refresca el catálogo público si toca y vuelve a mirar
            EnsurePublicCatalogCache();
            lock (_lock)
            {
                return _publicCatalogIds.Contains(productId);
            }
        }

        /// <summary>
        /// Registers the product in memory first, so it is visible even when the push fails. It
        /// then upserts to the API with blank Assembly and EntryType and MinServerVersion "1.0.0".
        /// A push failure is only logged.
        /// </summary>
        private static void CatalogEnsure(Product p)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.productId)) return;
            lock (_lock) { _runtimeCatalog[p.productId] = p; }
            try
            {
                var dto = new BriveRio.Client.ProductDto
                {
                    ProductId = p.productId,
                    DisplayName = p.displayName ?? p.productId,
                    Description = p.description ?? "",
                    OptionalWebhook = p.optionalWebhook,
                    Assembly = "",
                    EntryType = "",
                    MinServerVersion = "1.0.0",
                    CurrentVersion = null,
                    CurrentSha256 = null
                };            
                if (_api != null) _api.UpsertProductAsync(dto).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AlsanorSecure][MetaScaffold] CatalogEnsure push failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Entry point for other code to add a product, which then always appears in CatalogList
        /// and wins in GetProduct.
        /// </summary>
        internal static void InternalRegisterProduct(Product p) => CatalogEnsure(p);

        private static List<Product> CatalogList()
        {
            var list = new List<Product>();

            // 1) Intento AUTENTICADO
            try
            {
                // A null client throws here and the catch moves on to the public attempt. A
                // non-empty authenticated list is returned without merging runtime entries.
                var dtos = _api.GetProductsAsync().GetAwaiter().GetResult();
                foreach (var p in dtos)
                {
                    // Maps API DTOs into the Product shape used by the panels and loops.
                    list.Add(new Product
                    {
                        productId = p.ProductId,
                        displayName = p.DisplayName,
                        description = p.Description,
                        optionalWebhook = p.OptionalWebhook
                    });
                }
                // An empty authenticated list is treated like a failure, so the public catalog is
                // tried next.
                if (list.Count > 0) return list;
            }
            catch { }

            // 2) Intento PÚBLICO 
            try
            {
                // This fetch is separate from EnsurePublicCatalogCache: it reads full product rows
                // and does not update the cached id set.
                var endpoint = TELEMETRY_ENDPOINT + "/catalog";
                var resp = _http.GetAsync(endpoint).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (resp.IsSuccessStatusCode)
                {
                    var root = JObject.Parse(body);
                    if ((bool)(root["ok"] ?? false))
                    {
                        var arr = (root["catalog"] as JArray) ?? new JArray();
                        foreach (var it in arr)
                        {
                            // Missing displayName falls back to productId, a missing description
                            // becomes "", and hasWebhook maps to optionalWebhook.
                            list.Add(new Product
                            {
                                productId = (string)it["productId"],
                                displayName = (string)(it["displayName"] ?? it["productId"]),
                                description = (string)(it["description"] ?? ""),
                                optionalWebhook = (bool)(it["hasWebhook"] ?? false)
                            });
                        }
                    }
                }
            }
            catch { }

            // 3) Unir SIEMPRE los productos registrados en RAM
            lock (_lock)
            {
                // Adds runtime-registered products that are not already present, compared
                // case-insensitively. Products found through the public path are never duplicated.
                foreach (var kv in _runtimeCatalog)
                    if (!list.Exists(x => x.productId.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
                        list.Add(kv.Value);
            }

            return list;
        }

        /// <summary>
        /// Best-effort creation of the user row. It does nothing without an API client and swallows
        /// every error, so callers can await it unconditionally.
        /// </summary>
        private static async Task EnsureUserRowApi(string steamId)
        {
            if (!HAS_API_KEY || _api == null) return;
            try { await _api.EnsureUserAsync(steamId).ConfigureAwait(false); } catch { /* silencioso */ }
        }

        // ========== LICENSE ↔ API ==========
        private static LicenseCache GetLicenseFromApi(string steamId, string productId, bool createIfMissing)
        {
            // A cached entry is returned as is, with no refresh, so after the first read the value
            // reflects the last local write from SaveVerificationToApi or SaveWebhookToApi.
            lock (_lock)
            {
                if (_cache.TryGetValue(steamId, out var byProd) && byProd.TryGetValue(productId, out var cached))
                    return cached;
            }

            // Without an API client, createIfMissing stores a "none" placeholder. Later reads then
            // hit the cache, and every status display shows "No verificada".
            if (!HAS_API_KEY || _api == null)
            {
                if (createIfMissing)
                {
                    var empty = new LicenseCache
                    {
                        ExpUnix = 0,
                        LastStatus = "none",
                        LastCheckedUtc = DateTime.MinValue,
                        WebhookUrl = null,
                        Last4 = "",
                        LicenseHash = null,
                        LastServerIp = null
                    };
                    lock (_lock)
                    {
                        // Each inner map is created case-insensitive, matching the outer
                        // dictionary.
                        if (!_cache.TryGetValue(steamId, out var by)) _cache[steamId] = by = new Dictionary<string, LicenseCache>(StringComparer.OrdinalIgnoreCase);
                        by[productId] = empty;
                    }
                    return empty;
                }
                return null;
            }

            try
            {
                // Blocks on the API. A null DTO means no license row exists for this pair.
                var dto = _api.GetLicenseAsync(steamId, productId).GetAwaiter().GetResult();

                if (dto == null)
                {
                    if (createIfMissing)
                    {
                        // Creates the user row before caching the placeholder, so a later
                        // SaveVerificationAsync has a row to attach to.
                        EnsureUserRowApi(steamId).GetAwaiter().GetResult();
                        var empty = new LicenseCache
                        {
                            ExpUnix = 0,
                            LastStatus = "none",
                            LastCheckedUtc = DateTime.MinValue,
                            WebhookUrl = null,
                            Last4 = "",
                            LicenseHash = null,
                            LastServerIp = null
                        };
                        lock (_lock)
                        {
                            if (!_cache.TryGetValue(steamId, out var by)) _cache[steamId] = by = new Dictionary<string, LicenseCache>(StringComparer.OrdinalIgnoreCase);
                            by[productId] = empty;
                        }
                        return empty;
                    }
                    return null;
                }

                // Null status becomes "none" and a null check time becomes MinValue, so an entry
                // with a hash and a null check time counts as stale in the 10-minute test.
                var lc = new LicenseCache
                {
                    ExpUnix = dto.ExpUnix,
                    LastStatus = dto.LastStatus ?? "none",
                    LastCheckedUtc = dto.LastCheckedUtc ?? DateTime.MinValue,
                    WebhookUrl = dto.WebhookUrl,
                    Last4 = dto.Last4,
                    LicenseHash = dto.LicenseHash,
                    LastServerIp = dto.LastServerIp
                };
                lock (_lock)
                {
                    if (!_cache.TryGetValue(steamId, out var by)) _cache[steamId] = by = new Dictionary<string, LicenseCache>(StringComparer.OrdinalIgnoreCase);
                    by[productId] = lc;
                }
                return lc;
            }
            catch
            {
                // Errors are not cached, so the next call tries the API again.
                return null;
            }
        }

        /// <summary>
        /// Central write path for verification results. It normalizes the status, updates the cache
        /// under the lock, then pushes to the API. Negative statuses unload the module, purge
        /// binaries and drop the token. The early return without an API client sits before that
        /// cleanup, so the cleanup runs only when a client exists.
        /// </summary>
        private static async Task SaveVerificationToApi(string steamId, string productId, string licenseKeyPlainOrNull, string status, long expUnix, string serverIpOrNull = null)
        {
            // Normalizaciones
            if (string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
            {
                // An "active" status with expiry 0 or already past is stored as "expired". For
                // example, expUnix 0 with "active" becomes "expired".
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (expUnix <= 0 || expUnix <= now)
                    status = "expired";
            }

            // Actualiza caché local
            lock (_lock)
            {
                // Creates missing maps on demand, so any (steamId, productId) pair can be written
                // without a prior read.
                if (!_cache.TryGetValue(steamId, out var map)) _cache[steamId] = map = new Dictionary<string, LicenseCache>(StringComparer.OrdinalIgnoreCase);
                if (!map.TryGetValue(productId, out var lc)) map[productId] = lc = new LicenseCache();
                lc.ExpUnix = expUnix;
                lc.LastStatus = status ?? "none";
                lc.LastCheckedUtc = DateTime.UtcNow;
                lc.LastServerIp = serverIpOrNull;
                if (!string.IsNullOrEmpty(licenseKeyPlainOrNull))
                {
                    // Only a newly supplied key touches Last4. "ABCD-1234" stores "1234", and a
                    // key shorter than four characters, such as "ab", is stored whole.
                    lc.Last4 = licenseKeyPlainOrNull.Length >= 4 ? licenseKeyPlainOrNull.Substring(licenseKeyPlainOrNull.Length - 4) : licenseKeyPlainOrNull;
                    // The hash is cleared whenever a new key is saved, so the cache never pairs
                    // the new Last4 with a hash from a different key.
                    lc.LicenseHash = null;
                }
            }

            // Local-only mode stops here, after the cache update.
            if (!HAS_API_KEY || _api == null) return;

            try
            {
                // Asegurar usuario (no molesta si falla)
                await EnsureUserRowApi(steamId);
                // Guardado principal
                await _api.SaveVerificationAsync(steamId, productId, status, expUnix, licenseKeyPlainOrNull, serverIpOrNull);
            }
            catch { }

            // Estado negativo: descarga el módulo, purga binarios y olvida el token
            var negative = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "revoked", "expired", "error", "missing_pubkey", "bound", "already_used", "none"
            };
            // Cleanup runs for the listed statuses, case-insensitively. Statuses outside the set,
            // such as "ip_bound" or "ok", leave the module in place. Each cleanup step has its own
            // try.
            if (negative.Contains(status ?? ""))
            {
                try { AlsanorModuleLoader.Unload(productId); } catch { }
                try { AlsanorModuleLoader.SafePurgePluginBinaries(productId, out _, false); } catch { }
                try { AlsanorModuleLoader.RemoveEphemeralToken(productId); } catch { }
            }
        }
        /// <summary>
        /// Writes the webhook to the cache first, so the panel shows it at once, then pushes it to
        /// the API when one exists. An empty string is stored as is and means the webhook was
        /// removed.
        /// </summary>
        private static async Task SaveWebhookToApi(string steamId, string productId, string webhook)
        {
            lock (_lock)
            {
                if (!_cache.TryGetValue(steamId, out var map)) _cache[steamId] = map = new Dictionary<string, LicenseCache>(StringComparer.OrdinalIgnoreCase);
                if (!map.TryGetValue(productId, out var lc)) map[productId] = lc = new LicenseCache();
                lc.WebhookUrl = webhook;
            }

            if (!HAS_API_KEY || _api == null) return;

            try
            {
                await _api.UpdateWebhookAsync(steamId, productId, webhook);
            }
            catch { }
        }

        /// <summary>
        /// createIfMissing=true means even a query for an unknown user leaves a "none" placeholder
        /// in the cache.
        /// </summary>
        internal static bool InternalIsActive(string steamId, string productId)
        {
            var lc = GetLicenseFromApi(steamId, productId, true);
            return IsLicenseValid(lc);
        }

        /// <summary>
        /// Returns 0 when there is no entry. Because of createIfMissing, a null entry happens only
        /// when the API lookup throws.
        /// </summary>
        internal static long InternalGetExpUnix(string steamId, string productId)
        {
            var lc = GetLicenseFromApi(steamId, productId, true);
            return lc != null ? lc.ExpUnix : 0;
        }

        /// <summary>
        /// Returns null both for an unset webhook and for a failed lookup.
        /// </summary>
        internal static string InternalGetWebhook(string steamId, string productId)
        {
            var lc = GetLicenseFromApi(steamId, productId, true);
            return lc != null ? lc.WebhookUrl : null;
        }

        /// <summary>
        /// Always returns the masked form, never the stored characters alone.
        /// </summary>
        internal static string InternalGetMaskedKeyLast4(string steamId, string productId)
        {
            var lc = GetLicenseFromApi(steamId, productId, true);
            return MaskKeyLast4(lc != null ? lc.Last4 : null);
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Unknown codes such as "bound" or "ip_bound" are
        /// shown raw, and null shows a dash.
        /// </summary>
        private static string FmtStatus(string status)
        {
            switch (status)
            {
                case "ok": return "🟢 Verificada";
                case "active": return "🟢 Activa";
                case "none": return "⚪ No verificada";
                case "revoked": return "⚫ Revocada";
                case "expired": return "🔴 Vencida";
                case "error": return "⚠️ Error";
                case "missing_pubkey": return "⚠️ Falta pubkey";
                default: return status ?? "—";
            }
        }

        /// <summary>
        /// Requires the Discord webhook URL prefix, 33 characters checked without regard to case,
        /// and a total length above 40. At least 8 characters must therefore follow the prefix.
        /// </summary>
        private static bool IsDiscordWebhook(string url)
        {
            return !string.IsNullOrWhiteSpace(url)
                && url.StartsWith("https://discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase)
                && url.Length > 40;
        }

        /// <summary>
        /// Builds the tab panel from CatalogList. For each product it reads the license through
        /// GetLicenseFromApi, which blocks on the first API read per product, and shows status,
        /// time left and color. Each line opens that product's panel.
        /// </summary>
        private void ShowMainPanel(Player player)
        {
            var systemProducts = CatalogList();
            var steamId = player.steamId.ToString();

            var panel = new UIPanel("BriveRio | Panel", UIPanel.PanelType.Tab)
                .SetText("<b>¡Bienvenido/a al sistema de licencias de Alsanor Network! Gestioná todas tus licencias desde aquí.</b>")
                .AddButton("Detalles", ui => ui.SelectTab())
                .AddButton("Salir", ui => player.ClosePanel(ui));
            // This info line has an empty click handler, so it only displays.
            panel.AddTabLine("<color=#a78bfa><b>Atención !</b></color>", "<color=#666666>Acerca de las licencias</color>", GetIconById(1270), (ui) =>
            {

            });

            foreach (var p in systemProducts)
            {
                // createIfMissing=true, so opening the panel seeds placeholders for every catalog
                // product of this player.
                var lc = GetLicenseFromApi(steamId, p.productId, true);
                var remainText = PrettyRemain(lc != null ? lc.ExpUnix : 0);
                var colored = ColorRemain(lc != null ? lc.ExpUnix : 0);
                var rEmoji = colored.Emoji;
                var rColor = colored.Color;
                var statusText = FmtStatus(lc != null ? lc.LastStatus : null);

                panel.AddTabLine($"<b>{p.displayName}</b>  <size=12><color=#bfbfbf>{p.description}</color></size> {statusText}\n<size=14><color={rColor}>{rEmoji} Vence en: {remainText}</color></size>",
                    "<color=#666666>Presiona para gestionar</color>",
                    GetIconById(1296),
                    (ui) =>
                    {
                        player.ClosePanel(ui);
                        ShowProductPanel(player, p.productId);
                    });
            }

            // Verificar Todo - Botón principal 
            panel.AddTabLine("<b>Verificar Todas</b>",
                "<color=#666666>Revisa/actualiza el estado de todas las licencias</color>",
                GetIconById(1017),
                (ui) =>
                {
                    // The panel closes first. VerifyAll reopens it with fresh data when done, and
                    // the onError path only notifies.
                    player.ClosePanel(ui);
                    FireAndForget(VerifyAll(player, true), ex =>
                    {                    
                        player.Notify("Alsanor", "Error verificando: " + ex.Message, NotificationManager.Type.Error, 6f);
                    }, context: "VerifyAll:MainPanel");
                });

            player.ShowPanelUI(panel);
        }
        /// <summary>
        /// Finds an item's first model, then that model's icon position in the icon list. Returns
        /// -1 when the item, model or icon is missing, or when the lookup throws.
        /// </summary>
        public static int GetIconById(int iditem)
        {
            try
            {
                var item = Nova.man.item.GetItem(iditem);
                var model = item?.models?.FirstOrDefault();
                if (model == null) return -1;
                var index = Nova.man.newIcons.IndexOf(model.icon);
                return index >= 0 ? index : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Shows one product's status, masked key and time left, with actions for a new key, the
        /// optional webhook, and verification. An unknown product sends the player back to the main
        /// panel with a notice.
        /// </summary>
        private void ShowProductPanel(Player player, string productId)
        {
            var steamId = player.steamId.ToString();
            var product = GetProduct(productId);
            if (product == null) { player.Notify("Alsanor", "Producto no encontrado", NotificationManager.Type.Error, 4f); ShowMainPanel(player); return; }

            var lc = GetLicenseFromApi(steamId, productId, true);
            var title = $"BriveRio | {product.displayName}";
            var text =
                $"<b>{product.displayName}</b>\n" +
                $"<size=12><color=#bfbfbf>{product.description}</color></size>\n\n" +
                $"Estado: {FmtStatus(lc != null ? lc.LastStatus : null)}\n" +
                $"Key: {MaskKeyLast4(lc != null ? lc.Last4 : null)}\n" +
                $"Vence en: {PrettyRemain(lc != null ? lc.ExpUnix : 0)}";

            var panel = new UIPanel(title, UIPanel.PanelType.Tab)
                .SetText(text)
                .AddButton("Detalles", ui => ui.SelectTab())
                .AddButton("Atrás", ui => { player.ClosePanel(ui); ShowMainPanel(player); });

            panel.AddTabLine("<b>Ingresar Nueva Key</b>",
                "<color=#666666>Presiona para ingresar una nueva llave</color>",
                GetIconById(1017),
                (ui) =>
                {
                    player.ClosePanel(ui);
                    ShowKeyInput(player, productId);
                });

            // The webhook line appears only for products flagged optionalWebhook. Its click
            // re-checks license activity through AlsanorLicenseHub before opening the input.
            if (product.optionalWebhook)
            {
                panel.AddTabLine("<b>Webhook (opcional)</b>",
                    string.IsNullOrWhiteSpace(lc != null ? lc.WebhookUrl : null) ? "<color=#666666>No configurado</color>" : "<color=#8ab4ff>Cambiar Webhook</color>",
                    GetIconById(1017),
                    (ui) =>
                    {
                        if (!AlsanorLicenseHub.IsActive(productId, player))
                        {
                            player.Notify("Alsanor", "No puedes configurar el webhook si la licencia está inactiva.", NotificationManager.Type.Error, 6f);
                            return;
                        }
                        player.ClosePanel(ui);
                        ShowWebhookInput(player, productId);
                    });
            }

            panel.AddTabLine("<b>Verificar</b>",
                "<color=#666666>Verificar estado ahora</color>", 
                GetIconById(1017),
                (ui) =>
                {
                    player.ClosePanel(ui);
                    // VerifyOne reopens this panel when its verification finishes.
                    VerifyOne(player, productId);
                });

            player.ShowPanelUI(panel);
        }

        // ========== INPUTS ==========
        private void ShowKeyInput(Player player, string productId)
        {
            // The placeholder uses the product id as the visible key prefix. Cancel goes back to
            // the product panel.
            var product = GetProduct(productId);
            var input = new UIPanel(product.displayName + " | Ingresar key", UIPanel.PanelType.Input)
                .SetInputPlaceholder(productId + "-XXXX-XXXX-XXXX")
                .AddButton("Cancelar", ui => { player.ClosePanel(ui); ShowProductPanel(player, productId); })
                .AddButton("Confirmar", ui =>
                {
                    // Input is trimmed. An empty key gets a notice and leaves the input panel open
                    // for another try.
                    var key = (ui.inputText ?? "").Trim();
                    if (string.IsNullOrEmpty(key))
                    {
                        player.Notify("Alsanor", "Key vacía.", NotificationManager.Type.Error, 4f);
                        return;
                    }
                    player.ClosePanel(ui);
                    // Starts the key path of VerifyInternal, which ends by reopening the product
                    // panel.
                    VerifyAndSave(player, productId, key);
                });
            player.ShowPanelUI(input);
        }

        private void ShowWebhookInput(Player player, string productId)
        {
            // Used only to show the current webhook as the placeholder, or a sample prefix when
            // none is set.
            var lc = GetLicenseFromApi(player.steamId.ToString(), productId, true);

            var input = new UIPanel("Webhook", UIPanel.PanelType.Input)
                .SetInputPlaceholder(string.IsNullOrWhiteSpace(lc != null ? lc.WebhookUrl : null) ? "https://discord.com/api/webhooks/..." : lc.WebhookUrl)
                .AddButton("Cancelar", ui => { player.ClosePanel(ui); ShowProductPanel(player, productId); })
                .AddButton("Confirmar", async ui =>
                {
                    // Empty input is allowed and means removal. Non-empty input must pass
                    // IsDiscordWebhook, and the license must be active before anything is saved.
                    var url = (ui.inputText ?? "").Trim();

                    if (!string.IsNullOrEmpty(url) && !IsDiscordWebhook(url))
                    {
                        player.Notify("Alsanor", "Webhook inválido. Debe ser: https://discord.com/api/webhooks/...", NotificationManager.Type.Error, 6f);
                        return;
                    }
                    if (!AlsanorLicenseHub.IsActive(productId, player))
                    {
                        player.Notify("Alsanor", "No puedes configurar el webhook si la licencia está inactiva.", NotificationManager.Type.Error, 6f);
                        return;
                    }
                    try
                    {
                        // The old value decides the message. Old empty with new set gives
                        // "guardado", both set gives "actualizado", and new empty gives
                        // "eliminado".
                        var before = GetLicenseFromApi(player.steamId.ToString(), productId, true)?.WebhookUrl;
                        await SaveWebhookToApi(player.steamId.ToString(), productId, url);

                        var msg = string.IsNullOrEmpty(url) ? "Webhook eliminado" :
                                  string.IsNullOrEmpty(before) ? "Webhook guardado" : "Webhook actualizado";
                        player.Notify("Alsanor", msg, NotificationManager.Type.Success, 4f);

                        player.ClosePanel(ui);
                        ShowProductPanel(player, productId);
                    }
                    catch (Exception ex)
                    {
                        player.Notify("Alsanor", "Error guardando webhook: " + ex.Message, NotificationManager.Type.Error, 6f);
                    }
                });
            player.ShowPanelUI(input);
        }

        // ========== LOGICA VERIFICACIONES ==========
        private async Task VerifyAll(Player player, bool showPanelAfter = false)
        {
            // Products are verified one after another, each awaited, so a slow product delays the
            // rest. The completion notice and panel come only after the last one.
            var steamId = player.steamId.ToString();
            var systemProducts = CatalogList();
            for (int i = 0; i < systemProducts.Count; i++)
                await VerifyInternal(player, steamId, systemProducts[i].productId, null);
            player.Notify("Alsanor", "Verificación completada.", NotificationManager.Type.Success, 4f);
            if (showPanelAfter) ShowMainPanel(player);
        }

        /// <summary>
        /// Verifies one product without a key, so the automatic path runs, then refreshes the
        /// product panel.
        /// </summary>
        private async Task VerifyOne(Player player, string productId)
        {
            var steamId = player.steamId.ToString();
            await VerifyInternal(player, steamId, productId, null);
            ShowProductPanel(player, productId); // refresca
        }

        /// <summary>
        /// Runs the key path with the entered key, then refreshes the product panel whatever the
        /// outcome.
        /// </summary>
        private async Task VerifyAndSave(Player player, string productId, string licenseKeyPlain)
        {
            var steamId = player.steamId.ToString();
            await VerifyInternal(player, steamId, productId, licenseKeyPlain);
            ShowProductPanel(player, productId); // refresca
        }

        /// <summary>
        /// With a key, VerifyInternal signs a canonical payload, obtains a signing token, posts the
        /// check with an HMAC header, saves the result, and on success scaffolds and loads the
        /// module. Without a key, it re-checks by cached hash when the hash is over 10 minutes old,
        /// and by server identity otherwise. Both paths record outcomes through
        /// SaveVerificationToApi and notify the player.
        /// </summary>
        private async Task VerifyInternal(Player player, string steamId, string productId, string keyPlainOrNull)
        {
            // Log de entrada
            var traceId = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The trace id is the first 8 hex characters of a GUID, which ties together all log
            // lines of one run.
            UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] START productId={productId} steamId={steamId} keyProvided={!string.IsNullOrWhiteSpace(keyPlainOrNull)} UTC={PrettyUtc(DateTime.UtcNow)}");

            // Asegura fila del usuario
            await EnsureUserRowApi(steamId);

            // Only a warning: verification continues for products absent from every catalog
            // source.
            if (!CatalogHas(productId))
                UnityEngine.Debug.LogWarning($"[VerifyFlow:{traceId}] Producto '{productId}' no está en catálogo local.");

            // ---------- PAYLOAD ESTABLE ----------
            string serverName = null, serverListName = null;
            int serverPort = 0, steamPort = 0;

            try
            {
                // Server details fall back to the application's product name and to zeros. A
                // failure here leaves whatever was set and does not stop verification.
                serverName = Nova.serverInfo?.serverName ?? Application.productName;
                serverListName = Nova.serverInfo?.serverListName ?? "";
                serverPort = Nova.serverInfo?.serverPort ?? 0;
                steamPort = Nova.serverInfo?.steamPort ?? 0;
            }
            catch { /* no romper el flujo */ }

            byte[] signingPrivate = null;
            string signingPubHex = null, signingMachineFp = null;
            try
            {
                // A failure to load the keys leaves the private key, public hex and fingerprint
                // null, and the flow continues with null fields and an empty proof.
                var kp = Alsanor.Security.AlsanorMachineSigner.LoadOrCreateKeys();
                signingPrivate = kp.PrivateKey;
                signingPubHex = Alsanor.Security.AlsanorMachineSigner.BytesToHex(kp.PublicKey);
                signingMachineFp = Alsanor.Security.AlsanorMachineSigner.ComputeMachineFp();

                UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] Boot signer: pubKeyHex={Mask(signingPubHex, 6, 6)} machineFp_len={(signingMachineFp?.Length ?? 0)}");
            }
            catch (Exception exBoot)
            {
                UnityEngine.Debug.LogError($"[VerifyFlow:{traceId}] EXC en boot de AlsanorMachineSigner: {exBoot.GetType().Name}: {exBoot.Message}");
            }

            // === INSTALACIÓN DIRECTA (MODO KEY) ===
            if (!string.IsNullOrWhiteSpace(keyPlainOrNull))
            {
                try
                {
                    // Field set for the key check. It is serialized canonically and signed, then
                    // the proof is added to a copy, so the signature covers the body without the
                    // proof.
                    var payload = new
                    {
                        productId = productId,
                        steamId = steamId,
                        licenseKeyPlain = keyPlainOrNull.Trim(),
                        machineFp = signingMachineFp,
                        pubKeyHex = signingPubHex,
                        serverName = serverName,
                        serverListName = serverListName,
                        serverPort = serverPort,
                        steamPort = steamPort
                    };

                    // Canonización + firma
                    var canon = Alsanor.Security.AlsanorMachineSigner.SerializeCanonical(payload);
                    var canonBytes = Encoding.UTF8.GetBytes(canon);
                    byte[] sig = null;
                    // A signing failure leaves sig null, and the proof is sent as an empty string.
                    try { sig = Alsanor.Security.AlsanorMachineSigner.SignBody(canonBytes, signingPrivate, signSha256: true); }
                    catch { }
                    var proofB64 = sig != null ? Convert.ToBase64String(sig) : "";

                    var payloadObj = JObject.Parse(canon);
                    payloadObj["proof"] = proofB64;
                    var send = payloadObj.ToString(Formatting.None);

                    // Token de firma
                    string token = null;
                    try
                    {
                        // The token request sends the same fingerprint, public key and proof as
                        // the check body. A missing token ends the flow with status "error".
                        var dto = await IssueSigningTokenAsyncHttp(productId, steamId, signingMachineFp, signingPubHex, proofB64).ConfigureAwait(false);
                        if (dto == null || string.IsNullOrEmpty(dto.Token))
                        {
                            await SaveVerificationToApi(steamId, productId, null, "error", 0);
                            player?.Notify("Alsanor", $"No se pudo emitir el token de firma\nProducto: {productId}", NotificationManager.Type.Warning, 4f);
                            return;
                        }

                        token = dto.Token;
                        var exp = DateTimeOffset.FromUnixTimeSeconds(dto.ExpiresUnix).UtcDateTime;
                        // Stores the token with its expiry under the exact (steamId, productId)
                        // tuple, replacing any earlier token.
                        lock (_lock) { _signingTokens[(steamId, productId)] = (token, exp); }
                        UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] Token emitido exp={PrettyUtc(exp)}");
                    }
                    catch (Exception exToken)
                    {
                        // A throw while issuing the token, such as a network error, is recorded as
                        // "missing_pubkey" rather than "error".
                        await SaveVerificationToApi(steamId, productId, null, "missing_pubkey", 0);
                        player?.Notify("Alsanor", $"Error emitiendo token de firma\nProducto: {productId}", NotificationManager.Type.Warning, 4f);
                        UnityEngine.Debug.LogError($"[VerifyFlow:{traceId}] EXC token: {exToken}");
                        return;
                    }

                    // Request a /check con firma en header
                    UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] Enviando verificación por key");
                    // The header marks the request as internal. The HMAC header is added next, so
                    // the token must exist before this request is built.
                    var req = new HttpRequestMessage(HttpMethod.Post, LICENSE_CHECK_URL);
                    req.Content = new StringContent(send, new UTF8Encoding(false), "application/json");
                    req.Headers.TryAddWithoutValidation("X-Alsanor-Internal", "true");

                    // The HMAC covers the exact string placed in the body, including the proof, so
                    // the body must not be changed or re-serialized after this point.
                    var sigHmac = ComputeHmacSha256Base64WithToken(send, token);
                    req.Headers.TryAddWithoutValidation("X-Alsanor-Token", sigHmac);

                    var resp = await _http.SendAsync(req).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                    UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] RESP KEY HTTP={(int)resp.StatusCode} len={(body?.Length ?? 0)}");

                    if (!resp.IsSuccessStatusCode)
                    {
                        await SaveVerificationToApi(steamId, productId, null, "error", 0);
                        player?.Notify("Alsanor", "No se pudo verificar la licencia (Error HTTP)", NotificationManager.Type.Warning, 4f);
                        return;
                    }

                    // An empty or "null" body deserializes to null and is replaced by a default
                    // result with Ok=false, which becomes status "revoked" below.
                    var res = JsonConvert.DeserializeObject<LicenseCheckResult>(body) ?? new LicenseCheckResult();
                    UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] RESP KEY Parsed: ok={res.Ok} error={res.Error} exp={res.ExpUnix}");

                    if (res.Ok)
                    {
                        var exp = res.ExpUnix;
                        // Passing the key stores its last four characters and clears the cached
                        // hash. The change event lets the OnLicenseChanged handler load the
                        // module.
                        await SaveVerificationToApi(steamId, productId, keyPlainOrNull, "ok", exp, res.ServerIp);
                        player?.Notify("Alsanor", $"Licencia verificada\nProducto: {productId}\nVence en: {PrettyRemain(exp)}", NotificationManager.Type.Success, 4f);
                        try { AlsanorLicenseHub.RaiseLicenseChanged(productId, steamId, true); } catch { }

                        // Telemetry is started and not awaited. TelemetrySend swallows its own
                        // errors.
                        _ = TelemetrySend(productId, "ok", exp, player);

                        // Prepara el módulo y lo carga si aún no está cargado
                        try
                        {
                            // On success the module is scaffolded, loaded from its local folder,
                            // and then loaded remotely if still not loaded. A crash flag or an
                            // already-loaded module skips both loads, and no metadata means no
                            // scaffold or load here.
                            var meta = GetProductMeta(productId);
                            if (meta != null)
                            {
                                EnsureModuleScaffold(meta);
                                if (!AlsanorModuleLoader.IsLoaded(productId) && !BriveRioHubPlugin.CrashMarker.Exists(productId))
                                {
                                    var root = GetModulesRootDirSafe();
                                    var dir = Path.Combine(root, productId);
                                    try { AlsanorModuleLoader.TryLoad(dir); } catch { }
                                    if (!AlsanorModuleLoader.IsLoaded(productId))
                                        AlsanorModuleLoader.TryLoadRemote(productId, !string.IsNullOrWhiteSpace(meta.EntryType) ? meta.EntryType : null);
                                }
                            }
                        }
                        catch (Exception exLoad)
                        {
                            UnityEngine.Debug.LogWarning($"[VerifyFlow:{traceId}] Carga del módulo falló: {exLoad.Message}");
                        }
                    }
                    else
                    {
                        // The server's error code becomes the status, or "revoked" when none is
                        // given. The key is still saved, so Last4 reflects the key that was
                        // rejected.
                        var status = !string.IsNullOrWhiteSpace(res.Error) ? res.Error : "revoked";
                        await SaveVerificationToApi(steamId, productId, keyPlainOrNull, status, 0, res.ServerIp);

                        try { AlsanorLicenseHub.RaiseLicenseChanged(productId, steamId, false); } catch { }
                        // Unloads directly on this thread, not through the invoker.
                        AlsanorModuleLoader.Unload(productId);

                        if (string.Equals(status, "bound", StringComparison.OrdinalIgnoreCase))
                            player?.Notify("Alsanor", $"Licencia vinculada a otro SteamID\nProducto: {productId}", NotificationManager.Type.Error, 6f);
                        else if (string.Equals(status, "already_used", StringComparison.OrdinalIgnoreCase))
                            player?.Notify("Alsanor", $"La key ya fue usada\nProducto: {productId}", NotificationManager.Type.Error, 6f);
                        else if (string.Equals(status, "ip_bound", StringComparison.OrdinalIgnoreCase))
                            player?.Notify("Alsanor", $"Licencia vinculada a otra IP\nProducto: {productId}", NotificationManager.Type.Error, 5f);
                        else
                            player?.Notify("Alsanor", $"Licencia no válida ({status})\nProducto: {productId}", NotificationManager.Type.Error, 5f);
                    }

                    return; // importante: no seguir al flujo de VERIFY automático
                }
                catch (Exception exKey)
                {
                    // Any other exception in the key path is also recorded as "missing_pubkey",
                    // and the automatic path is not run.
                    await SaveVerificationToApi(steamId, productId, null, "missing_pubkey", 0);
                    player?.Notify("Alsanor", "Error emitiendo token de firma\nProducto: " + productId, NotificationManager.Type.Warning, 4f);
                    UnityEngine.Debug.LogError($"[VerifyFlow:{traceId}] EXC BeginFromKey: {exKey.GetType().FullName}: {exKey.Message}\n{exKey.StackTrace}");
                    return;
                }
            }

            // ======= VERIFICACIÓN AUTOMÁTICA =======
            var cacheBefore = GetLicenseFromApi(steamId, productId, true);
            // A hash exists only when the API or an earlier cache entry supplied one, because
            // saving a new key clears it.
            var hasHash = !string.IsNullOrEmpty(cacheBefore?.LicenseHash);
            // A check older than 10 minutes sends a hashed license to the hash path. For example,
            // a check 15 minutes old takes the hash path, while one 5 minutes old takes the
            // identity path.
            var olderThan10m = hasHash && (DateTime.UtcNow - (cacheBefore?.LastCheckedUtc ?? DateTime.MinValue)) > TimeSpan.FromMinutes(10);
            UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] Decide auto: HAS_API_KEY={HAS_API_KEY} hasHash={hasHash} olderThan10m={olderThan10m}");

            if (olderThan10m)
            {
                UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] AUTO→ByHash {productId}/{steamId} con cachedHash");
                var res = await RemoteCheckByHashAsync(productId, steamId, cacheBefore.LicenseHash);
                UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] RESP ByHash: ok={res.Ok} error={res.Error} exp={res.ExpUnix}");

                if (res.Ok)
                {
                    // Keeps the cached expiry when the server returns 0, as the sweep timer does.
                    var newExp = res.ExpUnix > 0 ? res.ExpUnix : (cacheBefore?.ExpUnix ?? 0);
                    await SaveVerificationToApi(steamId, productId, null, "ok", newExp, res.ServerIp);
                    player?.Notify("Alsanor", $"Licencia verificada\nProducto: {productId}\nVence en: {PrettyRemain(newExp)}", NotificationManager.Type.Success, 4f);
                    try { AlsanorLicenseHub.RaiseLicenseChanged(productId, steamId, true); } catch { }
                }
                else
                {
                    // Failure stores expiry 0 and unloads. Statuses in the negative set also
                    // trigger purge and token removal inside the save.
                    var status = string.IsNullOrWhiteSpace(res.Error) ? "revoked" : res.Error;
                    await SaveVerificationToApi(steamId, productId, null, status, 0, res.ServerIp);

                    try { AlsanorLicenseHub.RaiseLicenseChanged(productId, steamId, false); } catch { }
                    AlsanorModuleLoader.Unload(productId);

                    if (string.Equals(status, "bound", StringComparison.OrdinalIgnoreCase))
                        player?.Notify("Alsanor", $"Licencia vinculada a otro SteamID\nProducto: {productId}", NotificationManager.Type.Error, 6f);
                    else if (string.Equals(status, "already_used", StringComparison.OrdinalIgnoreCase))
                        player?.Notify("Alsanor", $"La key ya fue usada\nProducto: {productId}", NotificationManager.Type.Error, 6f);
                    else
                        player?.Notify("Alsanor", $"Licencia no válida ({status})\nProducto: {productId}", NotificationManager.Type.Error, 5f);
                }
            }
            else
            {
                // Also reached when a hash exists but was checked within 10 minutes.
                UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] AUTO→ByIdentity {productId}/{steamId} (sin hash en caché)");
                var res = await RemoteCheckByIdentityAsync(productId, steamId);
                UnityEngine.Debug.Log($"[VerifyFlow:{traceId}] RESP ByIdentity: ok={res.Ok} error={res.Error} exp={res.ExpUnix}");

                if (res.Ok)
                {
                    var exp = res.ExpUnix;
                    await SaveVerificationToApi(steamId, productId, null, "ok", exp, res.ServerIp);
                    player?.Notify("Alsanor", $"Licencia verificada\nProducto: {productId}\nVence en: {PrettyRemain(exp)}", NotificationManager.Type.Success, 4f);
                    try { AlsanorLicenseHub.RaiseLicenseChanged(productId, steamId, true); } catch { }
                }
                else
                {
                    // Without an error code the previous cached status is kept, and the cached
                    // expiry is stored again, so a missing server answer does not downgrade the
                    // entry. The notice shows the status as it was before this check.
                    var status = string.IsNullOrWhiteSpace(res.Error) ? (cacheBefore?.LastStatus ?? "none") : res.Error;
                    await SaveVerificationToApi(steamId, productId, null, status, cacheBefore?.ExpUnix ?? 0, res.ServerIp); // No tocar la key en BD
                    UnityEngine.Debug.LogWarning($"[VerifyFlow:{traceId}] NotOk: code={status} exp={(cacheBefore?.ExpUnix ?? 0)}");
                    player?.Notify("Alsanor", $"Licencia no válida\nProducto: {productId}\nEstado: {FmtStatus(cacheBefore?.LastStatus)}\nVence en: {PrettyRemain(cacheBefore?.ExpUnix ?? 0)}", NotificationManager.Type.Info, 6f);
                }
            }
        }
                
        /// <summary>
        /// Posts an "issue_token" request, with null fields sent as empty strings and no HMAC
        /// header. A non-success status or unparseable JSON returns null. A network exception is
        /// not caught here and reaches the caller, which maps it to its own status.
        /// </summary>
        private static async Task<IssueTokenResponse> IssueSigningTokenAsyncHttp(string productId, string steamId, string machineFp, string pubKeyHex, string proofB64)
        {
            var payload = new JObject
            {
                ["action"] = "issue_token",
                ["productId"] = productId,
                ["steamId"] = steamId,
                ["machineFp"] = machineFp ?? "",
                ["pubKeyHex"] = pubKeyHex ?? "",
                ["proof"] = proofB64 ?? ""
            };
            var json = payload.ToString(Formatting.None);

            var req = new HttpRequestMessage(HttpMethod.Post, LICENSE_CHECK_URL)
            {
                Content = new StringContent(json, new UTF8Encoding(false), "application/json")
            };
            req.Headers.TryAddWithoutValidation("X-Alsanor-Internal", "true");

            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode) return null;

            try { return JsonConvert.DeserializeObject<IssueTokenResponse>(body); }
            catch { return null; }
        }

        /// <summary>
        /// Two-stage lookup by server identity. The raw endpoint returns a real expiry, and Ok is
        /// computed locally from it. If that stage gives no found license with a positive expiry,
        /// the /verify endpoint's "any" flag is used instead with a synthetic expiry. Error codes
        /// returned are "error" for failures and "none" when no license exists.
        /// </summary>
        private static async Task<LicenseCheckResult> RemoteCheckByIdentityAsync(string productId, string steamId)
        {
            var id = BriveRioHubPlugin.AlsanorIdentity.TryGetServerPubKeyHex();
            var fp = BriveRioHubPlugin.AlsanorIdentity.TryGetMachineFp();

            string ip = null;
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    ip = wc.DownloadString("https://ip.license-hub.example").Trim();
                }
            }
            catch { }

            // 1) RAW
            try
            {
                // Query parameters are added only for non-empty identity parts, as in
                // InternalAnyActive.
                var url = TELEMETRY_ENDPOINT + "/verify/raw/"
                        + Uri.EscapeDataString(productId)
                        + (string.IsNullOrEmpty(id) ? "" : "?id=" + Uri.EscapeDataString(id))
                        + (string.IsNullOrEmpty(fp) ? "" : "&fp=" + Uri.EscapeDataString(fp))
                        + (string.IsNullOrEmpty(ip) ? "" : "&ip=" + Uri.EscapeDataString(ip));

                var resp = await _http.GetAsync(url).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                {
                    var jo = JObject.Parse(body);
                    var ok = (bool)(jo["ok"] ?? false);
                    if (ok)
                    {
                        var found = (bool)(jo["found"] ?? false);
                        var expUnix = (long)(jo["expUnix"] ?? 0);
                        var sip = (string)(jo["serverIp"]);

                        // Found with a past expiry returns Ok=false and Error=null, so the caller
                        // keeps the cached status. Not found, or expiry 0, falls through to the
                        // second stage.
                        if (found && expUnix > 0)
                        {
                            var now = DateTimeOffset.UtcNow;
                            var exp = DateTimeOffset.FromUnixTimeSeconds(expUnix);
                            return new LicenseCheckResult
                            {
                                Ok = exp.UtcDateTime > now.UtcDateTime,
                                ExpUnix = expUnix,
                                Error = null,
                                ServerIp = sip
                            };
                        }
                    }
                }
            }
            catch { /* seguir al siguiente intento */ }

            // 2) KV
            try
            {
                // The second stage runs when the raw call failed, threw, or returned no usable
                // license.
                var url = TELEMETRY_ENDPOINT + "/verify/"
                        + Uri.EscapeDataString(productId)
                        + (string.IsNullOrEmpty(id) ? "" : "?id=" + Uri.EscapeDataString(id))
                        + (string.IsNullOrEmpty(fp) ? "" : "&fp=" + Uri.EscapeDataString(fp))
                        + (string.IsNullOrEmpty(ip) ? "" : "&ip=" + Uri.EscapeDataString(ip));

                var resp = await _http.GetAsync(url).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return new LicenseCheckResult { Ok = false, Error = "error" };

                var jo = JObject.Parse(body);
                var ok = (bool)(jo["ok"] ?? false);
                if (!ok) return new LicenseCheckResult { Ok = false, Error = "error" };

                var any = (bool)(jo["any"] ?? false);
                var sip = (string)(jo["serverIp"]);

                if (any)
                {
                    // Nota: no hay expDate en /verify, simulamos un “bridge” por grace window local
                    int graceHours = 24;
                    try
                    {
                        // Grace hours come from ALSANOR_BW_GRACE_HOURS when it holds an integer
                        // from 1 to 240. For example, "48" gives 48 hours, while "500" or "abc"
                        // keep the default 24.
                        var env = Environment.GetEnvironmentVariable("ALSANOR_BW_GRACE_HOURS");
                        if (!string.IsNullOrWhiteSpace(env) && int.TryParse(env, out var h) && h > 0 && h <= 240) graceHours = h;
                    }
                    catch { }
                    // The synthetic expiry is now plus the grace hours, so a later check has to
                    // renew it before it runs out.
                    var exp = DateTimeOffset.UtcNow.AddHours(graceHours).ToUnixTimeSeconds();
                    return new LicenseCheckResult { Ok = true, ExpUnix = exp, Error = null, ServerIp = sip };
                }

                // The server answered but reports no license. This is distinct from "error", which
                // covers transport and parse failures.
                return new LicenseCheckResult { Ok = false, Error = "none" };
            }
            catch
            {
                return new LicenseCheckResult { Ok = false, Error = "error" };
            }
        }

        /// <summary>
        /// Signs a canonical body holding the lowercased hash and identity, obtains a signing
        /// token, and posts the body with an HMAC header. A failed token, a non-success HTTP status
        /// or an empty token map to "error". Any other exception, including key loading or a
        /// network error during the token request, maps to "missing_pubkey".
        /// </summary>
        private static async Task<LicenseCheckResult> RemoteCheckByHashAsync(string productId, string steamId, string licenseHash)
        {
            string machineFp = null, pubHex = null;
            byte[] signature = null;

            try
            {
                var kp = Alsanor.Security.AlsanorMachineSigner.LoadOrCreateKeys();
                pubHex = Alsanor.Security.AlsanorMachineSigner.BytesToHex(kp.PublicKey);
                machineFp = Alsanor.Security.AlsanorMachineSigner.ComputeMachineFp();

                // The hash is lowercased before signing, so differently-cased copies of the same
                // hash produce the same signed body.
                var basePayload = new
                {
                    productId = productId,
                    steamId = steamId,
                    licenseHash = (licenseHash ?? "").ToLowerInvariant(),
                    machineFp = machineFp,
                    pubKeyHex = pubHex
                };

                var bodyJson = Alsanor.Security.AlsanorMachineSigner.SerializeCanonical(basePayload);
                signature = Alsanor.Security.AlsanorMachineSigner.SignBody(Encoding.UTF8.GetBytes(bodyJson), kp.PrivateKey, signSha256: true);

                var full = JObject.Parse(bodyJson);
                // A null signature becomes an empty byte array, and its Base64 form is "".
                full["proof"] = Convert.ToBase64String(signature ?? Array.Empty<byte>());
                var send = full.ToString(Formatting.None);

                string token;
                try
                {
                    // The token is requested with the same proof that is embedded in the body.
                    var dto = await IssueSigningTokenAsyncHttp(productId, steamId, machineFp, pubHex, Convert.ToBase64String(signature ?? Array.Empty<byte>())).ConfigureAwait(false);
                    if (dto == null || string.IsNullOrEmpty(dto.Token))
                        return new LicenseCheckResult { Ok = false, Error = "error" };

                    token = dto.Token;
                    var exp = DateTimeOffset.FromUnixTimeSeconds(dto.ExpiresUnix).UtcDateTime;
                    lock (_lock) { _signingTokens[(steamId, productId)] = (token, exp); }
                }
                catch
                {
                    return new LicenseCheckResult { Ok = false, Error = "missing_pubkey" };
                }

                // The HMAC is taken over the final string including the proof, matching the body
                // sent below.
                var sigHmac = ComputeHmacSha256Base64WithToken(send, token);

                var req = new HttpRequestMessage(HttpMethod.Post, LICENSE_CHECK_URL)
                {
                    Content = new StringContent(send, new UTF8Encoding(false), "application/json")
                };
                req.Headers.TryAddWithoutValidation("X-Alsanor-Internal", "true");
                req.Headers.TryAddWithoutValidation("X-Alsanor-Token", sigHmac);

                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                    return new LicenseCheckResult { Ok = false, Error = "error" };

                // The server's JSON is returned as is. An empty body becomes a default result with
                // Ok=false and no error.
                return JsonConvert.DeserializeObject<LicenseCheckResult>(body) ?? new LicenseCheckResult();
            }
            catch
            {
                return new LicenseCheckResult { Ok = false, Error = "missing_pubkey" };
            }
        }

        // ========== PRODUCTO ☆ 
        private static Product GetProduct(string productId)
        {
            // 1) Registrados en MEMORIA (interno)
            lock (_lock)
            {
                // Runtime registrations win over every remote source, even when the API holds
                // different details for the same id.
                if (_runtimeCatalog.TryGetValue(productId, out var inmem))
                    return inmem; // ← gana sobre todo
            }

            // 2) Autenticado
            if (HAS_API_KEY && _api != null)
            {
                try
                {
                    var prod = _api.GetProductsAsync().GetAwaiter().GetResult()
                        .FirstOrDefault(x => string.Equals(x.ProductId, productId, StringComparison.OrdinalIgnoreCase));
                    if (prod != null)
                    {
                        // Copies the API product fields, keeping the server's display name and
                        // webhook flag.
                        return new Product
                        {
                            productId = prod.ProductId,
                            displayName = prod.DisplayName,
                            description = prod.Description,
                            optionalWebhook = prod.OptionalWebhook
                        };
                    }
                }
                catch { }
            }

            // 3) Público (último recurso)
            EnsurePublicCatalogCache();
            // A product known only from the public id set gets a minimal entry: its id as name, no
            // description, and no webhook option.
            lock (_lock)
            {
                if (_publicCatalogIds.Contains(productId))
                    return new Product { productId = productId, displayName = productId, description = "", optionalWebhook = false };
            }

            return null;
        }

        /// <summary>
        /// Metadata exists only through the authenticated API, so local-only mode always returns
        /// null and the module loaders get a null EntryType.
        /// </summary>
        private static ProductMeta GetProductMeta(string productId)
        {
            if (!HAS_API_KEY || _api == null) return null;
            try
            {
                var p = _api.GetProductsAsync().GetAwaiter().GetResult()
                        .FirstOrDefault(x => string.Equals(x.ProductId, productId, StringComparison.OrdinalIgnoreCase));
                if (p == null) return null;

                // Null Assembly and EntryType become "", and MinServerVersion defaults to "1.0.0".
                // EnsureModuleScaffold then replaces the blanks with its own defaults.
                return new ProductMeta
                {
                    ProductId = p.ProductId,
                    DisplayName = p.DisplayName,
                    Description = p.Description,
                    Assembly = p.Assembly ?? "",
                    EntryType = p.EntryType ?? "",
                    MinServerVersion = p.MinServerVersion ?? "1.0.0",
                    CurrentVersion = p.CurrentVersion,
                    CurrentSha256 = p.CurrentSha256
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a status event with server and hardware details and posts it. The HMAC header is
        /// added only when a signing token was obtained, while the version header is always sent.
        /// All errors are swallowed, so callers may discard the task.
        /// </summary>
        private static async Task TelemetrySend(string productId, string status, long expUnix, Player player)
        {
            try
            {
                // Identifica servidor por KeyPair local
                string machineFp = null, pubKeyHex = null;
                try
                {
                    // Key or fingerprint failures leave both values null, which also stops the
                    // token request below.
                    var kp = Alsanor.Security.AlsanorMachineSigner.LoadOrCreateKeys();
                    pubKeyHex = Alsanor.Security.AlsanorMachineSigner.BytesToHex(kp.PublicKey);
                    machineFp = Alsanor.Security.AlsanorMachineSigner.ComputeMachineFp();
                }
                catch { }

                // Servidor Nova API (igual que en otras partes del plugin)
                string novaServerName = null, novaServerListName = null; int novaServerPort = 0, novaSteamPort = 0;
                // Same server-detail fallbacks as VerifyInternal.
                try
                {
                    novaServerName = Nova.serverInfo?.serverName ?? Application.productName;
                    novaServerListName = Nova.serverInfo?.serverListName ?? "";
                    novaServerPort = Nova.serverInfo?.serverPort ?? 0;
                    novaSteamPort = Nova.serverInfo?.steamPort ?? 0;
                }
                catch { }

                // Evento para panel
                var evn = new
                {
                    productId,
                    status,
                    expUnix,
                    remaining = PrettyRemain(expUnix),
                    remainingDays = Math.Max(0, expUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                    pluginVersion = (typeof(BriveRioHubPlugin)).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                    steamId = player?.steamId.ToString(),
                    // Info enriquecida para telemetría
                    serverName = Application.productName,
                    serverVersion = Application.version,
                    osName = SystemInfo.operatingSystem,
                    cpuName = SystemInfo.processorType,
                    gpuName = SystemInfo.graphicsDeviceName,
                    ts = DateTime.UtcNow,
                    machineFp = machineFp,
                    pubKeyHex = pubKeyHex,
                    novaServerName = novaServerName,
                    novaServerListName = novaServerListName,
                    novaServerPort = novaServerPort,
                    novaSteamPort = novaSteamPort
                };

                // The event's remainingDays field holds seconds left, clamped at 0. For example,
                // two days left gives 172800.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(evn);

                // Token HMAC (emitido con clave)
                string token = null;
                try
                {                                       
                    // A token is requested only when product, steamId, fingerprint and public key
                    // are all non-blank. Events with no player carry no steamId and are sent
                    // unsigned.
                    if (!string.IsNullOrWhiteSpace(productId) &&
                        !string.IsNullOrWhiteSpace(evn.steamId) &&
                        !string.IsNullOrWhiteSpace(machineFp) &&
                        !string.IsNullOrWhiteSpace(pubKeyHex))
                    {
                        // Requested with an empty proof, unlike the verification paths.
                        var dto = await IssueSigningTokenAsyncHttp(productId, evn.steamId, machineFp, pubKeyHex, "").ConfigureAwait(false);
                        if (dto != null && !string.IsNullOrEmpty(dto.Token))
                        {
                            token = dto.Token;
                            var exp = DateTimeOffset.FromUnixTimeSeconds(dto.ExpiresUnix).UtcDateTime;
                            lock (_lock)
                            {
                                _signingTokens[(evn.steamId, productId)] = (token, exp);
                            }
                        }
                    }
                }
                catch { }
                              
                var req = new HttpRequestMessage(HttpMethod.Post, TELEMETRY_ENDPOINT)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                if (!string.IsNullOrEmpty(token))
                {
                    // The HMAC is computed over the same JSON string used as the request body.
                    var sig = ComputeHmacSha256Base64WithToken(json, token);
                    req.Headers.TryAddWithoutValidation("X-Alsanor-Token", sig);
                }
                req.Headers.TryAddWithoutValidation("X-Alsanor-Version", evn.pluginVersion);

                await _http.SendAsync(req).ConfigureAwait(false);
            }
            catch { /* silencioso */ }
        }

        // ========== ESTADO CONSOLA ==========
        private static string CanonicalizeKey(string key)
        {
            // Keeps ASCII letters and digits only, and uppercases a–z by subtracting 32. For
            // example, "ab-12 cd" becomes "AB12CD". Non-ASCII letters are dropped, and null or
            // empty gives "".
            if (string.IsNullOrEmpty(key)) return "";
            var sb = new StringBuilder(key.Length);
            foreach (var ch0 in key) // guiones, espacios y no alfanuméricos salen
            {
                char ch = ch0;
                if (ch >= 'A' && ch <= 'Z') sb.Append(ch);
                else if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= 'a' && ch <= 'z') sb.Append((char)(ch - 32));
            }
            return sb.ToString();
        }
        /// <summary>
        /// A DateTime of kind Utc passes through unchanged. Unspecified or Local values are
        /// converted from local time first.
        /// </summary>
        private static string PrettyUtc(DateTime dt) => dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
}
