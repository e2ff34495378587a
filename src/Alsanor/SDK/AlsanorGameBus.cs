using System;

namespace Alsanor.SDK
{
    /// <summary>
    /// Bus d'évènements de jeu partagé entre les plugins.
    /// Les exceptions des abonnés ne remontent jamais vers le jeu.
    /// </summary>
    public static class AlsanorGameBus
    {
        /// <summary>
        /// Subscribers run in the order they subscribed; if one throws, the ones after it are
        /// skipped for that event.
        /// </summary>
        public static event Action<Life.Network.Player, Mirror.NetworkConnection, Life.DB.Characters> PlayerSpawn;

        public static void RaisePlayerSpawn(Life.Network.Player player, Mirror.NetworkConnection conn, Life.DB.Characters character)
        {
            try
            {
                // The exception is swallowed with no log, so a failing subscriber gives no sign.
                PlayerSpawn?.Invoke(player, conn, character);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raised with the pressed key and whether the input happened over the UI.
        /// </summary>
        public static event Action<Life.Network.Player, UnityEngine.KeyCode, bool> PlayerInput;

        public static void RaisePlayerInput(Life.Network.Player player, UnityEngine.KeyCode keyCode, bool onUI)
        {
            try
            {
                PlayerInput?.Invoke(player, keyCode, onUI);
            }
            catch
            {
            }
        }
    }
}
