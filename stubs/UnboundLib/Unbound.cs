// Stand-in for the UnboundLib mod: its plug-in, client-side mod registration, RPCs run offline,
// and the card category menu.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Networking;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace UnboundLib {
    [BepInPlugin("com.willis.rounds.unbound", "UnboundLib", "3.2.0")]
    public sealed class Unbound : BaseUnityPlugin {
        void Awake() => gameObject.AddComponent<ToggleCardsMenuHandler>();
        public static void RegisterClientSideMod(string GUID) => SyncModClients.clientSideGUIDs.Add(GUID);
    }
}

namespace UnboundLib.Networking {
    public static class SyncModClients {
        public static List<string> clientSideGUIDs = new List<string>();
    }

    public static class NetworkingManager {
        /// <summary>Offline, an RPC runs the target type's static method of that name here.</summary>
        public static void RPC(Type targetType, string methodName, params object[] data) {
            var method = targetType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(targetType.FullName, methodName);
            method.Invoke(null, data);
        }
    }
}

namespace UnboundLib.Utils.UI {
    public sealed class ToggleCardsMenuHandler : MonoBehaviour {
        public static ToggleCardsMenuHandler instance;
        Transform categoryContent;

        void Awake() => instance = this;

        /// <summary>
        /// Lays out one row per card category. This version's template gives each row
        /// Background/Dropdown Triangle and Toggle; a flat one (template false) gives a Toggle only.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(bool template) {
            if (categoryContent != null) Destroy(categoryContent.gameObject);
            categoryContent = new GameObject("Categories").transform;
            foreach (string category in new[] { "Vanilla", "Root" }) {
                var row = Child(categoryContent, category);
                if (template) Child(Child(row, "Background"), "Dropdown Triangle");
                Child(row, "Toggle");
            }
        }

        static Transform Child(Transform parent, string name) {
            var child = new GameObject(name).transform;
            child.SetParent(parent);
            return child;
        }
    }
}
