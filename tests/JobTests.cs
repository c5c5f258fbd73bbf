/*
 * Plays each job of the plugin through the example host using the static helpers of World. Join
 * adds a player, Run takes a text command such as give, hit, craft or relog, and Host.Wait lets
 * time pass. Message, Pins, State and Count read back what a peer sees. Settings changed inside
 * With hold only for its block, as the last asserts of the settings test show. Each test joins its
 * own players, so lights, markers and tombstones are told apart by distance to them.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Seelenanker.Tests.World;

namespace Seelenanker.Tests;

/// <summary>One test for each job the plugin does, played through the example host.</summary>
public class JobTests
{
    [Fact]
    public void Load_binds_the_settings_adds_texts_patches_the_game_and_loads_the_sound()
    {
        // Only lines holding " = " are settings, and 14 of them must be bound; the 0.1 s ally
        // revival duration is what the Eirs Breath test waits past.
        string[] values = File.ReadAllLines(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg")).Where(l => l.Contains(" = ")).ToArray();
        Assert.Equal(14, values.Length);
        Assert.Contains("Ally revival duration (seconds) = 0.1", values);
        // The rescue window defaults to 5 seconds; the countdown and message checks in later tests
        // start from it.
        Assert.Equal(5, LifeWindow.RescueSeconds);
        Assert.Equal("Soul Anchor", Localization.instance.Localize("$sa_totem"));
        Localization.instance.SetLanguage("German");
        Assert.Equal("Seelenanker", Localization.instance.Localize("$sa_totem"));
        Localization.instance.SetLanguage("English");
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Character) && m.Name == "CheckDeath");
        Assert.True(RevivalEffects.RevivalAudioClip);
        Assert.Contains("Soul Anchor 1.0.1 by selveRo loaded. Rescue window: 5s", StartLog);
        Assert.DoesNotContain("Missing embedded icon", StartLog);
    }

    [Fact]
    public void Items_are_registered_with_their_own_look_and_a_player_crafts_and_ferments_them()
    {
        // An instantiated clone shares the vanilla material unless it is tinted, so the untouched
        // shaman trophy stays white while the totem, broken totem and potion each get a colour of
        // their own.
        Color Tint(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<Renderer>().sharedMaterial.color;
        foreach (string item in new[] { Plugin.Totem, Plugin.BrokenTotem, Plugin.Potion, Plugin.MeadBase })
            Assert.True(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single());
        Assert.Equal(Color.white, Tint("TrophyGreydwarfShaman"));
        Assert.NotEqual(Color.white, Tint(Plugin.Totem));
        Assert.NotEqual(Tint(Plugin.Totem), Tint(Plugin.BrokenTotem));
        Assert.NotEqual(Color.white, Tint(Plugin.Potion));
        var p = Join("Ida", 2000);
        foreach (string give in new[] { "TrophyGreydwarfShaman 1", "TrophyWolf 1", "TrophyLox 1", "FineWood 10", "Honey 20", "Cloudberry 20", "Bloodbag 10", "FreezeGland 5", "Thistle 10" })
            Run("give Ida " + give);
        Run("station Ida blackforge");
        Assert.Equal("Ida crafts SoulAnchor", Run("craft Ida SoulAnchor"));
        Run("station Ida piece_MeadCauldron");
        Assert.Equal("Ida crafts EirsBrew", Run("craft Ida EirsBrew"));
        // Fermenting turns the one MeadBase into potions at the default yield of 6, which leaves
        // no MeadBase, FineWood or Honey behind.
        Run("ferment Ida");
        Assert.Equal(1, Count(p, Plugin.Totem));
        Assert.Equal(6, Count(p, Plugin.Potion));
        Assert.Equal(0, Count(p, Plugin.MeadBase) + Count(p, "FineWood") + Count(p, "Honey"));
    }

    [Fact]
    public void A_changed_setting_reaches_the_rules_on_the_next_frame()
    {
        var fermenter = ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>();
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == Plugin.Totem);
        // Inside the block the new values must already show in the fermenter conversion, in the
        // recipe's single requirement and amount, and in the rescue window.
        With(new[] { "Eirs Breath fermenter yield = 8", "Soul Anchor ingredients = FineWood:3", "Soul Anchor crafted amount = 2", "Rescue time (seconds) = 20" }, () =>
        {
            Assert.Equal(8, fermenter.m_conversion.Single().m_producedItems);
            Assert.Equal(("FineWood", 3), (recipe.m_resources.Single().m_resItem.name, recipe.m_resources.Single().m_amount));
            Assert.Equal(2, recipe.m_amount);
            Assert.Equal(20, LifeWindow.RescueSeconds);
        });
        // Turning both items off disables the recipe and removes the conversion, rather than
        // setting its yield to zero.
        With(new[] { "Enable Soul Anchor = false", "Enable Eirs Breath = false" }, () =>
        {
            Assert.False(recipe.m_enabled);
            Assert.Empty(fermenter.m_conversion);
        });
        // After the block the defaults are back: the recipe is enabled and its one conversion
        // yields 6 again.
        Assert.True(recipe.m_enabled);
        Assert.Equal(6, fermenter.m_conversion.Single().m_producedItems);
    }

    [Fact]
    public void A_lethal_hit_leaves_the_player_downed_with_a_countdown()
    {
        var p = Join("Dan", 4000);
        // 150 damage would kill, but the player is instead held at 1 health, not dead, with a
        // deadline later than now.
        Run("hit Dan 150");
        Assert.True(State(p).Downed);
        Assert.False(p.IsDead());
        Assert.Equal(1, p.GetHealth());
        Assert.True(RevivalState.RemoteDeadline(p) > RevivalState.Now);
        // Right after the hit the full 5 seconds remain; after 1.1 s about 3.9 s are left, and the
        // countdown shows that as 4.
        Assert.Equal("Only 5 seconds remain!", Message("Dan"));
        Host.Wait(1.1);
        Assert.StartsWith("Downed – 4 s left to be rescued", Message("Dan"));
    }

    [Fact]
    public void Pressing_R_gives_up_into_final_death()
    {
        var p = Join("Gus", 5000);
        Run("hit Gus 150");
        // Pressing R while downed ends the downed state at once in a real death.
        Run("press Gus R");
        Assert.True(p.IsDead());
        Assert.False(State(p).Downed);
    }

    [Fact]
    public void The_rescue_window_running_out_ends_in_final_death_with_tombstone_skill_loss_and_marker()
    {
        var p = Join("Eve", 6000);
        // The three FineWood given before the hit must end up in Eve's tombstone.
        Run("give Eve FineWood 3");
        Run("hit Eve 150");
        // After 2.3 s, 2.7 s of the 5 s window remain and the message shows 3; 3 s more make 5.3
        // s, which is past the deadline.
        Host.Wait(2.3);
        Assert.Equal("Only 3 seconds remain!", Message("Eve"));
        Host.Wait(3);
        Assert.True(p.IsDead());
        Assert.Equal(3, Object.FindObjectsOfType<TombStone>().Single(t => t.m_ownerName == "Eve").m_inventory.CountItems("FineWood"));
        // The third argument is the precision: after the death, the Run skill must equal 19 to 3
        // decimal places.
        Assert.Equal(19, p.GetSkills().m_skillLevels["Run"], 3);
        Assert.Contains(Pins(Host.Peer("Eve")), pin => pin.m_name == "$sa_last_death");
    }

    [Fact]
    public void An_anchor_breaks_and_revives_on_a_lethal_hit()
    {
        var p = Join("Ann", 7000);
        Run("give Ann SoulAnchor");
        // With an anchor in the bag, a 500 hit doesn't down her. She is set to 40 health, and her
        // only item becomes a broken anchor at durability 0.
        Run("hit Ann 500");
        Assert.False(State(p).Downed);
        Assert.Equal(40, p.GetHealth());
        var broken = p.GetInventory().GetAllItems().Single();
        Assert.Equal((Plugin.BrokenTotem, 0f), (broken.m_dropPrefab.name, broken.m_durability));
        Assert.StartsWith("Your Soul Anchor breaks and saves you!", Message("Ann"));
    }

    [Fact]
    public void A_helper_revives_a_downed_ally_with_eirs_breath()
    {
        var helper = Join("Ali", 8000);
        var ally = Join("Bo", 8002);
        Run("give Ali EirsBreath 2");
        Run("hit Bo 150");
        Run("use Ali EirsBreath");
        // 0.3 s is longer than the 0.1 s ally revival duration from the settings, so the revival
        // has finished and one of the two potions is left.
        Host.Wait(0.3);
        Assert.False(State(ally).Downed);
        Assert.Equal(40, ally.GetHealth());
        Assert.Equal(1, Count(helper, Plugin.Potion));
        Assert.Equal("Ally revived!", Message("Ali"));
    }

    [Fact]
    public void Protection_and_cooldown_follow_a_revival_and_end_on_time()
    {
        var p = Join("Pia", 9000);
        // Protection lasts 0.5 s and the cooldown 1.5 s inside this block; two anchors are given
        // so that one is left for the second lethal hit.
        With(new[] { "Protection duration (seconds) = 0.5", "Revival cooldown (seconds) = 1.5" }, () =>
        {
            Run("give Pia SoulAnchor 2");
            Run("hit Pia 500");
            var seman = p.GetSEMan();
            Assert.True(seman.GetStatusEffect(RevivalEffects.TotemStatusName.GetStableHashCode()));
            Assert.True(seman.GetStatusEffect(RevivalEffects.CooldownStatusName.GetStableHashCode()));
            Assert.Contains(Object.FindObjectsOfType<Light>(), l => Vector3.Distance(l.transform.position, p.transform.position) < 1);
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && Vector3.Distance(a.transform.position, p.transform.position) < 1);
            // A 30 hit during protection leaves her at her revival health of 40.
            Run("hit Pia 30");
            Assert.Equal(40, p.GetHealth());
            // At 0.7 s the protection and its light are over but the 1.5 s cooldown is not, so the
            // next 500 hit downs her instead of using the second anchor.
            Host.Wait(0.7);
            Assert.False(seman.GetStatusEffect(RevivalEffects.TotemStatusName.GetStableHashCode()));
            Assert.DoesNotContain(Object.FindObjectsOfType<Light>(), l => Vector3.Distance(l.transform.position, p.transform.position) < 1);
            Run("hit Pia 500");
            Assert.True(State(p).Downed);
            // One more second carries the time past the cooldown; she is no longer downed and no
            // whole anchor is left, so the second anchor has been used.
            Host.Wait(1);
            Assert.False(State(p).Downed);
            Assert.Equal(0, Count(p, Plugin.Totem));
        });
    }

    [Fact]
    public void Downed_state_and_cooldown_survive_a_relog()
    {
        var downed = Join("Rex", 10000);
        Run("hit Rex 150");
        // The deadline read before the relog must come back unchanged on the new player object,
        // together with health 1.
        double deadline = State(downed).Deadline;
        Run("relog Rex");
        var back = Host.Player("Rex");
        Assert.NotSame(downed, back);
        Assert.True(State(back).Downed);
        Assert.Equal(deadline, State(back).Deadline);
        Assert.Equal(1, back.GetHealth());
        Join("Roy", 10010);
        Run("give Roy SoulAnchor");
        Run("hit Roy 500");
        // Roy uses an anchor before relogging, so the new player must still have the cooldown
        // status and must not be ready to revive.
        Run("relog Roy");
        Assert.False(State(Host.Player("Roy")).RevivalReady);
        Assert.True(Host.Player("Roy").GetSEMan().GetStatusEffect(RevivalEffects.CooldownStatusName.GetStableHashCode()));
    }

    [Fact]
    public void Others_see_a_downed_ally_by_hover_text_marker_and_map_pin_until_revived()
    {
        Join("Sam", 11000);
        var ally = Join("Tom", 11002);
        // Pinned(false) asks whether any peer other than Tom has a pin named Tom; Pinned(true)
        // asks whether Tom himself has one.
        bool Pinned(bool onTom) => ZNet.instance.GetPeers().Any(peer => (peer.m_playerName == "Tom") == onTom && Pins(peer).Any(pin => pin.m_name == "Tom"));
        TextMesh[] Markers() => Object.FindObjectsOfType<TextMesh>().Where(m => Vector3.Distance(m.transform.position, ally.transform.position) < 3).ToArray();
        Run("hit Tom 150");
        Assert.Contains("Downed – 5 s left to be rescued", Run("look Sam Tom"));
        // The marker shows seconds left and distance, such as "4 s  •  12 m"; the seconds fit one
        // digit because the window is 5 s.
        Assert.Matches(@"^\d s  •  \d+ m$", Markers().Single().text);
        Assert.True(Pinned(false));
        Assert.False(Pinned(true));
        // An anchor given while he is downed revives him within 0.05 s, and his marker and the
        // others' pin go away.
        Run("give Tom SoulAnchor");
        Host.Wait(0.05);
        Assert.False(State(ally).Downed);
        Assert.Empty(Markers());
        Assert.False(Pinned(false));
    }

    [Fact]
    public void The_last_death_gets_a_red_pin_and_the_previous_one_becomes_a_day_pin()
    {
        Join("Lia", 12000);
        // Two final deaths with a relog between them leave two death pins on Lia's map.
        Run("hit Lia 150");
        Run("press Lia R");
        Run("relog Lia");
        Run("hit Lia 150");
        Run("press Lia R");
        // The short wait lets each peer's Minimap.Update run UpdatePins, which fills in the icon
        // element and name text read below.
        Host.Wait(0.05);
        var pins = Pins(Host.Peer("Lia"));
        Assert.Equal(2, pins.Count(p => p.m_type == Minimap.PinType.Death));
        var last = pins.Single(p => p.m_name == "$sa_last_death");
        // The newest death pin is red and shows the English text of $sa_last_death; the older one
        // is renamed to begin with the $hud_mapday token and keeps a white icon.
        Assert.Equal(new Color(1f, 0.16f, 0.12f, 1f), last.m_iconElement.color);
        Assert.Equal("Last Death Location", last.m_NamePinData.PinNameText.text);
        var previous = pins.Single(p => p.m_name.StartsWith("$hud_mapday "));
        Assert.Equal(Color.white, previous.m_iconElement.color);
    }

    [Fact]
    public void A_broken_anchor_is_reforged_only_at_the_black_forge()
    {
        var p = Join("Fay", 13000);
        Run("give Fay BrokenSoulAnchor");
        // At the workbench the broken anchor is not repaired: it stays at durability 0 and no
        // repair message appears.
        Run("station Fay piece_workbench");
        Run("repair Fay");
        Assert.Equal(0, p.GetInventory().GetAllItems().Single().m_durability);
        Assert.DoesNotContain("repaired", Message("Fay"));
        // Durability set to 100 by hand goes back to 0 once the inventory is opened.
        p.GetInventory().GetAllItems().Single().m_durability = 100;
        Run("inventory Fay");
        Assert.Equal(0, p.GetInventory().GetAllItems().Single().m_durability);
        // At the black forge the repair turns the item back into a whole Soul Anchor, and the
        // $msg_repaired text formats it as "Soul Anchor repaired".
        Run("station Fay blackforge");
        Run("repair Fay");
        Assert.Equal(Plugin.Totem, p.GetInventory().GetAllItems().Single().m_dropPrefab.name);
        Assert.Equal("Soul Anchor repaired", Message("Fay"));
    }
}
