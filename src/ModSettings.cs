/*
 * Binds the mod's configuration entries and copies the gameplay values into the static LifeWindow
 * rules that the revival code reads. Every entry is bound with synced set to true, and every
 * numeric entry has an acceptable range. ApplyRuntime dereferences the entries, so it only works
 * after Bind has assigned them, and Bind calls it once at its end. ParseRecipe turns an
 * "Item:count" list into requirement configs and falls back to a second string when nothing valid
 * is found. LifeWindow holds pure time and distance checks, with defaults that match the config
 * defaults.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;

namespace Seelenanker
{
    // Live server options.
    internal static class ModSettings
    {
        internal static ConfigEntry<float> RescueTime, Cooldown, RestoredHealth;
        internal static ConfigEntry<float> ProtectionTime, RevivalDuration;
        internal static ConfigEntry<bool> TotemEnabled, PotionEnabled, SkillLossOnFinalDeath;
        internal static ConfigEntry<float> EffectVolume, EffectStrength;
        internal static ConfigEntry<string> TotemRecipe, MeadRecipe;
        internal static ConfigEntry<int> TotemCraftAmount, FermenterYield;

        internal static void Bind(ConfigFile config)
        {
            // Each numeric entry carries an AcceptableValueRange, so BepInEx keeps its value
            // inside that range; rescue time therefore stays between 5 and 600 seconds.
            RescueTime = config.BindConfig("Gameplay", "Rescue time (seconds)", 60f,
                "How long a downed player can be rescued.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(5f, 600f));
            Cooldown = config.BindConfig("Gameplay", "Revival cooldown (seconds)", 30f,
                "Minimum time before the same player can be revived again.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 600f));
            // This is stored as a percent, and ApplyRuntime divides it by 100, so the default 40
            // becomes a health fraction of 0.4.
            RestoredHealth = config.BindConfig("Gameplay", "Restored health (percent)", 40f,
                "Percentage of maximum health restored by either revival method.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(1f, 100f));
            ProtectionTime = config.BindConfig("Gameplay", "Protection duration (seconds)", 5f,
                "Damage immunity and revival-effect duration after revival.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 60f));
            // Unlike the gameplay entries around it, this value is not copied into LifeWindow by
            // ApplyRuntime.
            RevivalDuration = config.BindConfig("Gameplay", "Ally revival duration (seconds)", 1.5f,
                "How long Eir's Breath must be applied before the rescue request is sent.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 10f));
            SkillLossOnFinalDeath = config.BindConfig("Gameplay", "Skill loss on final death", true,
                "If disabled, final death still creates a tombstone but does not lower skills.",
                synced: true);
            TotemEnabled = config.BindConfig("Items", "Enable Soul Anchor", true,
                "Enables automatic self-revival and its crafting recipe.", synced: true);
            PotionEnabled = config.BindConfig("Items", "Enable Eirs Breath", true,
                "Enables ally revival and the mead-mixture recipe.", synced: true);
            // The recipe entries are plain strings in the comma-separated Item:count form that
            // ParseRecipe reads, and they are not checked when bound.
            TotemRecipe = config.BindConfig("Recipes", "Soul Anchor ingredients",
                "TrophyGreydwarfShaman:1,TrophyWolf:1,TrophyLox:1,FineWood:10",
                "Comma-separated prefab names and amounts, for example FineWood:10.",
                synced: true);
            TotemCraftAmount = config.BindConfig("Recipes", "Soul Anchor crafted amount", 1,
                "Number of Soul Anchors created per craft.", synced: true,
                acceptableValues: new AcceptableValueRange<int>(1, 100));
            MeadRecipe = config.BindConfig("Recipes", "Eirs Brew ingredients",
                "Honey:20,Cloudberry:20,Bloodbag:10,FreezeGland:5,Thistle:10",
                "Comma-separated prefab names and amounts used at the mead ketill.",
                synced: true);
            FermenterYield = config.BindConfig("Recipes", "Eirs Breath fermenter yield", 6,
                "Number of Eir's Breath potions produced from one mixture.", synced: true,
                acceptableValues: new AcceptableValueRange<int>(1, 100));
            // The effect entries, like the recipe entries, are not copied by ApplyRuntime.
            EffectVolume = config.BindConfig("Effects", "Revival effect volume", 1f,
                "Volume multiplier for revival sounds. 0 is silent.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 2f));
            EffectStrength = config.BindConfig("Effects", "Revival effect strength", 1f,
                "Multiplier for particles and revival light. 0 disables the visual burst and sparks.",
                synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 3f));
            // This pushes the freshly bound gameplay values into LifeWindow, so the rules stop
            // using their built-in defaults.
            ApplyRuntime();
        }

        // Accepts "Item:count,Item:count"; invalid input keeps the shipped fallback.
        internal static RequirementConfig[] ParseRecipe(string text, string fallback)
        {
            var requirements = new List<RequirementConfig>();
            // Null or whitespace text is swapped for the fallback before splitting. Each pair
            // needs exactly one colon, a non-empty name and a positive integer count, and anything
            // else is skipped, so "FineWood:10,Stone,Resin:0" yields only FineWood with 10.
            foreach (string pair in (string.IsNullOrWhiteSpace(text) ? fallback : text).Split(','))
            {
                string[] parts = pair.Trim().Split(':');
                if (parts.Length == 2 && parts[0].Length > 0 &&
                    int.TryParse(parts[1], out var amount) && amount > 0)
                    requirements.Add(new RequirementConfig(parts[0].Trim(), amount, 0, true));
            }
            // If no pair survived, the fallback is parsed once. The text != fallback test stops
            // the recursion, so a fallback with no valid pair returns an empty array.
            if (requirements.Count == 0 && text != fallback) return ParseRecipe(fallback, fallback);
            return requirements.ToArray();
        }

        internal static void ApplyRuntime()
        {
            // Only the gameplay rules are copied here; later changes take effect only when this
            // method runs again.
            LifeWindow.RescueSeconds = RescueTime.Value;
            LifeWindow.RevivalCooldownSeconds = Cooldown.Value;
            LifeWindow.RestoredHealthFraction = RestoredHealth.Value / 100f;
            LifeWindow.GraceSeconds = ProtectionTime.Value;
            LifeWindow.TotemEnabled = TotemEnabled.Value;
            LifeWindow.PotionEnabled = PotionEnabled.Value;
            LifeWindow.SkillLossOnFinalDeath = SkillLossOnFinalDeath.Value;
        }
    }

    // Deterministic rules for a single downed player's life counter.
    public static class LifeWindow
    {
        /// <summary>
        /// These defaults equal the config defaults, so the rules behave the same before
        /// ApplyRuntime first runs.
        /// </summary>
        public static double RescueSeconds { get; internal set; } = 60.0;
        public static double GraceSeconds { get; internal set; } = 5.0;
        public static double RevivalCooldownSeconds { get; internal set; } = 30.0;
        public static float RestoredHealthFraction { get; internal set; } = 0.4f;
        public static bool TotemEnabled { get; internal set; } = true;
        public static bool PotionEnabled { get; internal set; } = true;
        public static bool SkillLossOnFinalDeath { get; internal set; } = true;
        /// <summary>
        /// CanRescue compares against this inclusively, so a rescuer exactly 3.0 away still
        /// qualifies.
        /// </summary>
        public const float RescueDistance = 3.0f;
        /// <summary>
        /// All three conditions must hold. Because deadline &gt; now is strict, rescue is refused
        /// at the exact deadline instant, while Expired already reports true.
        /// </summary>
        public static bool CanRescue(double deadline, double now, float distance, bool rescuerAlive)
        { return deadline > now && distance <= RescueDistance && rescuerAlive; }
        /// <summary>
        /// A deadline of 0 or less means no window is running, and it never counts as expired.
        /// </summary>
        public static bool Expired(double deadline, double now) { return deadline > 0 && now >= deadline; }
        /// <summary>
        /// The remaining time is rounded up, so 4.2 seconds left shows 5, and a past deadline
        /// clamps to 0.
        /// </summary>
        public static int Remaining(double deadline, double now)
        { return Math.Max(0, (int)Math.Ceiling(deadline - now)); }
    }
}
