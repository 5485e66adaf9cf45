// The stand-in game program: runs BepInEx's preloader and chainloader over its folder, then reads
// commands on standard input, one a line; after each it runs a frame and prints what the game shows.
// At the end of input it quits, destroying every game object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using Genie;
using ModdingUtils.Utils;
using Photon.Pun.Simple;
using PlayerTimeScale;
using TMPro;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program {
    static readonly List<TextMeshProUGUI> Popups = new List<TextMeshProUGUI>();
    static readonly Transform Canvas = new GameObject("Canvas").transform;
    static Transform popUpHandler;

    static void Main() {
        Preloader.Run(AppContext.BaseDirectory);
        Chainloader.Start();
        // The game's own objects are touched only after the preloader has patched them.
        Scene();
        PlayerLoop.Frame();
        for (string line; (line = Console.ReadLine()) != null;) {
            string[] words = line.Trim().Split(' ', 2);
            try {
                Run(words[0], words.Length > 1 ? words[1] : "");
            } catch (Exception e) {
                Console.WriteLine(words[0] + " error: " + (e.InnerException ?? e).Message);
            }
        }
        PlayerLoop.Quit();
    }

    static void Scene() {
        popUpHandler = new GameObject("PopUpHandler").transform;
        popUpHandler.SetParent(Canvas);
        foreach (string graphic in new[] { "CarrdOrange", "Fill" }) {
            var bar = new GameObject("CardBar").AddComponent<CardBar>();
            var child = new GameObject(graphic);
            child.transform.SetParent(bar.transform);
            child.AddComponent<Graphic>().color = new Color(1f, .5f, 0f);
        }
    }

    static void Run(string command, string argument) {
        switch (command) {
            case "card": Card(argument); break;
            case "label": Label(argument); break;
            case "popup": Popup(argument); break;
            case "particles": Particles(argument == "on"); break;
            case "pixel": Pixel(argument); break;
            case "hudbar": HudBar(); break;
            case "menu":
                ToggleCardsMenuHandler.instance.Open(argument != "flat");
                PlayerLoop.Frame();
                Console.WriteLine("menu opened");
                break;
            case "follow": Follow(); break;
            case "timescale": TimeScale(); break;
            case "cardbar": CardBarColor(argument.Split(' ').Select(float.Parse).ToArray()); break;
            case "wish":
                CardItem.DoGenieWish(argument);
                PlayerLoop.Frame();
                Console.WriteLine("wish " + argument + " sent");
                break;
            case "contacts": Contacts(); break;
            case "wait": Frames(float.Parse(argument)); break;
            default: Console.WriteLine("unknown command: " + command); break;
        }
    }

    static void Frames(float seconds) {
        float end = Time.realtimeSinceStartup + seconds;
        do {
            PlayerLoop.Frame();
            Thread.Sleep(10);
        } while (Time.realtimeSinceStartup < end);
    }

    static string Size(TextMeshProUGUI label) =>
        label.enableAutoSizing ? $"auto-size {label.fontSizeMin:0.##}-{label.fontSizeMax:0.##}" : $"size {label.fontSize:0.##}";

    static string Describe(Material material) => material == null ? "none" : $"{material.name} (queue {material.renderQueue})";

    /// <summary>card title|description|amount stat;amount stat</summary>
    static void Card(string argument) {
        string[] parts = argument.Split('|');
        var stats = parts.Skip(2).SelectMany(p => p.Split(';', StringSplitOptions.RemoveEmptyEntries))
            .Select(s => s.Trim().Split(' ', 2)).Select(s => new CardInfoStat { amount = s[0], stat = s.Length > 1 ? s[1] : "" }).ToArray();
        var card = new GameObject("Card").AddComponent<CardInfoDisplayer>();
        card.DrawCard(stats, parts[0], parts.Length > 1 ? parts[1] : "");
        PlayerLoop.Frame();
        Console.WriteLine("title: " + card.nameText.text);
        Console.WriteLine("description: " + card.effectText.text);
        foreach (Transform row in card.grid.transform)
            Console.WriteLine("row: " + string.Join(" | ", row.GetComponentsInChildren<TextMeshProUGUI>().Select(l => $"{l.text} ({Size(l)})")));
        Object.Destroy(card.gameObject);
    }

    static void Label(string text) {
        var label = CardInfoDisplayer.Label("Label", Canvas);
        label.text = text;
        PlayerLoop.Frame();
        Console.WriteLine("label: " + label.text);
    }

    /// <summary>
    /// A masked popup label with a playing particle system under it; the popup switches its mask on
    /// after the first frame, then shows for 0.6 s.
    /// </summary>
    static void Popup(string argument) {
        string[] words = argument.Split(' ', 2);
        var label = CardInfoDisplayer.Label(words[0], words[0] == "Yes" || words[0] == "No" ? popUpHandler : Canvas);
        label.fontSize = 40f;
        var mask = label.gameObject.AddComponent<Mask>();
        mask.enabled = false;
        var particles = new GameObject("Particles");
        particles.transform.SetParent(label.transform);
        particles.AddComponent<GeneralParticleSystem>().Play();
        label.text = words.Length > 1 ? words[1] : "";
        Popups.Add(label);
        PlayerLoop.Frame();
        mask.enabled = true;
        Frames(.6f);
        var material = label.fontSharedMaterial;
        var subMeshes = (TMP_SubMeshUI[])typeof(TextMeshProUGUI).GetField("m_subTextObjects", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(label);
        Console.WriteLine($"popup {label.name}: \"{label.text}\" font={label.font.name} material={material.name} shader={material.shader.name} " +
            $"color={label.color} {Size(label)} mask graphic={MaskGraphic(label)} sub-meshes drawing={subMeshes.Count(s => s != null && s.canvasRenderer.mesh != null)}");
    }

    static string MaskGraphic(TextMeshProUGUI label) => label.GetComponent<Mask>().showMaskGraphic ? "shown" : "hidden";

    static void Particles(bool play) {
        foreach (var particles in Popups.SelectMany(p => p.GetComponentsInChildren<GeneralParticleSystem>()))
            if (play) particles.Play(); else particles.Stop();
        PlayerLoop.Frame();
        foreach (var popup in Popups) Console.WriteLine($"popup {popup.name}: mask graphic={MaskGraphic(popup)}");
    }

    static void Pixel(string argument) {
        string[] words = argument.Split(' ', 2);
        var holder = new GameObject("Pixel " + words[0]);
        dynamic label = words[0] switch {
            "CodyGunCards" => new CodyGunCards.Modes.PixelText(holder.transform, 100),
            "LetItRide" => (object)new LetItRide.PixelText(holder.transform, 100),
            _ => throw new ArgumentException("no pixel text in mode " + words[0])
        };
        label.Set(words.Length > 1 ? words[1] : "", Color.white, Vector2.zero, .1f, 1f);
        PlayerLoop.Frame();
        var glyphs = holder.GetComponentsInChildren<SpriteRenderer>();
        Console.WriteLine($"pixel {words[0]}: \"{(string)label._text}\" glyph sprites={glyphs.Count(g => g.sprite != null)} " +
            $"material={string.Join(", ", glyphs.Select(g => Describe(g.sharedMaterial)).Distinct())}");
    }

    static void HudBar() {
        var part = CodyGunCards.Modes.ModeHud.Part(new GameObject("ModeHud").transform, "Bar");
        PlayerLoop.Frame();
        Console.WriteLine("hudbar material=" + Describe(part.sharedMaterial));
    }

    /// <summary>A follower of each kind for a player who is then destroyed, and for one who lives.</summary>
    static void Follow() {
        var gone = new GameObject("Gone player").AddComponent<Player>();
        var live = new GameObject("Live player").AddComponent<Player>();
        var followers = new[] { typeof(RWF.UI.FollowPlayer), typeof(WWC.UI.FollowPlayer) }.SelectMany(type => new[] { gone, live }.Select(player => {
            dynamic follower = new GameObject("Follower").AddComponent(type);
            follower.player = player;
            return ((MonoBehaviour)follower, player == live ? "live" : "destroyed");
        })).ToList();
        Object.Destroy(gone.gameObject);
        PlayerLoop.Frame();
        foreach (var (follower, player) in followers)
            Console.WriteLine($"{follower.GetType().FullName} of the {player} player: {(follower == null ? "destroyed" : "following")}");
    }

    static void TimeScale() {
        var player = new GameObject("Player").AddComponent<Player>();
        player.gameObject.AddComponent<PlayerTimeScale.TimeScale>().scale = .5f;
        PlayerLoop.Frame();
        Console.WriteLine($"timescale player={player.GetTimeScale()} missing={((Player)null).GetTimeScale()}");
    }

    static void CardBarColor(float[] numbers) {
        int team = (int)numbers[0];
        var returned = CardBarUtils.instance.ChangePlayersBarColor(team, new Color(numbers[1], numbers[2], numbers[3]));
        PlayerLoop.Frame();
        var orange = CardBarUtils.instance.PlayersCardBar(team).GetComponentsInChildren<Graphic>().FirstOrDefault(g => g.name.Contains("CarrdOrange"));
        Console.WriteLine($"cardbar {team}: returned {returned}, bar {(orange == null ? "has no CarrdOrange graphic" : orange.color.ToString())}");
    }

    static void Contacts() {
        var found = AppDomain.CurrentDomain.GetAssemblies().SelectMany(ContactTrigger.FindDerivedTypesFromAssembly).ToList();
        PlayerLoop.Frame();
        Console.WriteLine("contacts: " + string.Join(", ", found.Select(type => type.FullName)));
    }
}
