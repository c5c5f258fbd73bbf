// Stand-in for the game's interface and environment: Minimap, InventoryGui, MessageHud, Localization, ZInput,
// EnvMan and the game's string hash. A plain host: one map, inventory screen, HUD and input per peer; the HUD
// prints its messages to the console; texts are looked up by language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death }

    public sealed class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize, m_animate;
        public long m_ownerID;
        public Sprite m_icon;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    private readonly List<PinData> m_pins = new();

    private void Update()
    {
        if (this == instance) UpdatePins();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    /// <summary>Gives every pin its icon and name text, in white.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (var pin in m_pins)
        {
            if (!pin.m_iconElement) pin.m_iconElement = new Image();
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = Color.white;
            pin.m_NamePinData ??= new PinNameData { PinNameText = new TMP_Text() };
            pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
            pin.m_NamePinData.PinNameText.color = Color.white;
        }
    }
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
    public bool IsVisible() => m_visible;

    /// <summary>A repairable item, while the local player is at the station that the item's recipe names.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        var station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        return item.m_shared.m_canBeReparied && station && ObjectDB.instance.m_recipes.Exists(r =>
            r.m_item && r.m_item.name == item.m_dropPrefab?.name && r.m_craftingStation && r.m_craftingStation.m_name == station.m_name);
    }

    /// <summary>Repairs the first damaged item that can be repaired, with the station's effect and a message.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        var station = player ? player.GetCurrentCraftingStation() : null;
        var item = station ? player.GetInventory().GetAllItems().Find(i => i.m_durability < i.GetMaxDurability() && CanRepair(i)) : null;
        if (item == null) return;
        item.m_durability = item.GetMaxDurability();
        station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
    }
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    private readonly string m_owner;

    public MessageHud(string owner) => m_owner = owner;

    public string m_lastCenterMessage = "";

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center) m_lastCenterMessage = text;
        Console.WriteLine("[" + m_owner + " sees] " + text.Replace("\n", " | "));
    }
}

/// <summary>Texts by language; a token with no text in the language falls back to English, or stays as it is.</summary>
public sealed class Localization
{
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new()
    {
        ["English"] = new()
        {
            ["msg_repaired"] = "{0} repaired",
            ["settings_none"] = "None",
            ["hud_mapday"] = "Day",
            ["piece_blackforge"] = "Black forge"
        }
    };
    private string m_language = "English";

    public static Localization instance { get; } = new();

    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string value)
    {
        if (!m_words.ContainsKey(language)) m_words[language] = new Dictionary<string, string>();
        m_words[language][key] = value;
    }

    public string Localize(string text) => Regex.Replace(text, @"\$\w+", m => Translate(m.Value[1..]) ?? m.Value);
    public string Localize(string text, params string[] words) => string.Format(Localize(text), words.Select(Localize).ToArray());

    private string Translate(string key) =>
        m_words.TryGetValue(m_language, out var words) && words.TryGetValue(key, out var word) ? word : m_words["English"].GetValueOrDefault(key);
}

/// <summary>One peer's keys and buttons: a pressed one lasts one frame, a held one until it is let go.</summary>
public sealed class ZInput
{
    private static readonly Dictionary<string, string> bindings = new() { ["Use"] = "E", ["JoyUse"] = "A", ["JoyButtonY"] = "Y" };
    public static ZInput instance;
    private readonly HashSet<string> m_pressed = new(), m_held = new();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => instance != null && instance.m_pressed.Contains(key.ToString());
    public static bool GetButtonDown(string name) => instance != null && instance.m_pressed.Contains(name);
    public static bool GetButton(string name) => instance != null && (instance.m_held.Contains(name) || instance.m_pressed.Contains(name));

    public string GetBoundKeyString(string name, bool emptyNoneKey = false) => bindings.GetValueOrDefault(name, "");
    public void Press(string key) => m_pressed.Add(key);

    public void Hold(string button, bool held)
    {
        if (held) m_held.Add(button);
        else m_held.Remove(button);
    }

    internal void EndFrame() => m_pressed.Clear();
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public double m_dayLengthSec = 1800;

    private void Awake() => instance = this;

    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
