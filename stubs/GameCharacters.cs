// Stand-in for the game's characters: Character, Humanoid, Player and MonsterAI, with their status effects
// (SEMan, StatusEffect), skills, hits, attacks and tombstones. A plain host with the members the plugin calls,
// patches or reaches by reflection, and the damage and death path its jobs pass through. Patched methods are
// never inlined, so a patch always takes effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Damage runs on the owner's peer: Character.Damage calls RPC_Damage inside ZNet.instance.InPeer
/// for the ZDO's owner, which records the hit, and ApplyDamage then lowers health through SetHealth
/// and calls CheckDeath, which calls OnDeath once health is at or below zero. Player.OnDeath moves
/// the inventory into a new tombstone, lowers skills and adds a death pin when a minimap exists.
/// MonsterAI drives this path: on its owner it targets the nearest living player within view range
/// that is neither skipped nor a ghost, closes to reach, and hits once a second. SEMan keeps its
/// own copy of each status effect and ends timed ones during the owner's Update. Player.Save and
/// Load use the same order: custom data, then items, then skills.
/// </summary>
public sealed class HitData
{
    public float m_damage;
}

public sealed class Attack
{
    public void Stop()
    {
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_time;
    public bool m_cooldownIcon;
    public EffectList m_startEffects = new();

    public int NameHash() => name.GetStableHashCode();
    public float GetRemainingTime() => m_ttl - m_time;
    internal StatusEffect Copy() => (StatusEffect)MemberwiseClone();
}

/// <summary>A character's status effects: each is its own copy, ended once its time to live has run out.</summary>
public sealed class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0, int stack = -1)
    {
        var active = GetStatusEffect(statusEffect.NameHash());
        if (active)
        {
            if (resetTime) active.m_time = 0;
            return active;
        }
        active = statusEffect.Copy();
        active.m_time = 0;
        m_statusEffects.Add(active);
        return active;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => RemoveStatusEffect(se.NameHash(), quiet);
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects) effect.m_time += dt;
        m_statusEffects.RemoveAll(s => s.m_ttl > 0 && s.m_time >= s.m_ttl);
    }
}

public sealed class Skills
{
    /// <summary>A new profile in the stand-in starts with some skill, so that a loss on death shows.</summary>
    public readonly Dictionary<string, float> m_skillLevels = new() { ["Run"] = 20, ["Swords"] = 20 };

    /// <summary>Each skill loses a twentieth of its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (string skill in m_skillLevels.Keys.ToList()) m_skillLevels[skill] *= 0.95f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear()
    {
        foreach (string skill in m_skillLevels.Keys.ToList()) m_skillLevels[skill] = 0;
    }
}

public sealed class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public readonly Inventory m_inventory = new();
}

public class Character : MonoBehaviour
{
    public bool m_aiSkipTarget;
    protected ZNetView m_nview;
    protected readonly SEMan m_seman = new();
    protected Vector3 m_moveDir;
    protected HitData m_lastHit;
    protected bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blocking, m_run;
    private float m_health = 100, m_maxHealth = 100;
    private bool m_isDead;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    protected virtual void Update()
    {
        if (m_nview.IsOwner()) m_seman.Update(Time.deltaTime);
    }

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_isDead;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public long GetOwner() => m_nview.GetZDO().GetOwner();
    public SEMan GetSEMan() => m_seman;
    public bool InDodge() => false;

    public void StopDoodadControl()
    {
    }

    public void AttachStop()
    {
    }

    /// <summary>The hit is handled on the peer that owns the character, as the game's damage message is.</summary>
    public void Damage(HitData hit)
    {
        long sender = ZNet.instance.GetUID();
        ZNet.instance.InPeer(ZNet.instance.GetPeer(GetOwner()), () => RPC_Damage(sender, hit));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_isDead) return;
        m_lastHit = hit;
        ApplyDamage(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        SetHealth(GetHealth() - hit.m_damage);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_health = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (!m_isDead && GetHealth() <= 0) OnDeath();
    }

    public virtual void OnDeath() => m_isDead = true;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();
    protected Attack m_currentAttack;
    protected float m_attackDrawTime;

    public Inventory GetInventory() => m_inventory;
    public bool InAttack() => m_currentAttack != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_currentAttack = new Attack();
        return true;
    }

    /// <summary>A consumable is eaten: one is taken and its status effect applied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || !(inventory ?? m_inventory).RemoveItem(item, 1)) return;
        if (item.m_shared.m_consumeStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
    }

    /// <summary>The gesture towards a target; nothing is animated in the stand-in.</summary>
    private void DoInteractAnimation(GameObject target)
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public Dictionary<string, string> m_customData = new();
    protected bool m_autoRun;
    protected float m_queuedDodgeTimer;
    private readonly Skills m_skills = new();
    private long m_playerID;
    private string m_playerName = "", m_emote = "";
    private GameObject m_hovering;
    private CraftingStation m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    protected override void Update()
    {
        base.Update();
        if (m_nview.IsOwner() && this == m_localPlayer) AutoPickup(Time.deltaTime);
    }

    public static Player GetPlayer(long playerID) => s_players.Find(p => p.m_playerID == playerID);
    public static List<Player> GetAllPlayers() => s_players;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject hover) => m_hovering = hover;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool InEmote() => m_emote != "";
    public void StartEmote(string emote, bool oneshot = true) => m_emote = emote;
    private void StopEmote() => m_emote = "";

    /// <summary>The stand-in keeps no per-player list of known recipes.</summary>
    private void UpdateKnownRecipesList()
    {
    }

    /// <summary>Shown on the HUD of the peer whose local player this is.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notify = true)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack)
    {
        m_moveDir = movedir;
        m_attack = attack;
        if (attack) StartAttack(null, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop) Pickup(drop);
    }

    /// <summary>Picks up the items lying within 2 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        foreach (var drop in FindObjectsOfType<ItemDrop>())
            if (Vector3.Distance(drop.transform.position, transform.position) < 2f) Pickup(drop);
    }

    private void Pickup(ItemDrop drop)
    {
        if (m_inventory.AddItem(drop.m_itemData)) Destroy(drop.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InGhostMode() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_playerName;

    /// <summary>Dead, with a tombstone holding the inventory, lowered skills and a death pin on the owner's map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        base.OnDeath();
        var tombstone = new GameObject("Player_tombstone").AddComponent<TombStone>();
        tombstone.transform.position = transform.position;
        tombstone.m_ownerName = m_playerName;
        tombstone.m_inventory.GetAllItems().AddRange(m_inventory.GetAllItems());
        m_inventory.GetAllItems().Clear();
        m_skills.OnDeath();
        if (Minimap.instance)
            Minimap.instance.AddPin(transform.position, Minimap.PinType.Death,
                "$hud_mapday " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()), true, false, m_playerID);
    }

    /// <summary>The crafting panel: at the recipe's station, the amount is given and then the resources taken; nothing is taken when it doesn't fit.</summary>
    public bool Craft(Recipe recipe)
    {
        if (!recipe.m_enabled || (recipe.m_craftingStation && (!m_currentStation || m_currentStation.m_name != recipe.m_craftingStation.m_name)) ||
            recipe.m_resources.Any(r => m_inventory.CountItems(r.m_resItem.name) < r.m_amount) || !m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount)) return false;
        foreach (var requirement in recipe.m_resources) m_inventory.RemoveItem(requirement.m_resItem.name, requirement.m_amount);
        return true;
    }

    /// <summary>The profile: custom data, inventory and skills.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(m_inventory.GetAllItems().Count);
        foreach (var item in m_inventory.GetAllItems())
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
        }
        pkg.Write(m_skills.m_skillLevels.Count);
        foreach (var skill in m_skills.m_skillLevels)
        {
            pkg.Write(skill.Key);
            pkg.Write(skill.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            m_inventory.AddItem(item);
        }
        for (int i = pkg.ReadInt(); i > 0; i--) m_skills.m_skillLevels[pkg.ReadString()] = pkg.ReadSingle();
    }
}

/// <summary>Hunts the nearest player in sight that is neither skipped nor a ghost, and hits it once a second within reach.</summary>
public sealed class MonsterAI : MonoBehaviour
{
    public float m_viewRange = 30, m_reach = 2, m_speed = 4, m_damage = 20;
    private Character m_targetCreature;
    private ZNetView m_nview;
    private float m_nextAttack;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (!m_targetCreature || m_targetCreature.IsDead())
            m_targetCreature = Player.GetAllPlayers()
                .Where(p => !p.IsDead() && !p.m_aiSkipTarget && !p.InGhostMode() && Vector3.Distance(p.transform.position, transform.position) <= m_viewRange)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
        if (!m_targetCreature) return false;
        var offset = m_targetCreature.transform.position - transform.position;
        if (offset.magnitude > m_reach) transform.position += offset.normalized * Mathf.Min(m_speed * dt, offset.magnitude - m_reach);
        else if (Time.time >= m_nextAttack)
        {
            m_nextAttack = Time.time + 1;
            m_targetCreature.Damage(new HitData { m_damage = m_damage });
        }
        return true;
    }
}
