/*
 * Debug component that, once started, adds a directional light, switches the main camera to
 * forward rendering, stores itself as the static Instance and registers a named update callback.
 * On each update the callback walks the connected players. It creates a PathDataDebuggingAction
 * the first time a player is seen, keeps it in pathData and queues it again on every update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AI
{
    public class PathDataDebugging : MonoBehaviour
    {
        public Material Material;
        public Mesh Mesh;

        public static PathDataDebugging Instance;

        void Start()
        {
            Light myLight = new GameObject().AddComponent<Light>();
            myLight.type = LightType.Directional;
            myLight.transform.forward = new Vector3(0.1f, 0.9f, 0.1f);
            Instance = this;
            Camera.main.renderingPath = RenderingPath.Forward;
            ModLoader.Callbacks.OnUpdate.AddCallback(() =>
            {
                if(Instance != null)
                {
                    var list = Players.ConnectedPlayers;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var player = list[i];
                        // Actions are cached per player, so each player keeps one action across
                        // updates instead of getting a new one each time.
                        if (!Instance.pathData.TryGetValue(player, out var query))
                        {
                            query = new PathDataDebuggingAction(player);
                            Instance.pathData[player] = query;
                        }
                        query.Queue();
                    }
                }
            }, new ModLoader.ModCallbackDescription("PathDataDebugging"));
            ModLoader.Callbacks.OnUpdate.Sort();
        }

        Dictionary<Players.Player, PathDataDebuggingAction> pathData = new Dictionary<Players.Player, PathDataDebuggingAction>();
    }
}
