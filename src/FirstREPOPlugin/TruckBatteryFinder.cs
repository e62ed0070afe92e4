/*
 * Logs scene objects whose names contain "truck", case-insensitively. Unity runs
 * [RuntimeInitializeOnLoadMethod] only in the game's own assemblies, not in a DLL that the mod
 * loader loads, so the Virtual Inventory Slots plug-in in this DLL calls Initialize from its Awake
 * to create a persistent object for it. Its component polls every 2 s of unscaled time
 * for up to 15 tries. On the first try that finds a match, it logs up to 30 of those objects with
 * their hierarchy paths and component types, then removes itself.
 */
using System.Linq;
using UnityEngine;

namespace FirstREPOPlugin
{
    internal class TruckBatteryFinder : MonoBehaviour
    {
        private float timer;
        private int attempts;
        private bool found;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        internal static void Initialize()
        {
            var go = new GameObject("TruckBatteryFinder_Auto");
            DontDestroyOnLoad(go);
            go.AddComponent<TruckBatteryFinder>();

            Debug.Log("[TruckBatteryFinder] Automatic search started.");
        }

        private void Update()
        {
            // Destroy(this) removes only the component; the empty GameObject stays.
            if (found || attempts >= 15)
            {
                Destroy(this);
                return;
            }

            // Unscaled time keeps the polling going while the game's time scale is zero.
            timer += Time.unscaledDeltaTime;

            if (timer < 2f)
                return;

            timer = 0f;
            attempts++;

            // FindObjectsOfTypeAll also returns assets and hidden objects; the scene.IsValid check
            // keeps only objects that belong to a scene. The finder's own object, whose name holds
            // "Truck", is left out.
            var gameObjects = Resources
                .FindObjectsOfTypeAll<GameObject>()
                .Where(x =>
                    x != null &&
                    x != gameObject &&
                    x.scene.IsValid() &&
                    x.name.IndexOf("truck", System.StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(30)
                .ToArray();

            if (gameObjects.Length == 0)
                return;

            found = true;

            foreach (var go in gameObjects)
            {
                string components = string.Join(
                    ", ",
                    go.GetComponents<Component>()
                        .Where(c => c != null)
                        .Select(c => c.GetType().Name));

                Debug.Log(
                    "[TruckBatteryFinder] " +
                    "Object=" + go.name +
                    " | Path=" + GetPath(go.transform) +
                    " | Components=" + components);
            }

            Debug.Log("[TruckBatteryFinder] Search completed.");
        }

        /// <summary>
        /// Walks up to the root, adding each parent's name in front, so a result looks like
        /// Root/Truck/Part.
        /// </summary>
        private static string GetPath(Transform target)
        {
            string path = target.name;

            while (target.parent != null)
            {
                target = target.parent;
                path = target.name + "/" + path;
            }

            return path;
        }
    }
}
