/*
 * Harmony patches that put a player into a downed, rescuable state instead of letting them die,
 * and route the Eir's Breath potion into a rescue. Awake attaches the three per-player components
 * and Load restores their state. The death hooks then ask RevivalState whether to intercept, and
 * the health and damage hooks pin health while downed or protected. While IsDown is true, the
 * guard patches block movement, attacks, interaction, pickup, powers, teleport, the inventory and
 * monster targeting. PotionUse picks a downed player in range and hands the item to the user's
 * RescueChannel.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Seelenanker;

[HarmonyPatch(typeof(Player), "Awake")]
static class PlayerSetup
{
    /// <summary>
    /// Each component is added only if absent, so a second Awake on the same object does not stack
    /// duplicates.
    /// </summary>
    static void Postfix(Player __instance)
    {
        if (!__instance.GetComponent<RevivalState>()) __instance.gameObject.AddComponent<RevivalState>();
        if (!__instance.GetComponent<DownedIndicator>()) __instance.gameObject.AddComponent<DownedIndicator>();
        if (!__instance.GetComponent<RescueChannel>()) __instance.gameObject.AddComponent<RescueChannel>();
    }
}

[HarmonyPatch(typeof(Player), "Load")]
static class LoadedPlayer
{
    static void Postfix(Player __instance)
    {
        // Saved revival state is restored before broken totems are normalized, and both run after
        // vanilla Load has filled the player.
        RevivalState.Of(__instance)?.RestoreAfterLoad();
        Plugin.NormalizeBrokenTotems(__instance);
    }
}

[HarmonyPatch(typeof(Character), "CheckDeath")]
static class CheckDeath
{
    /// <summary>
    /// Priority.First puts this ahead of other CheckDeath prefixes. Because of short-circuiting,
    /// InterceptDeath is only asked when a state exists, it is not finalizing and health is at or
    /// below zero. When it returns true, vanilla CheckDeath is skipped and the player stays downed.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Character __instance)
    {
        var state = RevivalState.Of(__instance);
        return state == null || state.Finalizing || __instance.GetHealth() > 0 || !state.InterceptDeath();
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
static class DirectDeath
{
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Player __instance) => RevivalState.Of(__instance)?.InterceptDeath() != true;
    static void Postfix(Player __instance)
    {
        // Runs only for a death the revival state let through (Finalizing); it clears the vanilla
        // death pin left at the player.
        if (RevivalState.Of(__instance)?.Finalizing == true) RevivalUi.RemoveVanillaDeathPinAt(__instance);
    }
}

[HarmonyPatch(typeof(Character), "SetHealth")]
static class HealthGuard
{
    /// <summary>
    /// Rewrites the requested health only on the owning client and never while finalizing. Downed
    /// always forces 1. Protected only allows raising: current 40 with a request of 10 keeps 40,
    /// and current 0.5 with a request of 0 becomes 1.
    /// </summary>
    static void Prefix(Character __instance, ref float health)
    {
        var state = RevivalState.Of(__instance);
        if (state == null || state.Finalizing || !state.Owned) return;
        if (state.Downed) health = 1;
        else if (state.Protected) health = Mathf.Max(health, __instance.GetHealth(), 1);
    }
}

/// <summary>
/// Both damage entry points are skipped while Protected. A player without state, or any non-player
/// Character, takes damage normally.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
static class DamageGuard { static bool Prefix(Character __instance) => RevivalState.Of(__instance)?.Protected != true; }
[HarmonyPatch(typeof(Character), "ApplyDamage")]
static class DirectDamageGuard { static bool Prefix(Character __instance) => RevivalState.Of(__instance)?.Protected != true; }

[HarmonyPatch(typeof(Skills), "OnDeath")]
static class OptionalSkillLoss { internal static bool Suppress; static bool Prefix() => !Suppress && LifeWindow.SkillLossOnFinalDeath; }
[HarmonyPatch(typeof(Skills), "Clear")]
static class OptionalFullSkillReset { static bool Prefix() => !OptionalSkillLoss.Suppress; }

[HarmonyPatch(typeof(Player), "SetControls")]
static class Controls { static bool Prefix(Player __instance) { if (!RevivalState.IsDown(__instance)) return true; __instance.SetMoveDir(Vector3.zero); return false; }}
[HarmonyPatch(typeof(Player), "TakeInput")]
static class InputGuard { static void Postfix(Player __instance, ref bool __result) { if (RevivalState.IsDown(__instance)) __result = false; }}
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
static class AttackGuard { static bool Prefix(Humanoid __instance, ref bool __result) { if (!RevivalState.IsDown(__instance)) return true; __result = false; return false; }}
[HarmonyPatch(typeof(Player), "Interact")]
static class InteractGuard { static bool Prefix(Player __instance) => !RevivalState.IsDown(__instance); }
[HarmonyPatch(typeof(Player), "AutoPickup")]
static class PickupGuard { static bool Prefix(Player __instance) => !RevivalState.IsDown(__instance); }

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
static class DownedTargetGuard
{
    /// <summary>
    /// Reads the private target through reflection on every AI update and clears it when that
    /// target is downed, so the monster has to choose another target.
    /// </summary>
    static void Prefix(MonsterAI __instance)
    {
        var field = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        if (RevivalState.IsDown(field.GetValue(__instance) as Character)) field.SetValue(__instance, null);
    }
}
[HarmonyPatch(typeof(Player), "InGhostMode")]
static class DownedHuntTargetGuard
{
    /// <summary>
    /// Downed players report ghost mode, so game code that tests InGhostMode treats them as it
    /// treats ghosts.
    /// </summary>
    static void Postfix(Player __instance, ref bool __result)
    { if (RevivalState.IsDown(__instance)) __result = true; }
}

[HarmonyPatch(typeof(Player), "StartGuardianPower")]
static class PowerStartGuard { static bool Prefix(Player __instance, ref bool __result) { if (!RevivalState.IsDown(__instance)) return true; __result = false; return false; }}
[HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
static class PowerActivationGuard { static bool Prefix(Player __instance, ref bool __result) { if (!RevivalState.IsDown(__instance)) return true; __result = false; return false; }}
[HarmonyPatch(typeof(Player), "TeleportTo")]
static class TeleportGuard { static bool Prefix(Player __instance, ref bool __result) { if (!RevivalState.IsDown(__instance)) return true; __result = false; return false; }}

[HarmonyPatch(typeof(InventoryGui), "Show")]
static class InventoryGuard
{
    static bool Prefix()
    {
        // The downed local player cannot open the inventory. Otherwise broken totems are
        // normalized before the window shows.
        if (RevivalState.IsDown(Player.m_localPlayer)) return false;
        Plugin.NormalizeBrokenTotems(Player.m_localPlayer);
        return true;
    }
}

[HarmonyPatch(typeof(InventoryGui), "CanRepair")]
static class BrokenAnchorRepairEligibility
{
    static void Postfix(ItemDrop.ItemData item, ref bool __result)
    {
        // Forces a broken totem to count as repairable, but only while the local player stands at
        // a station that IsBlackForge accepts.
        if (item?.m_dropPrefab && item.m_dropPrefab.name == Plugin.BrokenTotem &&
            Plugin.IsBlackForge(Player.m_localPlayer?.GetCurrentCraftingStation())) __result = true;
    }
}

[HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
static class BrokenAnchorRepairAction
{
    /// <summary>
    /// Vanilla RepairOneItem is skipped when TryRepairBrokenTotem reports that it handled a broken
    /// totem.
    /// </summary>
    static bool Prefix() => !Plugin.TryRepairBrokenTotem();
}

[HarmonyPatch(typeof(Player), "GetHoverText")]
static class Hover
{
    static void Postfix(Player __instance, ref string __result)
    {
        double deadline = RevivalState.RemoteDeadline(__instance);
        // A deadline of zero or less means the player is not downed, so the vanilla hover text
        // stays.
        if (deadline <= 0) return;
        __result = __instance.GetPlayerName() + "\n<color=#70e4cb>" + string.Format(Localization.instance.Localize("$sa_downed"),
            LifeWindow.Remaining(deadline, RevivalState.Now)) + "</color>\n" + Localization.instance.Localize("$sa_hint");
    }
}

[HarmonyPatch(typeof(Humanoid), "UseItem")]
static class PotionUse
{
    /// <summary>
    /// The hovered player wins if it qualifies. Otherwise the nearest candidate strictly under 3.01
    /// m is chosen, and IsCandidate's RescueDistance limit also applies. With RescueDistance 5 and
    /// candidates at 2.5 m and 4 m, the one at 2.5 m is picked; with only the 4 m one, none is.
    /// </summary>
    private static Player FindTarget(Player user)
    {
        GameObject hover = user.GetHoverObject();
        var hovered = hover ? hover.GetComponentInParent<Player>() : null;
        if (IsCandidate(user, hovered)) return hovered;
        Player nearest = null; float best = 3.01f;
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (!IsCandidate(user, candidate)) continue;
            float distance = Vector3.Distance(user.transform.position, candidate.transform.position);
            if (distance < best) { nearest = candidate; best = distance; }
        }
        return nearest;
    }
    private static bool IsCandidate(Player user, Player candidate)
    {
        // A candidate must be another player whose replicated downed deadline is still in the
        // future and who is within rescue distance.
        return candidate && candidate != user && RevivalState.RemoteDeadline(candidate) > RevivalState.Now &&
            Vector3.Distance(user.transform.position, candidate.transform.position) <= LifeWindow.RescueDistance;
    }
    static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // A downed user can use no item at all. Any item other than the potion falls through to
        // vanilla.
        if (RevivalState.IsDown(__instance)) return false;
        if (item == null || !item.m_dropPrefab || item.m_dropPrefab.name != Plugin.Potion) return true;
        if (!LifeWindow.PotionEnabled)
        {
            Plugin.LogInfo("Eir's Breath use rejected: potion revival is disabled by server configuration.");
            return false;
        }
        if (__instance is not Player user || user != Player.m_localPlayer || user.IsDead())
        {
            Plugin.LogInfo("Eir's Breath use rejected: user is not the living local player.");
            return false;
        }
        Player target = FindTarget(user);
        // The target's cooldown is checked before anything else is validated. The shown wait is
        // rounded up, with a minimum of 1: 2.2 s left shows 3.
        double cooldown = target ? RevivalState.RemoteCooldown(target) : 0;
        if (cooldown > RevivalState.Now)
        {
            user.Message(MessageHud.MessageType.Center, string.Format(
                Localization.instance.Localize("$sa_cooldown"),
                Math.Max(1, (int)Math.Ceiling(cooldown - RevivalState.Now))));
            return false;
        }
        // The potion only works as a hotbar or direct use. Opening from the inventory GUI, a
        // foreign source inventory, or an item no longer held is rejected, as is a target that
        // LifeWindow.CanRescue refuses.
        if (fromInventoryGui || !target || target == user ||
            (inventory != null && inventory != user.GetInventory()) || !user.GetInventory().ContainsItem(item) ||
            !LifeWindow.CanRescue(RevivalState.RemoteDeadline(target), RevivalState.Now,
                Vector3.Distance(user.transform.position, target.transform.position), !user.IsDead()))
        {
            Plugin.LogInfo("Eir's Breath use rejected: target=" + (target ? target.GetPlayerName() : "none") +
                ", fromInventory=" + fromInventoryGui + ", sourceInventoryValid=" +
                (inventory == null || inventory == user.GetInventory()) + ", itemPresent=" + user.GetInventory().ContainsItem(item) + ".");
            Plugin.Say(user, "$sa_invalid");
            return false;
        }
        var channel = user.GetComponent<RescueChannel>();
        // Adds the channel if Awake did not already. Vanilla UseItem is skipped for the potion on
        // every path, so the channel decides when the item is spent.
        if (!channel) channel = user.gameObject.AddComponent<RescueChannel>();
        Plugin.LogInfo("Eir's Breath revival started for " + target.GetPlayerName() + " at " +
            Vector3.Distance(user.transform.position, target.transform.position).ToString("0.00") + " m.");
        channel.Begin(target, item, inventory ?? user.GetInventory());
        return false;
    }
}
