using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Seelenanker.Example;

/// <summary>
/// The host's part, done on the stand-in game: loads the plugin as the loader does, makes the world and
/// the vanilla prefabs the plugin names, lets players join as peers, and turns each typed command into what
/// that player does in the game. No game logic lives here.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Material items with a stack size of 50, made at start so that commands such as give can name
    /// them.
    /// </summary>
    private static readonly string[] Ingredients = { "TrophyWolf", "TrophyLox", "FineWood", "Honey", "Cloudberry", "Bloodbag", "FreezeGland", "Thistle" };
    /// <summary>
    /// Commands that fall to Run's default case and act through a player named by the second word;
    /// any other unknown word is rejected before a peer lookup.
    /// </summary>
    private static readonly string[] PlayerCommands =
        { "give", "hit", "monster", "move", "attack", "look", "use", "inventory", "station", "craft", "ferment", "repair", "relog", "screen" };
    /// <summary>
    /// Keyed by the name given to join; a name is added once and never removed, so a second join
    /// with it fails.
    /// </summary>
    private readonly Dictionary<string, ZNetPeer> peers = new();
    /// <summary>
    /// Saved player data by player name, written by relog and read by Spawn, so a relogged player
    /// returns with what was saved.
    /// </summary>
    private readonly Dictionary<string, byte[]> profiles = new();

    public Host()
    {
        // Made before any world object or prefab; AddComponent runs its Awake at once.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var world = new GameObject("World");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ObjectDB>();
        world.AddComponent<EnvMan>();
        // Only these three items get a Renderer with a named material; the other items have none,
        // so anything reading materials finds nothing on them.
        Item("TrophyGreydwarfShaman", ItemDrop.ItemData.ItemType.Trophy, 20).AddComponent<Renderer>().sharedMaterial = new Material { name = "shaman" };
        Item("MeadHealthMedium", ItemDrop.ItemData.ItemType.Consumable, 10).AddComponent<Renderer>().sharedMaterial = new Material { name = "mead" };
        Item("MeadBaseHealthMedium", ItemDrop.ItemData.ItemType.Material, 10).AddComponent<Renderer>().sharedMaterial = new Material { name = "mead_base" };
        foreach (string name in Ingredients) Item(name, ItemDrop.ItemData.ItemType.Material, 50);
        // Each station carries its token in m_name, but the station command looks it up by prefab
        // name, not by token.
        Station("blackforge", "$piece_blackforge");
        Station("piece_MeadCauldron", "$piece_MeadCauldron");
        Station("piece_workbench", "$piece_workbench");
        // The ferment and recipes commands use this prefab's Fermenter directly, not a placed
        // copy.
        Prefab("fermenter").AddComponent<Fermenter>();
        // Raised only after every prefab above is registered, so handlers can find the vanilla
        // items and stations; with no handler attached, nothing happens.
        PrefabManager.OnVanillaPrefabsAvailable?.Invoke();
        // One frame runs Update on active behaviours and steps any coroutines started during
        // setup, before the first command arrives.
        PlayerLoop.RunFrame();
    }

    public Plugin Plugin { get; }

    /// <summary>
    /// New prefabs are inactive, so the frame loop skips them; with no list given they go into
    /// ZNetScene's prefab list, which needs the world's ZNetScene to exist first.
    /// </summary>
    private static GameObject Prefab(string name, List<GameObject> list = null)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        (list ?? ZNetScene.instance.m_prefabs).Add(prefab);
        return prefab;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
    {
        // Registered in ObjectDB's item list rather than the scene's.
        var prefab = Prefab(name, ObjectDB.instance.m_items);
        var item = prefab.AddComponent<ItemDrop>().m_itemData;
        // The item data points back at its own prefab, whose name the use and inventory commands
        // match on.
        item.m_dropPrefab = prefab;
        item.m_shared.m_name = name;
        item.m_shared.m_itemType = type;
        item.m_shared.m_maxStackSize = stack;
        return prefab;
    }

    private static void Station(string name, string token) => Prefab(name).AddComponent<CraftingStation>().m_name = token;

    /// <summary>
    /// An unknown name throws, and Execute turns that into an error line.
    /// </summary>
    public ZNetPeer Peer(string name) => peers.TryGetValue(name, out var peer) ? peer : throw new ArgumentException("unknown player " + name);

    public Player Player(string name) => Peer(name).m_player;

    /// <summary>Runs frames while real time passes.</summary>
    public void Wait(double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // At least one frame always runs, even for zero or negative seconds; with the 10 ms sleep,
        // a 0.1 s wait gives at most about ten frames.
        do
        {
            PlayerLoop.RunFrame();
            Thread.Sleep(10);
        } while (DateTime.UtcNow < end);
    }

    /// <summary>Runs one command line; returns what it prints, or null for quit. A frame follows every command.</summary>
    public string Execute(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line, or one whose first word starts with #, prints nothing and runs no frame.
        if (words.Length == 0 || words[0].StartsWith('#')) return "";
        if (words[0] == "quit") return null;
        try
        {
            string output = Run(words, line);
            // Reached only when Run returns, so a command that throws runs no frame.
            PlayerLoop.RunFrame();
            return output;
        }
        catch (IndexOutOfRangeException)
        {
            // Any command with too few words indexes past the end of the words array, and every
            // such case becomes this one message.
            return "error: missing argument";
        }
        catch (Exception ex)
        {
            return "error: " + ex.Message;
        }
    }

    private string Run(string[] w, string line)
    {
        switch (w[0])
        {
            case "join":
                // Checked before Connect, so the stored peer is never replaced.
                if (peers.ContainsKey(w[1])) throw new ArgumentException(w[1] + " has already joined");
                peers[w[1]] = ZNet.instance.Connect(w[1]);
                // Both coordinates are needed; "join p1 3" spawns at the origin, while "join p1 3
                // 4" spawns at (3, 0, 4).
                return Spawn(Peer(w[1]), w.Length > 3 ? new Vector3(F(w[2]), 0, F(w[3])) : Vector3.zero);
            case "wait":
                Wait(F(w[1]));
                return "";
            case "press":
                Peer(w[1]).m_input.Press(w[2]);
                return "";
            case "hold":
                Peer(w[1]).m_input.Hold(w[2], true);
                // Frames run in real time while the key is down; the key is then released.
                Wait(F(w[3]));
                Peer(w[1]).m_input.Hold(w[2], false);
                return "";
            case "set":
                // Takes the raw text after "set" so a value may hold spaces, and splits on the
                // first = only: "set Foo = 1.5" gives key "Foo" and value " 1.5", which
                // SetSerializedValue trims; with no =, setting[1] gives a missing-argument error.
                string[] setting = line.Trim()[3..].Split('=', 2);
                // Keys are matched in any section, and the first entry with that key wins.
                var entry = Plugin.Config.Entries.FirstOrDefault(e => e.Definition.Key == setting[0].Trim()) ?? throw new ArgumentException("unknown setting " + setting[0].Trim());
                entry.SetSerializedValue(setting[1]);
                return entry.Definition.Key + " = " + entry.GetSerializedValue();
            case "language":
                Localization.instance.SetLanguage(w[1]);
                return "";
            case "recipes":
                // A recipe with no station shows an empty name after "at"; the fermenter
                // conversions are appended after all recipes.
                return string.Join("\n", ObjectDB.instance.m_recipes.Select(r => $"{r.m_item.name} x{r.m_amount} at {r.m_craftingStation?.name}{(r.m_enabled ? "" : " (disabled)")}: " +
                    string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount)))
                    .Concat(ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>().m_conversion.Select(c => $"fermenter: {c.m_from.name} -> {c.m_producedItems} {c.m_to.name}")));
            default:
                if (!PlayerCommands.Contains(w[0])) throw new ArgumentException("unknown command " + w[0]);
                string output = "";
                // Act runs as a callback inside InPeer, and its text comes back through the
                // captured output.
                ZNet.instance.InPeer(Peer(w[1]), () => output = Act(w, Player(w[1])));
                return output;
        }
    }

    private string Spawn(ZNetPeer peer, Vector3 position)
    {
        ZNet.instance.InPeer(peer, () =>
        {
            var player = Game.SpawnPlayer(position);
            // The player ID is 100 plus the peer's uid, and any saved profile for that name is
            // loaded onto the fresh player.
            player.SetPlayerID(100 + peer.m_uid, peer.m_playerName);
            if (profiles.TryGetValue(peer.m_playerName, out byte[] profile)) player.Load(new ZPackage(profile));
        });
        // Reports the requested position, for example "p1 joins at (3, 0, 4)".
        return peer.m_playerName + " joins at " + position;
    }

    /// <summary>What the player does, run in the player's own peer.</summary>
    private string Act(string[] w, Player p)
    {
        // Crafting and repair are on the inventory screen's crafting panel, so they need it open too.
        if (w[0] is "inventory" or "craft" or "repair")
        {
            InventoryGui.instance.Show();
            // If the screen refuses to open, the command stops before acting.
            if (!InventoryGui.instance.IsVisible()) return "the inventory did not open";
        }
        switch (w[0])
        {
            case "give":
                // Amount defaults to 1; a non-numeric amount throws a FormatException, which is
                // reported as an error line.
                int amount = w.Length > 3 ? int.Parse(w[3]) : 1;
                return p.GetInventory().AddItem(ItemPrefab(w[2]), amount) ? $"{w[1]} gets {amount} {w[2]}" : "inventory full";
            case "hit":
                p.Damage(new HitData { m_damage = F(w[2]) });
                // Health is printed with at most one decimal, so 40 shows as "40".
                return $"{w[1]} health {p.GetHealth():0.#}";
            case "monster":
                // A fresh, active object placed 2 units along +x from the player, not a prefab
                // copy; AddComponent runs each Awake in order, ZNetView first.
                var monster = new GameObject("Greydwarf");
                monster.transform.position = p.transform.position + Vector3.right * 2;
                monster.AddComponent<ZNetView>();
                monster.AddComponent<MonsterAI>();
                return "a monster appears beside " + w[1];
            case "move":
                return p.TeleportTo(new Vector3(F(w[2]), 0, F(w[3])), Quaternion.identity, false) ? w[1] + " moves" : w[1] + " cannot move";
            case "attack":
                // Controls are set only when the player takes input, so a blocked player reports
                // "cannot attack".
                if (p.TakeInput()) p.SetControls(Vector3.zero, true);
                return p.InAttack() ? w[1] + " attacks" : w[1] + " cannot attack";
            case "look":
                p.SetHoverObject(Player(w[2]).gameObject);
                // Returns the hover text of the player being looked at, not the looker's.
                return Player(w[2]).GetHoverText();
            case "use":
                // Uses the first stack whose drop prefab name matches; if none matches, the error
                // names the player.
                p.UseItem(p.GetInventory(), p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == w[2]) ?? throw new ArgumentException(w[1] + " has no " + w[2]), false);
                return "";
            case "inventory":
                return string.Join("\n", p.GetInventory().GetAllItems().Select(i =>
                    $"{i.m_dropPrefab.name} x{i.m_stack}" + (i.m_shared.m_useDurability ? $" durability {i.m_durability:0}/{i.GetMaxDurability():0}" : "")));
            case "station":
                // "none" clears the station; any other name must be a scene prefab that has a
                // CraftingStation.
                var station = w[2] == "none" ? null : ZNetScene.instance.GetPrefab(w[2])?.GetComponent<CraftingStation>() ?? throw new ArgumentException("unknown station " + w[2]);
                // Each call places a new active copy at the player's position and leaves earlier
                // copies in place.
                p.SetCraftingStation(station ? Object.Instantiate(station.gameObject, p.transform.position, Quaternion.identity).GetComponent<CraftingStation>() : null);
                return "";
            case "craft":
                // Takes the first recipe for that item, even a disabled one.
                var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == w[2]) ?? throw new ArgumentException("no recipe for " + w[2]);
                return p.Craft(recipe) ? $"{w[1]} crafts {w[2]}" : $"{w[1]} cannot craft {w[2]} here";
            case "ferment":
                return ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>().Ferment(p.GetInventory()) ? w[1] + " ferments a brew" : "nothing to ferment";
            case "repair":
                InventoryGui.instance.RepairOneItem();
                return "";
            case "relog":
                var profile = new ZPackage();
                // Saved before the body is destroyed; the new player spawns where the old one
                // stood.
                p.Save(profile);
                profiles[w[1]] = profile.GetArray();
                Object.Destroy(p.gameObject);
                return Spawn(Peer(w[1]), p.transform.position);
            case "screen":
                return Screen(Peer(w[1]), p);
        }
        return "";
    }

    private static string Screen(ZNetPeer peer, Player p)
    {
        // The pin list is read by reflection from this peer's own minimap.
        var pins = (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(peer.m_minimap);
        // Line breaks in the centre message show as " | ", and effect times round up, so 2.1 s
        // shows as 3 s; markers and progress circles come from every active object, not only this
        // peer's.
        return string.Join("\n", new[] { $"health {p.GetHealth():0.#}/{p.GetMaxHealth():0}, {(p.IsDead() ? "dead" : "alive")}", "message: " + peer.m_hud.m_lastCenterMessage.Replace("\n", " | ") }
            .Concat(p.GetSEMan().GetStatusEffects().Select(s => $"effect: {Localization.instance.Localize(s.m_name)} {Mathf.CeilToInt(s.GetRemainingTime())} s"))
            .Concat(Object.FindObjectsOfType<TextMesh>().Select(m => "marker: " + m.text))
            .Concat(Object.FindObjectsOfType<Image>().Where(i => i.type == Image.Type.Filled).Select(i => $"progress circle: {i.fillAmount:P0}"))
            .Concat(pins.Select(pin => $"pin: {Localization.instance.Localize(pin.m_name)} ({pin.m_type}, {pin.m_iconElement?.color})"))
            .Append("skills: " + string.Join(", ", p.GetSkills().m_skillLevels.Select(s => $"{s.Key} {s.Value:0.#}"))));
    }

    private static GameObject ItemPrefab(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("unknown item " + name);

    /// <summary>
    /// Parsed with the invariant culture, so "1.5" works under any system locale and "1,5" throws.
    /// </summary>
    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
