/*
 * Sends signed license activation events to a remote backend, and gates server and player access
 * on licensing hooks found by reflection. SendTelemetryAsync gathers server and machine details
 * and serializes them canonically. It signs the SHA-256 of that text with the Ed25519 key loaded
 * once at class initialization, adds the signature as a proof field and posts it.
 * StartLicenseWatchdog polls ServerLicensed on a background task and counts consecutive failures
 * in shared static state. At a threshold it purges the product's plugin binaries, then runs a
 * caller-supplied stop action or exits the process. Chat-command helpers wrap handlers so that
 * handler exceptions are logged instead of reaching the game, and unlicensed players are turned
 * away before the inner code runs.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;
using SChatCommand = Life.Network.SChatCommand;
using UIPanel = Life.UI.UIPanel;
using NotifType = Life.NotificationManager.Type;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json; // JsonConvert.SerializeObject
using Environment = System.Environment;
using Alsanor.Security;
using BriveRio;
using System.Threading;

namespace Alsanor.SDK
{
    public static partial class AlsanorSdk
    {
        // Endpoint unique d'activation (POST JSON)
        private const string TELEMETRY_ENDPOINT = "https://modules.licensing.example/activation.php";

        // ANSI colors pour la console Nova
        private static readonly string AnsiReset   = AnsiResetCode();
        /// <summary>
        /// The colour codes are computed once at type initialization and are read only by
        /// PrintBannerWithServerInfo, which puts the reset code after each coloured span.
        /// </summary>
        private static readonly string AnsiCyan    = AnsiCyanCode();
        private static readonly string AnsiMagenta = AnsiMagentaCode();
        private static readonly string AnsiGreen   = AnsiGreenCode();
        private static readonly string AnsiYellow  = AnsiYellowCode();
        private static readonly string AnsiRed     = AnsiRedCode();
        // --- Watchdog state ---
        private static int _wdFailures = 0;
        /// <summary>
        /// _wdFailures counts consecutive failed checks and returns to 0 on a success. _wdRunning
        /// makes the watchdog one-shot per process: it is set before the task starts and is never
        /// cleared, even after the loop breaks, so later calls do nothing.
        /// </summary>
        private static bool _wdRunning = false;

        // ---------- HTTP (timeout dur pour ne pas bloquer le serveur) ----------
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // ---------- Machine key & fingerprint (pour /activation) ----------
        private static readonly AlsanorMachineSigner.KeyPair _keys = AlsanorMachineSigner.LoadOrCreateKeys();
        /// <summary>
        /// Static readonly fields in one file initialize in textual order, so _keys is already
        /// loaded when this converts its 32-byte public key into 64 lowercase hex characters;
        /// moving _keys below this line would leave it null here.
        /// </summary>
        private static readonly string _pubKeyHex = AlsanorMachineSigner.BytesToHex(_keys.PublicKey);
        /// <summary>
        /// Computed once per process: a hex SHA-256 over machine name, OS version and first IPv4,
        /// or a random value when that computation throws, in which case it changes on every
        /// restart.
        /// </summary>
        private static readonly string _machineFp = AlsanorMachineSigner.ComputeMachineFp();

        // ---------- Petits helpers privés ----------
        private static string TrimOrNull(string s, int max)
        {
            // Null, empty and whitespace-only input become null, so the JSON carries null rather
            // than a blank string. Longer text is cut to max characters: a 200-character product
            // name with max 128 keeps its first 128.
            if (string.IsNullOrWhiteSpace(s)) return null;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Coarse countdown from an absolute Unix expiry: 93,784 seconds ahead gives 1 day plus 2
        /// hours with minutes dropped, 3,900 seconds gives 1 hour plus 5 minutes, and 59 seconds
        /// gives 0 minutes.
        /// </summary>
        private static string BuildRemainHuman(long expUnix)
        {
            // A zero or negative expiry means unknown, which is reported differently from an
            // expiry already in the past.
            if (expUnix <= 0) return UnknownText();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long diff = expUnix - now;
            if (diff <= 0) return ExpiredText();

            var t = TimeSpan.FromSeconds(diff);
            if (t.TotalDays >= 1) return Math.Floor(t.TotalDays) + DaysSuffix() + t.Hours + HoursAfterDaysSuffix();
            if (t.TotalHours >= 1) return Math.Floor(t.TotalHours) + HoursSuffix() + t.Minutes + MinutesSuffix();
            return t.Minutes + MinutesSuffix();
        }

        /// <summary>
        /// Numeric counterpart of BuildRemainHuman: -1 for an unknown expiry, clamped to 0 once the
        /// expiry has passed, otherwise the exact number of seconds left.
        /// </summary>
        private static long BuildRemainSeconds(long expUnix)
        {
            if (expUnix <= 0) return -1;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long diff = expUnix - now;
            return diff < 0 ? 0 : diff;
        }

        /// <summary>Evènement d'activation envoyé au backend (payload signé).</summary>
        private class ActivationEventNoProof
        {
            /// <summary>
            /// JToken.FromObject serializes these public fields under their own names, and
            /// SerializeCanonical then sorts them ordinally. Renaming, adding or removing a field
            /// therefore changes the signed bytes that a verifier has to rebuild.
            /// </summary>
            public string productId;
            public string status;
            public long   expUnix;       // 0 si inconnu/non trouvé
            public string remainHuman;
            public long   remainSeconds; // secondes restantes, ou -1 si inconnu

            public string serverName;
            public string serverVersion;

            public string machineName;
            public string os;
            public string cpu;
            public string gpu;

            public string pluginVersion;
            public string steamId;
            public string licenseMasked;

            // Crypto
            public string pubKeyHex;
            public string machineFp;

            // Le proof est ajouté après coup
        }

        /// <summary>
        /// Construit le JSON canonique, le signe en Ed25519 et POST vers le backend.
        /// Ne lance pas d'exception vers le jeu.
        /// </summary>
        private static async Task SendTelemetryAsync(string productId, string status, long expUnix)
        {
            // A single try covers data collection, signing and the POST, so any failure, including
            // the five-second timeout, ends the call quietly. The response is awaited but never
            // read.
            try
            {
                // 1. Corps minimal initial
                var evn = new ActivationEventNoProof
                {
                    productId    = productId,
                    status       = status ?? UnknownText(),
                    expUnix      = expUnix,
                    remainHuman  = BuildRemainHuman(expUnix),
                    remainSeconds = BuildRemainSeconds(expUnix),

                    serverName    = TrimOrNull(UnityEngine.Application.productName, 128),
                    serverVersion = TrimOrNull(UnityEngine.Application.version, 64),

                    machineName = SafeMachineName(),
                    os          = UnityEngine.SystemInfo.operatingSystem,
                    cpu         = UnityEngine.SystemInfo.processorType,
                    gpu         = UnityEngine.SystemInfo.graphicsDeviceName,

                    pluginVersion = PluginVersion(),
                    steamId       = DefaultSteamId(),
                    licenseMasked = UnknownText(),

                    // Crypto
                    pubKeyHex = _pubKeyHex,
                    machineFp = _machineFp
                };

                // 2. JSON canonique + signature
                string canonicalJson = AlsanorMachineSigner.SerializeCanonical(evn);

                // Passing true means the signature covers SHA-256 of the UTF-8 canonical JSON, not
                // the raw text. It uses the 64-byte expanded private key and yields 64 bytes,
                // which become 88 base64 characters.
                byte[] sig = AlsanorMachineSigner.SignBody(
                    Encoding.UTF8.GetBytes(canonicalJson),
                    _keys.PrivateKey,
                    true
                );

                string proofB64 = Convert.ToBase64String(sig);

                // 3. On ajoute le champ proof
                var payload = JObject.Parse(canonicalJson);
                // The proof is added after signing, so it is not part of the signed content; a
                // verifier has to remove it and re-canonicalize the rest before checking. Parsing
                // keeps the sorted key order and places the proof last.
                payload[ProofFieldName()] = proofB64;

                // 4. POST
                using (var req = new HttpRequestMessage(HttpMethod.Post, TELEMETRY_ENDPOINT))
                {
                    // The JSON is sent compact, without indentation, with the remaining keys in
                    // the same order they were signed in.
                    req.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, JsonMediaType());
                    // TryAddWithoutValidation skips header-value checks, and a null plugin version
                    // falls back to a placeholder so the header is always present.
                    req.Headers.TryAddWithoutValidation(PluginVersionHeader(), evn.pluginVersion ?? UnknownValue());

                    // The HttpClient timeout throws on a slow backend, and the outer catch
                    // swallows that. ConfigureAwait(false) keeps the continuation off any game
                    // synchronization context.
                    await _http.SendAsync(req).ConfigureAwait(false);
                }
            }
            catch
            {
                // Silencieux en prod
            }
        }

        /// <summary>
        /// Environment.MachineName can throw when the name cannot be read; the fallback keeps the
        /// telemetry object buildable.
        /// </summary>
        private static string SafeMachineName()
        {
            try { return Environment.MachineName; }
            catch { return UnknownValue(); }
        }

        // ---------- WATCHDOG LICENCE A CHAUD ----------
        /// <summary>
        /// Lance un watchdog en tâche de fond :
        /// - toutes les 'periodSeconds' secondes (min 5), relit la licence via ServerLicensed(productId)
        /// - 1er échec -> log
        /// - 2e échec (par défaut) -> purge du plugin puis arrêt du serveur
        /// </summary>
        public static void StartLicenseWatchdog(
            string productId,
            int periodSeconds = 60,
            int restartThreshold = 2,
            Action restartAction = null
        )
        {
            // Guards against starting a second loop. The check and the set are separate steps, so
            // concurrent first calls are not excluded.
            if (_wdRunning) return;
            _wdRunning = true;

            // Fire-and-forget: the method returns at once and the loop runs on the thread pool
            // until it breaks.
            Task.Run(async () =>
            {
                // Starts as true, so a first check that succeeds sends no recovery event.
                bool lastOk = true;

                while (true)
                {
                    try
                    {
                        string msg;
                        bool ok = ServerLicensed(productId, out msg); // wrapper -> ShouldServerRun

                        // Télémétrie de transition (fail -> ok)
                        if (ok)
                        {
                            // Recovery telemetry goes out only on a fail-to-ok transition, when
                            // the previous iteration failed.
                            if (!lastOk && _wdFailures > 0)
                            {
                                try { await SendTelemetryAsync(productId, WatchdogRecoveredStatus(), 0).ConfigureAwait(false); } catch { }
                            }
                            _wdFailures = 0;
                            lastOk = true;
                        }
                        else
                        {
                            // With the default threshold of 2, the first failure logs and sends a
                            // failed status, and the second reaches the stop branch. A success in
                            // between resets the count.
                            _wdFailures++;
                            lastOk = false;

                            // Log console Nova
                            Console.WriteLine(WatchdogFailPrefix() + productId + WatchdogFailMiddle() + _wdFailures + WatchdogFailSuffix());

                            try { await SendTelemetryAsync(productId, WatchdogFailedStatus(), 0).ConfigureAwait(false); } catch { }

                            // A threshold of 1 or less stops on the very first failure, because
                            // the counter is already at least 1 here.
                            if (_wdFailures >= restartThreshold)
                            {
                                Console.WriteLine(WatchdogStopPrefix() + productId + WatchdogStopMiddle() + restartThreshold + WatchdogStopSuffix());
                                Console.WriteLine(WatchdogSeparatorLine());
                                Console.WriteLine(WatchdogStopNotice());
                                Console.WriteLine(WatchdogSeparatorLine());

                                try { await SendTelemetryAsync(productId, WatchdogStoppedStatus(), 0).ConfigureAwait(false); } catch { }

                                // 1) Purge immédiate des DLLs du plugin
                                try
                                {
                                    string purgeLog;
                                    // Purges the binaries for this productId. A count of 0 adds an
                                    // extra notice, and a throw is logged so that the stop still
                                    // goes ahead.
                                    int removed = AlsanorModuleLoader.SafePurgePluginBinaries(productId, out purgeLog, false);
                                    Console.WriteLine(purgeLog);
                                    if (removed == 0)
                                        Console.WriteLine(PurgeNothingRemovedText());
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(PurgeErrorPrefix() + ex.Message);
                                }

                                // 2) Tentative d'arrêt doux si un delegate est fourni
                                if (restartAction != null)
                                {
                                    // The loop ends after the stop action whether or not it threw.
                                    // In that case this code never calls Environment.Exit.
                                    try { restartAction(); } catch { }
                                    break;
                                }

                                // 3) Sinon : kill du process
                                try { Environment.Exit(101); } catch { }
                                // Environment.Exit normally does not return; the break only
                                // matters if Exit throws, and it keeps the loop from checking
                                // again.
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown inside one iteration are logged and the loop goes on
                        // to the delay; they do not add to _wdFailures.
                        Console.WriteLine(WatchdogErrorPrefix() + ex.Message);
                    }

                    try
                    {
                        // The period is clamped to at least 5 seconds: 2 waits 5 seconds and 60
                        // waits 60. A cancelled or failing delay is ignored and the next check
                        // starts.
                        await Task.Delay(Math.Max(5, periodSeconds) * 1000).ConfigureAwait(false);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Wrapper "licence active ?" basé sur le delegate ShouldServerRun exposé
        /// par l'API de licence (lu par reflection).
        /// </summary>
        public static bool ServerLicensed(string productId, out string message)
        {
            // Fails closed: a missing type, missing field, wrong delegate type, throwing delegate
            // or any other exception returns false, with a message saying which case occurred.
            try
            {
                // On travaille toujours via le nom de l'assembly de l'API Alsanor existante
                var defAsmName = typeof(IModule).Assembly.GetName().Name;
                // Appends the name of the assembly that defines IModule to a type-name prefix, so
                // the lookup targets that assembly; false makes a missing type return null instead
                // of throwing.
                var t = Type.GetType(LicensingTypePrefix() + defAsmName, false);

                var f = (t != null)
                    ? t.GetField(ShouldServerRunFieldName(), BindingFlags.Public | BindingFlags.Static)
                    : null;

                // The field must be public static and hold a Func<string, bool>. Any other
                // delegate type makes the cast null and is treated as no hook.
                var del = (f != null)
                    ? f.GetValue(null) as Func<string, bool>
                    : null;

                if (del != null)
                {
                    bool allowed = false;
                    try
                    {
                        // An exception inside the licensing delegate counts as not licensed rather
                        // than propagating.
                        allowed = del(productId);
                    }
                    catch { allowed = false; }

                    if (allowed)
                    {
                        message = LicensedMessage();
                        return true;
                    }
                    else
                    {
                        message = NotLicensedMessage();
                        return false;
                    }
                }

                // No usable hook found: reported as unlicensed, not as licensed by default.
                message = NoLicensingHookMessage();
                return false;
            }
            catch (Exception ex)
            {
                message = LicenseCheckErrorPrefix() + ex.Message;
                return false;
            }
        }

        // ======================================================================
        // GATE PLAYER (DIRECT + PAS DE COOLDOWN)
        // ======================================================================

        /// <summary>
        /// Retourne true si le serveur est licencié ET si le joueur peut utiliser la commande.
        /// </summary>
        public static bool RequirePlayer(string productId, Life.Network.Player p)
        {
            // Returns the hook's answer only when reflection found and invoked a bool-returning
            // method. Every other outcome, including exceptions, denies the player.
            try
            {
                // BriveRio expose RequirePlayer(string, Player) côté serveur plugin
                // On l'appelle par reflection pour ne pas dépendre d'une autre assembly SDK.
                bool usedReflection = TryRequireViaReflection(productId, p, out bool result);
                if (usedReflection)
                    return result;
            }
            catch
            {
                // ignore
            }

            // Si BriveRio n'implémente pas encore RequirePlayer(...)
            // -> on bloque par sécurité
            return false;
        }

        /// <summary>
        /// The return value says whether the hook answered; result holds its answer and stays false
        /// whenever the return value is false.
        /// </summary>
        private static bool TryRequireViaReflection(string productId, Life.Network.Player p, out bool result)
        {
            result = false;

            try
            {
                // 1) Essaie le type principal du loader, puis le nom de repli
                var t = Type.GetType(LoaderTypeName(), false) ?? Type.GetType(LoaderTypeNameFallback(), false);
                // Neither the main nor the fallback loader type resolved, so there is no answer.
                if (t == null)
                    return false;

                // Signature attendue : public static bool RequirePlayer(string productId, Life.Network.Player player)
                var m = t.GetMethod(
                    RequirePlayerMethodName(),
                    BindingFlags.Public | BindingFlags.Static,
                    binder: null,
                    types: new[] { typeof(string), typeof(Life.Network.Player) },
                    modifiers: null
                );

                // Requires an exact (string, Player) public static overload; other signatures are
                // not considered.
                if (m == null)
                    return false;

                // Exceptions from the target are wrapped in TargetInvocationException by Invoke
                // and reach the catch below, which reports no answer.
                var ret = m.Invoke(null, new object[] { productId, p });
                // A null or non-bool return is treated as no answer rather than as a denial value.
                if (ret is bool b)
                {
                    result = b;
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The serverLicensed argument is only a starting value; a fresh ServerLicensed check
        /// replaces it whenever that call returns.
        /// </summary>
        public static void PrintBannerWithServerInfo(
            string productId,
            bool   serverLicensed,
            string extraLineIfAny)
        {
            string R = AnsiReset, C = AnsiCyan, M = AnsiMagenta, G = AnsiGreen, Y = AnsiYellow, RD = AnsiRed;

            // Valeurs par défaut
            bool    finalLicensed = serverLicensed;
            long    expUnix       = 0;
            bool    foundServer   = false;

            // Essaye la DLL core (licence + données serveur éventuelles)
            try { finalLicensed = ServerLicensed(productId, out _); } catch { /* ignore */ }

            try
            {
                // The branch is empty because only the out values matter. The helper sets them to
                // 0 and false before anything can fail, so a failed lookup reads as not found.
                if (TryGetServerSummaryViaReflection(productId, out expUnix, out foundServer))
                {
                    // rien ici, on utilise expUnix / foundServer après
                }
            }
            catch { /* ignore */ }

            // A 74-character '=' rule frames the banner at the top and bottom.
            string line      = new string('=', 74);
            string statusNow = finalLicensed ? G + productId + LicensedSuffix() + R
                                             : RD + productId + NotLicensedSuffix() + R;
            // Three cases: server found with a positive expiry shows the UTC date plus the
            // remaining time; found without an expiry shows unknown; not found shows the not-found
            // text.
            string expiryLine =
                (foundServer && expUnix > 0)
                    ? ExpiryPrefix() + UtcDate(expUnix) + ExpiryMiddle() + PrettyRemain(expUnix) + ExpirySuffix()
                    : (foundServer ? ExpiryUnknownText() : ServerNotFoundText());

            Console.WriteLine($"{M}{line}{R}");
            Console.WriteLine($"{C}{BannerLine1()}{R}");

            Console.WriteLine($"{C}{BannerLine2()}{R}");
            Console.WriteLine($"{C}{BannerLine3()}{R}");
            Console.WriteLine($"{C}{BannerLine4()}{R}");
            Console.WriteLine($"{C}{BannerLine5()}{R}");

            Console.WriteLine($"{Spacer()}{statusNow}");
            Console.WriteLine($"{Y}{StatusHeader()}{R}");
            Console.WriteLine($"{Spacer()}{(finalLicensed ? G : RD)}{StatusLabel()}{(finalLicensed ? StatusActiveText() : StatusInactiveText())}{R}");
            Console.WriteLine($"{Spacer()}{Y}{ExpiryLabel()}{expiryLine}{R}");
            // Blank or whitespace-only extra text is skipped, so no empty yellow line is printed.
            if (!string.IsNullOrWhiteSpace(extraLineIfAny))
                Console.WriteLine($"{Y}{Spacer()}{extraLineIfAny}{R}");

            Console.WriteLine($"{M}{line}{R}");
        }

        /// <summary>
        /// Reflection sur AlsanorModuleLoader.GetLicenseServerSummary(productId)
        /// (C'est volontairement tolérant : si la fonction n’existe pas on ne crashe pas.)
        /// </summary>
        private static bool TryGetServerSummaryViaReflection(string productId, out long expUnix, out bool found)
        {
            // Outputs are set before the try, so every false return leaves expUnix at 0 and found
            // at false.
            expUnix = 0;
            found = false;

            try
            {
                var t = Type.GetType(LoaderTypeName(), false) ?? Type.GetType(LoaderTypeNameFallback(), false);
                if (t == null) return false;

                // Lookup is by name only, and the call below passes one argument. Overloads raise
                // AmbiguousMatchException, and a different parameter count throws on invoke; both
                // end in the catch.
                var mi = t.GetMethod(SummaryMethodName(), BindingFlags.Public | BindingFlags.Static);
                if (mi == null) return false;

                var obj = mi.Invoke(null, new object[] { productId });
                if (obj == null) return false;

                // objet { expUnix: long, found: bool } (type anonyme ou record)
                var ty = obj.GetType();
                // Reads the result by property name, so any type that exposes both names works,
                // whether anonymous or not. Values held in fields instead of properties give null
                // here and a false result.
                var pExp = ty.GetProperty(ExpUnixPropertyName());
                var pFound = ty.GetProperty(FoundPropertyName());
                if (pExp == null || pFound == null) return false;

                // Convert accepts any convertible value, such as an int or a numeric string; a
                // non-convertible value throws and returns false.
                expUnix = Convert.ToInt64(pExp.GetValue(obj));
                found   = Convert.ToBoolean(pFound.GetValue(obj));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same rounding as BuildRemainHuman: whole days plus hours, or whole hours plus minutes,
        /// or minutes alone, with unknown and expired handled first.
        /// </summary>
        private static string PrettyRemain(long expUnix)
        {
            if (expUnix <= 0) return UnknownText();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long diff = expUnix - now;
            if (diff <= 0) return ExpiredText();

            var t = TimeSpan.FromSeconds(diff);
            if (t.TotalDays >= 1) return Math.Floor(t.TotalDays) + DaysSuffix() + t.Hours + HoursAfterDaysSuffix();
            if (t.TotalHours >= 1) return Math.Floor(t.TotalHours) + HoursSuffix() + t.Minutes + MinutesSuffix();
            return t.Minutes + MinutesSuffix();
        }

        /// <summary>
        /// Values too large for DateTimeOffset, beyond the year 9999, make FromUnixTimeSeconds
        /// throw; that is caught and shown as unknown.
        /// </summary>
        private static string UtcDate(long expUnix)
        {
            if (expUnix <= 0) return UnknownText();
            try
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
                return dt.ToString(DateFormat());
            }
            catch { return UnknownText(); }
        }

        /// <summary>
        /// Enregistre une commande Nova avec gestion des exceptions et logs propres.
        /// Utilise strictement la signature existante du SDK : (cmd, desc, usage, action).
        /// Usage recommandé : passer par WithPlayerLicense(...) pour appliquer le gate licence.
        /// </summary>
        public static void RegisterChatCommandSafe(
            string command,
            string description,
            string usage,
            Action<Life.Network.Player, string[]> handler)
        {
            // Registration errors are caught here, and handler errors inside the callback, so
            // neither reaches the caller or the game.
            try
            {
                new Life.Network.SChatCommand(
                    command,
                    description,
                    usage,
                    (Life.Network.Player p, string[] args) =>
                    {
                        try
                        {
                            // A null handler makes the command a no-op. A thrown exception is
                            // logged with its full stack trace, and the player gets a four-second
                            // error notification.
                            handler?.Invoke(p, args);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(CommandErrorPrefix() + command + ErrorSeparator() + ex);
                            try
                            {
                                p?.Notify(CommandErrorTitle(), CommandErrorMessage(), Life.NotificationManager.Type.Error, 4f);
                            }
                            catch { /* ignore */ }
                        }
                    }
                ).Register();
            }
            catch (Exception ex)
            {
                var s = ex.ToString();
                // Detects a duplicate registration by finding a marker in the exception text,
                // ignoring case; any other failure is logged as a real error with the full
                // exception.
                if (s.IndexOf(AlreadyRegisteredMarker(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Déjà enregistrée → log discret
                    Console.WriteLine(AlreadyRegisteredPrefix() + command + AlreadyRegisteredSuffix());
                }
                else
                {
                    // Vraie erreur d'enregistrement
                    Console.WriteLine(RegisterErrorPrefix() + command + ErrorSeparator() + s);
                }
            }
        }

        /// <summary>
        /// Wrapper simple pour exiger la licence *par joueur* avant d'exécuter le code.
        /// </summary>
        public static Action<Life.Network.Player, string[]> WithPlayerLicense(string productId, Action<Life.Network.Player, string[]> inner)
        {
            // The license check runs on every invocation, with no caching. A null player or a
            // refused check drops the call without any notice to the player.
            return (Life.Network.Player p, string[] args) =>
            {
                if (p == null) return;
                if (!RequirePlayer(productId, p)) return;
                inner?.Invoke(p, args);
            };
        }

        /// <summary>
        /// Panel de test commun (joueur, SteamID).
        /// </summary>
        public static void ShowTestPanel(Life.Network.Player p, string title, string moduleName)
        {
            try
            {
                // Missing account or character data falls back to placeholder text instead of
                // throwing.
                string steamID   = p?.account != null   ? p.account.steamId : UnknownValue();
                string playerNom = p?.character != null ? p.character.Firstname + Spacer() + p.character.Lastname : UnknownPlayerName();

                var ui = new UIPanel(title, UIPanel.PanelType.Text);
                ui.SetTitle(TestPanelTitlePrefix() + moduleName + TestPanelTitleSuffix());
                ui.SetText(
                    TestPanelPlayerLabel() + playerNom + TestPanelSteamIdLabel() + steamID + TestPanelTextEnd()
                );
                // The callback closes the panel instance it receives; errors while closing are
                // ignored.
                ui.AddButton(CloseButtonText(), ui2 =>
                {
                    try { p.ClosePanel(ui2); } catch { }
                });
                // With a null player, this is the first line that throws. The catch logs the
                // error, and the null-conditional Notify then does nothing.
                p.ShowPanelUI(ui);
            }
            catch (Exception ex)
            {
                Console.WriteLine(TestPanelErrorPrefix() + ex);
                try { p?.Notify(TestPanelErrorTitle(), TestPanelErrorMessage(), Life.NotificationManager.Type.Error, 4f); } catch { }
            }
        }

        /// <summary>Petit toast standard.</summary>
        public static void NotifyPong(Life.Network.Player p, string title)
        {
            // Any exception, including one from a null player, is swallowed, so a failed toast
            // never interrupts the caller.
            try { p.Notify(title, PongMessage(), Life.NotificationManager.Type.Success, 4f); } catch { }
        }
    }
}
