using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
// ChaosLabs Chaos.NaCl (pas Ed25519.Net)
using Chaos.NaCl;

namespace Alsanor.Security
{
    public static partial class AlsanorMachineSigner
    {
        // ----------------------------
        // KEYPAIR : génération / chargement
        // ----------------------------

        private static string KeysDir()
        {
            // Falls back to the current directory when the base directory is empty or cannot be
            // read, so the key folder always has some root.
            string baseDir;
            try
            {
                baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(baseDir)) baseDir = Directory.GetCurrentDirectory();
            }
            catch
            {
                baseDir = Directory.GetCurrentDirectory();
            }

            var keysDir = Path.Combine(baseDir, KeysParentFolder(), "keys");
            // Creation errors are swallowed; a later read or write of the key file then fails and
            // is handled by its caller.
            try { Directory.CreateDirectory(keysDir); } catch { }
            return keysDir;
        }

        private static string KeyPath()
        {
            return Path.Combine(KeysDir(), "client_ed25519.key");
        }

        private static void FillRandom(byte[] buffer)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Charge les clés Ed25519 depuis le fichier de clés,
        /// ou bien en génère de nouvelles et les stocke pour les prochains démarrages.
        /// </summary>
        public static KeyPair LoadOrCreateKeys()
        {
            // Every call rebuilds the path, which also recreates the folder if it was deleted.
            string path = KeyPath();

            // 1) Chargement clés existantes
            if (File.Exists(path))
            {
                byte[] stored = null;
                // An unreadable file is treated like a missing one and a new pair is generated.
                try { stored = File.ReadAllBytes(path); }
                catch { }

                if (stored != null)
                {
                    // ---- Format 96-bytes : [0..63] = priv (64), [64..95] = pub
                    if (stored.Length == 96)
                    {
                        // The stored halves are returned as they are, with no check that the
                        // public key matches the private one.
                        var privExpanded = new byte[64];
                        var pub = new byte[32];
                        Buffer.BlockCopy(stored, 0, privExpanded, 0, 64);
                        Buffer.BlockCopy(stored, 64, pub, 0, 32);

                        return new KeyPair
                        {
                            PrivateKey = privExpanded,
                            PublicKey = pub
                        };
                    }

                    // ---- (optionnel) Ancien format 64-bytes : [0..31] = seed, [32..63] = public
                    if (stored.Length == 64)
                    {
                        var seed = new byte[32];
                        var pub = new byte[32];
                        Buffer.BlockCopy(stored, 0, seed, 0, 32);
                        Buffer.BlockCopy(stored, 32, pub, 0, 32);

                        byte[] priv;
                        byte[] pub2;
                        try
                        {
                            // The file is not rewritten in the 96-byte layout, so this conversion
                            // runs again on every start.
                            Ed25519.KeyPairFromSeed(out pub2, out priv, seed);
                        }
                        catch
                        {
                            // si ça foire, on regénère complètement
                            return GenerateAndPersistKeys(path);
                        }

                        return new KeyPair
                        {
                            PrivateKey = priv, // expanded 64
                            PublicKey = pub2
                        };
                    }

                    // Format inconnu / taille différente → on regénère
                }
            }

            // 2) Génération depuis un seed aléatoire
            return GenerateAndPersistKeys(path);
        }

        /// <summary>
        /// Writes the file in the 96-byte layout: 64 + 32 bytes.
        /// </summary>
        private static KeyPair GenerateAndPersistKeys(string path)
        {
            var seed = new byte[32];
            FillRandom(seed);

            byte[] pub, priv;
            Ed25519.KeyPairFromSeed(out pub, out priv, seed);

            var stored = new byte[96];
            Buffer.BlockCopy(priv, 0, stored, 0, 64); // expanded private
            Buffer.BlockCopy(pub, 0, stored, 64, 32); // public

            try
            {
                // If this write fails, the pair lives only in memory and a new identity is made on
                // the next start.
                File.WriteAllBytes(path, stored);
            }
            catch
            {
                // Si on n'arrive pas à écrire (droits / disque), on continue quand même en mémoire
            }

            return new KeyPair
            {
                PrivateKey = priv, // expanded 64
                PublicKey = pub
            };
        }

        /// <summary>
        /// Calcule une empreinte stable de la machine :
        /// - MachineName
        /// - OS Version
        /// - Première IPv4 dispo (sinon "0.0.0.0")
        ///
        /// fp = SHA256("machineName|osVersion|ip")
        ///
        /// L’idée : même machine → même fp, sans stocker l’IP brute côté serveur.
        /// </summary>
        public static string ComputeMachineFp()
        {
            try
            {
                string machineName = Environment.MachineName ?? "";
                // Each part falls back to an empty string so the raw string always keeps its two
                // separators.
                string osVersion = Environment.OSVersion != null
                    ? Environment.OSVersion.VersionString
                    : "";
                if (osVersion == null) osVersion = "";
                string ip = "0.0.0.0";

                try
                {
                    // Only the first IPv4 address in resolver order is used, so changing the
                    // interface order or the address changes the fingerprint.
                    var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                    foreach (var a in host.AddressList)
                    {
                        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ip = a.ToString();
                            break;
                        }
                    }
                }
                catch
                {
                    // si on ne peut pas résoudre l'IP, on garde la valeur par défaut
                }

                string raw = machineName + "|" + osVersion + "|" + ip;
                byte[] shaOut;
                using (var sha = SHA256.Create())
                {
                    shaOut = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                }

                var sb = new StringBuilder(shaOut.Length * 2);
                for (int i = 0; i < shaOut.Length; i++)
                    sb.Append(shaOut[i].ToString("x2"));

                return sb.ToString();
            }
            catch
            {
                // en dernier recours, un GUID aléatoire
                return "mfp-" + Guid.NewGuid().ToString("N");
            }
        }

        // ----------------------------
        // BYTES <-> HEX
        // ----------------------------

        /// <summary>
        /// Convertit un tableau de bytes en chaîne hex en minuscule.
        /// Exemple {0xAB, 0xCD} -> "abcd".
        /// </summary>
        public static string BytesToHex(byte[] b)
        {
            if (b == null) return string.Empty;

            char[] hex = new char[b.Length * 2];
            int idx = 0;
            for (int i = 0; i < b.Length; i++)
            {
                byte v = b[i];
                // The high nibble comes first, so 0xAB becomes 'a' then 'b'.
                hex[idx++] = NibbleToHex((v >> 4) & 0xF);
                hex[idx++] = NibbleToHex(v & 0xF);
            }

            return new string(hex);
        }

        private static char NibbleToHex(int v)
        {
            // 0..9 -> '0'..'9'
            // 10..15 -> 'a'..'f'
            return (char)(v < 10 ? ('0' + v) : ('a' + (v - 10)));
        }

        /// <summary>
        /// Convertit une chaîne hex (ex "a1b2c3") en tableau de bytes.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null) throw new ArgumentNullException(nameof(hex));
            // An odd length is rejected before any byte is parsed; non-hex characters make
            // Convert.ToByte throw.
            if ((hex.Length & 1) == 1)
                throw new ArgumentException("Hex string length must be even.");

            var res = new byte[hex.Length / 2];
            for (int i = 0; i < res.Length; i++)
            {
                // Each pair of characters is parsed in base 16; either case is accepted, so "AB"
                // and "ab" both give 0xAB.
                res[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return res;
        }

        // ----------------------------
        // JSON CANONIQUE + SIGNATURE
        // ----------------------------

        /// <summary>
        /// Serialize un objet en JSON *canonique* :
        /// - ordre alphabétique des propriétés
        /// - pas d'indentation
        ///
        /// Objectif : produire une string stable pour la signature.
        /// </summary>
        public static string SerializeCanonical(object obj)
        {
            // 1. L'objet C# -> JToken
            JToken tok = JToken.FromObject(obj);

            // 2. On trie toutes les props dans l'arbre
            JToken sorted = OrderJToken(tok);

            // 3. On serialize sans indentation
            return JsonConvert.SerializeObject(
                sorted,
                Formatting.None
            );
        }

        /// <summary>
        /// Reçoit un JToken et renvoie une version où tous les JObject
        /// ont leurs propriétés triées par nom (OrdinalCompare).
        /// On récursive dans les tableaux aussi.
        /// </summary>
        private static JToken OrderJToken(JToken token)
        {
            if (token is JObject obj)
            {
                // Ordinal comparison keeps the order independent of culture, so "B" sorts before
                // "a".
                var sd = new System.Collections.Generic.SortedDictionary<string, JToken>(
                    StringComparer.Ordinal
                );

                foreach (var prop in obj.Properties())
                {
                    // Duplicate names are not possible here because they come from a JObject;
                    // children are ordered recursively.
                    sd[prop.Name] = OrderJToken(prop.Value);
                }

                var ordered = new JObject();
                foreach (var kv in sd)
                {
                    ordered.Add(kv.Key, kv.Value);
                }

                return ordered;
            }
            else if (token is JArray arr)
            {
                var ordered = new JArray();
                // Array order carries meaning, so only the elements are normalised and the array
                // itself is never sorted.
                foreach (var child in arr)
                {
                    ordered.Add(OrderJToken(child));
                }

                return ordered;
            }
            else
            {
                // JValue, JRaw, etc. on renvoie tel quel
                return token;
            }
        }

        /// <summary>
        /// Signe un payload JSON (en UTF8) avec la clé privée Ed25519 expanded 64.
        ///
        /// signSha256 = true  -> on signe SHA256(body)
        /// signSha256 = false -> on signe body tel quel
        ///
        /// Le serveur doit reproduire exactement la même règle.
        /// </summary>
        public static byte[] SignBody(
            byte[] bodyRaw,
            byte[] privateKeyExpanded,
            bool signSha256
        )
        {
            if (bodyRaw == null) throw new ArgumentNullException(nameof(bodyRaw));
            // Chaos.NaCl expects the 64-byte expanded key, not the 32-byte seed.
            if (privateKeyExpanded == null || privateKeyExpanded.Length != 64)
                throw new ArgumentException("privateKeyExpanded invalide");

            // With signSha256 the signature covers the 32-byte digest, not the body, so a verifier
            // must hash the body first.
            byte[] message = signSha256 ? Sha256(bodyRaw) : bodyRaw;

            // signature 64 bytes
            var sig = new byte[64];

            // ChaosLabs Chaos.NaCl :
            // static void Ed25519.Sign(ArraySegment<byte> signature, ArraySegment<byte> message, ArraySegment<byte> expandedPrivateKey);
            Ed25519.Sign(
                new ArraySegment<byte>(sig),
                new ArraySegment<byte>(message),
                new ArraySegment<byte>(privateKeyExpanded)
            );

            // The Ed25519 signature is always 64 bytes.
            return sig;
        }

        // ----------------------------
        // DTO INTERNE
        // ----------------------------

        public sealed class KeyPair
        {
            /// <summary>
            /// Clé privée expanded de 64 octets (format ChaosLabs).
            /// Ne JAMAIS la divulguer.
            /// </summary>
            public byte[] PrivateKey;

            /// <summary>
            /// Clé publique de 32 octets (format ChaosLabs).
            /// Celle-ci est envoyée au backend (hex).
            /// </summary>
            public byte[] PublicKey;
        }
    }
}
