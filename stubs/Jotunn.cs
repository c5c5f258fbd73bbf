// Stand-in for the Jotunn mod library: a small working replacement of the calls the plugin makes. Items are
// cloned from vanilla prefabs with their recipes, registered in ObjectDB with status effects and fermenter
// conversions, translations go into the game's Localization, and settings bind through the loader's config.
// Synced settings are the session's: every peer here shares the one config.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcement, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = enforcement;
            EnforceSameVersion = versionStrictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// The synced flag is ignored here, whereas Jotunn marks such an entry as admin-only and
        /// syncs its value from the server.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null)
        {
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
        }
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public sealed class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float Weight { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public sealed class FermenterConversionConfig
    {
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public string Station { get; set; } = "fermenter";
        public int ProducedItems { get; set; } = 4;
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            foreach (var token in tokenValue) Localization.instance.AddWord(language, token.Key, token.Value);
        }
    }

    public sealed class CustomRecipe
    {
        public CustomRecipe(Recipe recipe) => Recipe = recipe;

        public Recipe Recipe { get; }
    }

    public sealed class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here, whereas Jotunn uses it to resolve the effect's mock
        /// references to vanilla assets.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public sealed class CustomItemConversion
    {
        public CustomItemConversion(FermenterConversionConfig config) => Config = config;

        public FermenterConversionConfig Config { get; }
    }

    /// <summary>An inactive clone of a vanilla item prefab under a new name, with its recipe when a station is named.</summary>
    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            var vanilla = Managers.PrefabManager.Instance.GetPrefab(basePrefabName) ??
                throw new InvalidOperationException("No vanilla prefab " + basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(vanilla, Vector3.zero, Quaternion.identity);
            ItemPrefab.SetActive(false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            shared.m_name = itemConfig.Name;
            shared.m_description = itemConfig.Description;
            shared.m_icons = new[] { itemConfig.Icon };
            shared.m_weight = itemConfig.Weight;
            if (string.IsNullOrEmpty(itemConfig.CraftingStation)) return;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = itemConfig.Amount;
            recipe.m_enabled = itemConfig.Enabled;
            recipe.m_craftingStation = Managers.PrefabManager.Instance.GetPrefab(itemConfig.CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_minStationLevel = itemConfig.MinStationLevel;
            recipe.m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover
            }).Where(r => r.m_resItem).ToArray();
            Recipe = new CustomRecipe(recipe);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        private readonly CustomLocalization localization = new();

        public static LocalizationManager Instance { get; } = new();

        public CustomLocalization GetLocalization() => localization;
    }

    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        /// <summary>Raised by the host once its vanilla prefabs and ObjectDB exist.</summary>
        public static Action OnVanillaPrefabsAvailable;

        /// <summary>Items registered in ObjectDB, then the scene's prefabs.</summary>
        public GameObject GetPrefab(string name)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return item ? item : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        /// <summary>
        /// Writes into the live ObjectDB at once, so ObjectDB.instance must already exist; Jotunn
        /// keeps the item and adds it to each ObjectDB as that loads.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            var db = ObjectDB.instance;
            if (db.GetItemPrefab(customItem.ItemPrefab.name)) return false;
            db.m_items.Add(customItem.ItemPrefab);
            if (customItem.Recipe != null) db.m_recipes.Add(customItem.Recipe.Recipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            var db = ObjectDB.instance;
            var effect = customStatusEffect.StatusEffect;
            if (db.GetStatusEffect(effect.NameHash())) return false;
            db.m_StatusEffects.Add(effect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            var config = itemConversion.Config;
            var fermenter = PrefabManager.Instance.GetPrefab(config.Station)?.GetComponent<Fermenter>();
            var from = PrefabManager.Instance.GetPrefab(config.FromItem)?.GetComponent<ItemDrop>();
            var to = PrefabManager.Instance.GetPrefab(config.ToItem)?.GetComponent<ItemDrop>();
            if (!fermenter || !from || !to) return false;
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = config.ProducedItems });
            return true;
        }
    }
}
