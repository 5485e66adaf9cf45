// Stand-in for the game's own code (Assembly-CSharp, under Managed/): the card display, players,
// card bars, the particle system and Photon's contact discovery.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class CardInfoStat {
    public string amount, stat;
}

public class CardInfoDisplayer : MonoBehaviour {
    public GameObject grid;
    public TextMeshProUGUI nameText, effectText;

    void Awake() {
        nameText = Label("Name", transform);
        effectText = Label("Effect", transform);
        grid = new GameObject("Grid");
        grid.transform.SetParent(transform);
    }

    /// <summary>Sets the title and description, and one grid row with two labels per stat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawCard(CardInfoStat[] stats, string cardName, string description) {
        nameText.text = cardName;
        effectText.text = description;
        foreach (Transform row in grid.transform) Destroy(row.gameObject);
        foreach (var stat in stats) {
            var row = new GameObject("StatObject").transform;
            row.SetParent(grid.transform);
            Label("Amount", row).text = stat.amount;
            Label("Stat", row).text = stat.stat;
        }
    }

    public static TextMeshProUGUI Label(string name, Transform parent) {
        var label = new GameObject(name);
        label.transform.SetParent(parent);
        return label.AddComponent<TextMeshProUGUI>();
    }
}

public class Player : MonoBehaviour { }

public class CardBar : MonoBehaviour { }

public class GeneralParticleSystem : MonoBehaviour {
#pragma warning disable CS0414 // read by reflection, as the mods do
    bool isPlaying;
#pragma warning restore CS0414
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
}

namespace Photon.Pun.Simple {
    public class ContactTrigger : MonoBehaviour {
        public static List<Type> FindDerivedTypesFromAssembly(Assembly assembly) =>
            assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(ContactTrigger))).ToList();
    }
}
