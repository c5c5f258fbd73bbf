/*
 * Presentation for revivals: a sound, three status icons and a spark visual. LoadAudio is a
 * coroutine that writes the embedded MP3 into the cache folder and loads it as an AudioClip.
 * Register creates the grace, totem grace and cooldown status effects through Jotunn. Play and
 * PlayCooldown need Register to have run first, or they fall back to log messages. Play and Stop
 * drive the grace icon and the RevivalSparkController together. ResolveSparkMaterial borrows a
 * particle material from game prefabs and caches it, and PlayApplication plays the helper's
 * interact gesture toward the target.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Seelenanker;

internal static class RevivalEffects
{
    internal const string StatusName = "SA_RevivalGlow";
    internal const string TotemStatusName = "SA_TotemRevivalGlow";
    internal const string CooldownStatusName = "SA_RevivalCooldown";
    /// <summary>
    /// Cached after the first successful lookup; stays null while nothing suitable is found.
    /// </summary>
    private static Material sparkMaterial;
    private static StatusEffect glowEffect;
    private static StatusEffect totemGlowEffect;
    private static StatusEffect cooldownEffect;
    private static AudioClip revivalClip;
    /// <summary>
    /// Stays null until LoadAudio succeeds.
    /// </summary>
    internal static AudioClip RevivalAudioClip => revivalClip;

    internal static IEnumerator LoadAudio()
    {
        string cache = Path.Combine(BepInEx.Paths.CachePath, "SoulAnchor");
        string path = Path.Combine(cache, "elemental-magic-spell-cast-d-228349.mp3");
        // Extraction sits in its own try because C# forbids yield return inside a try with a catch
        // clause. File.Create overwrites any earlier copy.
        try
        {
            Directory.CreateDirectory(cache);
            using Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Seelenanker.revival_sound.mp3") ??
                throw new InvalidOperationException("Embedded revival sound is missing.");
            using FileStream target = File.Create(path);
            source.CopyTo(target);
        }
        catch (Exception ex)
        {
            Plugin.Log("Revival sound extraction failed: " + ex.Message);
            yield break;
        }

        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log("Revival sound loading failed: " + request.error);
            yield break;
        }
        revivalClip = DownloadHandlerAudioClip.GetContent(request);
        if (revivalClip) revivalClip.name = "SoulAnchor_ElementalMagicSpellCastD";
    }

    internal static void Register(Sprite potionIcon, Sprite totemIcon, Sprite cooldownIcon)
    {
        // Durations are taken from config at registration; Play and PlayCooldown overwrite them
        // before each use.
        glowEffect = CreateStatus(StatusName, "$sa_grace", "$sa_grace_desc", potionIcon, (float)LifeWindow.GraceSeconds);
        totemGlowEffect = CreateStatus(TotemStatusName, "$sa_totem_grace", "$sa_totem_grace_desc", totemIcon, (float)LifeWindow.GraceSeconds);
        cooldownEffect = CreateStatus(CooldownStatusName, "$sa_revival_cooldown", "$sa_revival_cooldown_desc", cooldownIcon,
            (float)LifeWindow.RevivalCooldownSeconds);
    }

    private static StatusEffect CreateStatus(string id, string name, string tooltip, Sprite icon,
        float duration)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = id;
        effect.m_name = name;
        effect.m_tooltip = tooltip;
        effect.m_icon = icon;
        effect.m_ttl = duration;
        // Only the cooldown effect displays a cooldown icon.
        effect.m_cooldownIcon = id == CooldownStatusName;
        // A failed registration only logs; the effect object is still returned and used.
        if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            Plugin.Log("Could not register status " + id + ". Gameplay remains functional.");
        return effect;
    }

    internal static void Play(Player player, bool fromTotem)
    {
        if (!player) return;
        try
        {
            StatusEffect effect = fromTotem ? totemGlowEffect : glowEffect;
            if (effect && LifeWindow.GraceSeconds > 0)
            {
                // Refreshing the TTL and then removing and re-adding restarts the timer with the
                // current grace length.
                effect.m_ttl = (float)LifeWindow.GraceSeconds;
                player.GetSEMan().RemoveStatusEffect(effect, true);
                player.GetSEMan().AddStatusEffect(effect, true, 0, 0, -1);
                var active = player.GetSEMan().GetStatusEffect(effect.NameHash());
                Plugin.LogInfo("Revival status active=" + (active != null) + ", icon=" + (active && active.m_icon ? "ready" : "missing") + ".");
            }
            else Plugin.Log("Revival status object is unavailable; protection remains active.");
        }
        catch (Exception ex) { Plugin.Log("Revival status icon skipped: " + ex); }
        // Kept in a separate try so that a failure of the status icon does not stop the sparks.
        try
        {
            var controller = player.GetComponent<RevivalSparkController>();
            if (!controller) controller = player.gameObject.AddComponent<RevivalSparkController>();
            controller.Begin(LifeWindow.GraceSeconds, ResolveSparkMaterial(), ModSettings.EffectStrength.Value, ModSettings.EffectVolume.Value, fromTotem);
        }
        catch (Exception ex) { Plugin.Log("Revival visual skipped: " + ex); }
    }

    /// <summary>
    /// Returns whether the cooldown effect is active afterwards. It is false with no player, before
    /// Register, when seconds is zero or less, or on an exception.
    /// </summary>
    internal static bool PlayCooldown(Player player, double seconds)
    {
        if (!player || !cooldownEffect || seconds <= 0) return false;
        try
        {
            cooldownEffect.m_ttl = (float)seconds;
            player.GetSEMan().RemoveStatusEffect(cooldownEffect, true);
            player.GetSEMan().AddStatusEffect(cooldownEffect, true, 0, 0, -1);
            return player.GetSEMan().GetStatusEffect(cooldownEffect.NameHash()) != null;
        }
        catch (Exception ex)
        {
            Plugin.Log("Cooldown status skipped: " + ex.Message);
            return false;
        }
    }

    internal static void StopCooldown(Player player)
    {
        if (!player) return;
        // Removed by name hash, so no effect object is needed.
        try { player.GetSEMan().RemoveStatusEffect(CooldownStatusName.GetStableHashCode(), true); }
        catch (Exception ex) { Plugin.Log("Cooldown icon cleanup skipped: " + ex.Message); }
    }

    internal static void Stop(Player player)
    {
        if (!player) return;
        // Both grace variants are removed, because the caller does not say which one was applied.
        try { player.GetSEMan().RemoveStatusEffect(StatusName.GetStableHashCode(), true); player.GetSEMan().RemoveStatusEffect(TotemStatusName.GetStableHashCode(), true); }
        catch (Exception ex) { Plugin.Log("Revival icon cleanup skipped: " + ex.Message); }
        try { player.GetComponent<RevivalSparkController>()?.Finish(); }
        catch (Exception ex) { Plugin.Log("Revival spark cleanup skipped: " + ex.Message); }
    }

    /// <summary>
    /// Tries the named prefabs first, then the start effects of the Lightning status and
    /// MeadHealthMedium's consume effect. The first particle renderer with a material wins. A null
    /// result is not cached, so the next call searches again.
    /// </summary>
    private static Material ResolveSparkMaterial()
    {
        if (sparkMaterial) return sparkMaterial;
        foreach (string name in new[] { "fx_chainlightning_hit", "ChainLightning", "ChainLightningRed", "vfx_Potion_health_medium" })
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            var renderer = prefab ? prefab.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
            if (renderer && renderer.sharedMaterial) return sparkMaterial = renderer.sharedMaterial;
        }
        foreach (string source in new[] { "Lightning", "MeadHealthMedium" })
        {
            StatusEffect effect = source == "Lightning" ? ObjectDB.instance?.GetStatusEffect("Lightning".GetStableHashCode()) :
                PrefabManager.Instance.GetPrefab(source)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_consumeStatusEffect;
            if (effect?.m_startEffects?.m_effectPrefabs == null) continue;
            foreach (var data in effect.m_startEffects.m_effectPrefabs)
            {
                var renderer = data.m_prefab ? data.m_prefab.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
                if (renderer && renderer.sharedMaterial) return sparkMaterial = renderer.sharedMaterial;
            }
        }
        return null;
    }

    internal static void PlayApplication(Player helper, Player target)
    {
        try
        {
            // The gesture is skipped while the helper is dead, downed, attacking or dodging, so it
            // never interrupts those actions.
            if (!helper || !target || helper.IsDead() || RevivalState.IsDown(helper) || helper.InAttack() || helper.InDodge()) return;
            // DoInteractAnimation is called through reflection, with the target object as its
            // argument.
            AccessTools.Method(typeof(Humanoid), "DoInteractAnimation")
                .Invoke(helper, new object[] { target.gameObject });
        }
        catch (Exception ex) { Plugin.Log("Revival gesture skipped: " + ex.Message); }
    }
}
