using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriveRio
{
    /// <summary>
    /// Ejecuta en el hilo principal (Update) las acciones encoladas desde cualquier hilo.
    /// Una sola instancia, en un GameObject que se conserva entre escenas.
    /// </summary>
    internal class AlsanorMainThreadInvoker : MonoBehaviour
    {
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static AlsanorMainThreadInvoker _instance;

        public static void EnsureExists()
        {
            if (_instance != null) return;
            var go = new GameObject("AlsanorMainThreadInvoker");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AlsanorMainThreadInvoker>();
        }

        public static void Enqueue(Action action)
        {
            if (action == null) return;
            lock (_queue) _queue.Enqueue(action);
        }

        private void Update()
        {
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    action = _queue.Dequeue();
                }

                try { action(); }
                catch (Exception ex) { Debug.LogError("[AlsanorMainThreadInvoker] Acción falló: " + ex); }
            }
        }
    }
}
