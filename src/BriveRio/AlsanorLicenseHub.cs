/*
 * Static entry point through which product modules query their licenses. Initialize stores the
 * plugin instance. Each per-player query returns a fixed fallback while that instance is unset or
 * the player is null. Otherwise it forwards the player's steamId, as a string, together with the
 * product id. RaiseLicenseChanged is the internal path that delivers license changes to
 * OnLicenseChanged subscribers.
 */
using System;
using Life;
using Life.Network;

namespace BriveRio
{
    /// <summary>
    /// Hub public réservé aux modules Alsanor (produits).
    /// </summary>
    public static class AlsanorLicenseHub
    {
        private static BriveRioHubPlugin _impl;

        /// <summary>
        /// Arguments are productId, steamId and active, in the order RaiseLicenseChanged passes
        /// them.
        /// </summary>
        public static event Action<string, string, bool> OnLicenseChanged;

        internal static void Initialize(BriveRioHubPlugin impl)
        {
            _impl = impl;
        }

        public static void RegisterProduct(string productId, string displayName, string description, bool optionalWebhook = false)
        {
            _ = _impl; // no-op
            // Forwards even while _impl is still null, unlike the per-player queries below.
            BriveRioHubPlugin.InternalRegisterProduct(new BriveRioHubPlugin.Product
            {
                productId = productId,
                displayName = displayName,
                description = description,
                optionalWebhook = optionalWebhook
            });
        }

        // Surcharges produit/joueur
        public static bool IsActive(string productId, Player player)
        {
            if (_impl == null || player == null) return false;
            return BriveRioHubPlugin.InternalIsActive(player.steamId.ToString(), productId);
        }

        public static bool Require(string productId, Player player)
        {
            if (IsActive(productId, player)) return true;
            // When player is null the notification is skipped, but the call still returns false.
            player?.Notify("BriveRio", $"Licencia invalida: {productId}", NotificationManager.Type.Error, 5f);
            return false;
        }

        public static long GetExpirationUnix(string productId, Player player)
        {
            if (_impl == null || player == null) return 0L;
            return BriveRioHubPlugin.InternalGetExpUnix(player.steamId.ToString(), productId);
        }

        public static string GetWebhook(string productId, Player player)
        {
            if (_impl == null || player == null) return null;
            return BriveRioHubPlugin.InternalGetWebhook(player.steamId.ToString(), productId);
        }

        public static string GetMaskedKey(string productId, Player player)
        {
            // The four-asterisk fallback means a caller that displays the key never gets null from
            // this early return.
            if (_impl == null || player == null) return "****";
            return BriveRioHubPlugin.InternalGetMaskedKeyLast4(player.steamId.ToString(), productId);
        }

        // --- internes : raise event ---
        internal static void RaiseLicenseChanged(string productId, string steamId, bool active)
        {
            try
            {
                // Copying the delegate first means that a subscriber removed between the null
                // check and the call cannot make h null. An exception from any handler is
                // swallowed, and it also stops the handlers after it in the invocation list from
                // running.
                var h = OnLicenseChanged;
                if (h != null) h(productId, steamId, active);
            }
            catch { }
        }

        /// <summary>
        /// Résumé des infos de licence côté SERVEUR (indépendant d'un joueur).
        /// Utile pour afficher l'état aux admins ou diagnostiquer un produit.
        /// </summary>
        public struct ServerSummary
        {
            public long ExpUnix { get; set; } // date d'expiration en secondes depuis l'époque UNIX
            public string Last4 { get; set; } // 4 derniers caractères du jeton, pour l'affichage masqué
            public bool Found { get; set; }      // true si une information a bien été trouvée
        }

        /// <summary>
        /// Takes no player and does not check _impl, so it forwards even before Initialize.
        /// </summary>
        public static ServerSummary GetServerLicenseSummary(string productId)
        {
            var s = BriveRioHubPlugin.InternalGetServerLicenseSummary(productId);
            return new ServerSummary { ExpUnix = s.ExpUnix, Last4 = s.Last4, Found = s.Found };
        }

    }
}
