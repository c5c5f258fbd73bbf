/*
 * These tests drive the shared World host through text commands and check the mod's rules, both
 * pure helpers such as ModSettings.ParseRecipe and LifeWindow and in-game behaviour: rescue
 * requests, cooldowns, potion refunds, the rescue circle, loading saved data, health limits, what
 * a downed player can still do, giving up, and recipe fallback. Each test joins its own named
 * players at its own x coordinate so that their states never meet. Settings changed inside With
 * are restored afterwards, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Seelenanker.Tests.World;
using Object = UnityEngine.Object;

namespace Seelenanker.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Each call returns 32 fresh hex characters, so a nonce or epoch made here never matches one
    /// that the game produced.
    /// </summary>
    private static string Nonce() => Guid.NewGuid().ToString("N");

    /// <summary>Sends a rescue request from a peer to the target's client and lets it answer.</summary>
    private static string Request(string from, Player target, Player helper, string nonce, string epoch)
    {
        // The fields are written as an int 0, the target's id, the helper's id, the nonce and the
        // epoch, and the SA_Rescue_v1 handler must read them in exactly this order.
        var package = new ZPackage();
        package.Write(0);
        package.Write(target.GetPlayerID());
        package.Write(helper.GetPlayerID());
        package.Write(nonce);
        package.Write(epoch);
        // InPeer makes the routed call come from the named peer, so a test can send as the helper
        // or as an outsider, while the call still goes to the client that owns the target.
        ZNet.instance.InPeer(Host.Peer(from), () => ZRoutedRpc.instance.InvokeRoutedRPC(target.GetOwner(), "SA_Rescue_v1", package));
        Host.Wait(0.05);
        // A null result means no receipt was stored; "1" marks an accepted rescue and "0" a
        // refused one.
        return target.m_customData.GetValueOrDefault("SA_receipt_v1_" + helper.GetPlayerID() + "_" + nonce);
    }

    [Fact]
    public void ParseRecipe_keeps_well_formed_positive_whole_amounts_and_falls_back()
    {
        string Parse(string text, string fallback) => string.Join(",", ModSettings.ParseRecipe(text, fallback).Select(r => r.Item + ":" + r.Amount));
        // Only FineWood:10 and the trimmed " Stone :2" survive; a missing colon, a zero, a
        // negative, a fraction, an empty item name and three fields are all dropped.
        Assert.Equal("FineWood:10,Stone:2", Parse("FineWood:10,Bad,Iron:0,Tin:-2,Wood:1.5,:4,A:B:3, Stone :2", "X:1"));
        // Blank text falls back.
        Assert.Equal("X:1", Parse("  ", "X:1"));
        // Text whose every entry is invalid also falls back.
        Assert.Equal("X:1", Parse("Bad,Iron:0", "X:1"));
        // The fallback is parsed by the same rules, so an invalid fallback yields an empty list.
        Assert.Equal("", Parse("Bad", "Bad"));
    }

    [Fact]
    public void LifeWindow_rescues_up_to_three_metres_before_the_deadline_and_rounds_time_up()
    {
        // Exactly 3 metres is still allowed, 3.01 is not.
        Assert.True(LifeWindow.CanRescue(10, 9, 3f, true));
        Assert.False(LifeWindow.CanRescue(10, 9, 3.01f, true));
        // A time equal to the deadline is already too late.
        Assert.False(LifeWindow.CanRescue(10, 10, 1f, true));
        Assert.False(LifeWindow.CanRescue(10, 9, 1f, false));
        // A deadline of 0 never expires, however late the time.
        Assert.False(LifeWindow.Expired(0, 1e12));
        Assert.True(LifeWindow.Expired(10, 10));
        Assert.False(LifeWindow.Expired(10, 9.99));
        // 10 - 8.2 = 1.8 is rounded up to 2, and a time past the deadline gives 0 rather than a
        // negative value.
        Assert.Equal(2, LifeWindow.Remaining(10, 8.2));
        Assert.Equal(0, LifeWindow.Remaining(10, 12));
    }

    [Fact]
    public void The_downed_client_refuses_stale_or_foreign_requests_and_answers_a_resent_one_from_its_receipt()
    {
        var helper = Join("Hal", 14000);
        var target = Join("Tia", 14002);
        Join("Cid", 14004);
        // Afterwards Tia is downed and holds an epoch for this downing.
        Run("hit Tia 150");
        string epoch = target.m_customData["SA_epoch_v1"];
        string nonce = Nonce();
        // A wrong epoch is refused, and a "0" receipt is still written.
        Assert.Equal("0", Request("Hal", target, helper, nonce, Nonce()));
        // A sender who is not the helper gets no receipt at all, and the target stays downed.
        Assert.Null(Request("Cid", target, helper, Nonce(), epoch));
        Assert.True(State(target).Downed);
        nonce = Nonce();
        Assert.Equal("1", Request("Hal", target, helper, nonce, epoch));
        Assert.False(State(target).Downed);
        // Resending the same nonce after the revival answers "1" again from the stored receipt.
        Assert.Equal("1", Request("Hal", target, helper, nonce, epoch));
    }

    [Fact]
    public void A_target_on_cooldown_gets_the_cooldown_message_and_is_refused()
    {
        var helper = Join("Uma", 15000);
        var target = Join("Vic", 15002);
        // With protection at 0 the second hit can down Vic while the cooldown from the first is
        // still running.
        With(new[] { "Protection duration (seconds) = 0" }, () =>
        {
            Run("give Vic SoulAnchor");
            Run("hit Vic 500");
            Run("hit Vic 500");
            Assert.True(State(target).Downed);
            Run("give Uma EirsBreath");
            Run("use Uma EirsBreath");
            // The helper is told this at once.
            Assert.StartsWith("Eir's call is not ready yet", Message("Uma"));
            Host.Wait(0.2);
            // The refused attempt does not consume the potion.
            Assert.Equal(1, Count(helper, Plugin.Potion));
            // A direct request is refused the same way.
            Assert.Equal("0", Request("Uma", target, helper, Nonce(), target.m_customData["SA_epoch_v1"]));
            Assert.True(State(target).Downed);
        });
    }

    [Fact]
    public void A_refused_rescue_refunds_the_potion_and_a_helper_has_one_rescue_pending_at_a_time()
    {
        var helper = Join("Wes", 16000);
        var target = Join("Xia", 16002);
        Run("give Wes EirsBreath 2");
        Run("hit Xia 150");
        // A hand-written pending entry for this target blocks any new rescue from this helper.
        helper.m_customData["SA_pending_v1"] = target.GetPlayerID() + "|2|3|4";
        Run("use Wes EirsBreath");
        Host.Wait(0.2);
        Assert.Equal("The previous rescue is still awaiting the other player's reply.", Message("Wes"));
        helper.m_customData.Remove("SA_pending_v1");
        Run("use Wes EirsBreath");
        // Up to 100 frames are allowed for the real pending entry to appear.
        for (int frame = 0; frame < 100 && !helper.m_customData.ContainsKey("SA_pending_v1"); frame++) Host.Wait(0);
        Assert.Equal(1, Count(helper, Plugin.Potion));
        // At 20 units away the helper is out of rescue range, so the target's client refuses the
        // request and the potion comes back.
        Run("move Wes 16020 0");
        Host.Wait(0.1);
        Assert.True(State(target).Downed);
        Assert.Equal(2, Count(helper, Plugin.Potion));
        Assert.Equal("Rescue unavailable. Potion refunded.", Message("Wes"));
        Run("move Wes 16000 0");
        Run("use Wes EirsBreath");
        for (int frame = 0; frame < 100 && !helper.m_customData.ContainsKey("SA_pending_v1"); frame++) Host.Wait(0);
        // With the target gone no reply arrives; after about two seconds the pending entry is
        // cleared and the potion refunded.
        Object.Destroy(target.gameObject);
        Host.Wait(2.1);
        Assert.False(helper.m_customData.ContainsKey("SA_pending_v1"));
        Assert.Equal(2, Count(helper, Plugin.Potion));
    }

    [Fact]
    public void Escape_or_leaving_range_cancels_the_rescue_circle()
    {
        var helper = Join("Nia", 21000);
        var ally = Join("Oto", 21002);
        // The filled Image is the progress circle of the rescue.
        Image[] Circles() => Object.FindObjectsOfType<Image>().Where(i => i.type == Image.Type.Filled).ToArray();
        With(new[] { "Ally revival duration (seconds) = 1", "Rescue time (seconds) = 20" }, () =>
        {
            Run("give Nia EirsBreath");
            Run("hit Oto 150");
            Run("use Nia EirsBreath");
            Host.Wait(0.5);
            // After half of a one-second revival the fill lies somewhere between 0.3 and 0.9.
            Assert.InRange(Circles().Single().fillAmount, 0.3f, 0.9f);
            Run("press Nia Escape");
            Assert.Empty(Circles());
            Run("use Nia EirsBreath");
            // Moving 10 units away cancels the rescue before the revival ends.
            Run("move Nia 21010 0");
            Host.Wait(1.1);
            Assert.Empty(Circles());
            Assert.True(State(ally).Downed);
            // Cancelled attempts leave the single potion in the inventory.
            Assert.Equal(1, Count(helper, Plugin.Potion));
            Run("move Nia 21000 0");
            Run("use Nia EirsBreath");
            Host.Wait(0.3);
            // Losing the ally mid-rescue also removes the circle.
            Object.Destroy(ally.gameObject);
            Host.Wait(0.1);
            Assert.Empty(Circles());
        });
    }

    [Fact]
    public void Saved_values_that_cannot_hold_are_dropped_on_load()
    {
        // Timestamps are written relative to RevivalState.Now in round-trip invariant form, as a
        // save would hold them.
        string Time(double seconds) => (RevivalState.Now + seconds).ToString("R", CultureInfo.InvariantCulture);
        var saved = new Dictionary<string, Dictionary<string, string>>
        {
            ["Yul"] = new() { ["SA_deadline_v1"] = "soon" },
            ["Zed"] = new() { ["SA_deadline_v1"] = Time(600) },
            ["Ora"] = new() { ["SA_cooldown_v1"] = Time(10) },
            ["Ole"] = new() { ["SA_cooldown_v1"] = Time(600), ["SA_cooldown_started_by_revival_v2"] = "1" }
        };
        float x = 17000;
        foreach (var (name, data) in saved)
        {
            var p = Join(name, x += 10);
            foreach (var pair in data) p.m_customData[pair.Key] = pair.Value;
            // The relog reloads the values that were just written into custom data.
            Run("relog " + name);
        }
        // An unparsable deadline and a deadline 600 s away, far beyond the 5 s rescue time in the
        // config, both end in death.
        Assert.True(Host.Player("Yul").IsDead());
        Assert.True(Host.Player("Zed").IsDead());
        Assert.True(State(Host.Player("Ora")).RevivalReady);
        Assert.True(State(Host.Player("Ole")).RevivalReady);
        // A cooldown marked as started by a revival is removed on load.
        Assert.False(Host.Player("Ole").m_customData.ContainsKey("SA_cooldown_v1"));
    }

    [Fact]
    public void Health_holds_at_one_while_downed_and_cannot_fall_while_protected_on_the_owning_client()
    {
        var protectedPlayer = Join("Hana", 18000);
        Join("Ivo", 18002);
        var downed = Join("Jon", 18004);
        void SetHealth(string peer, Player player, float health) => ZNet.instance.InPeer(Host.Peer(peer), () => player.SetHealth(health));
        Run("give Hana SoulAnchor");
        Run("hit Hana 500");
        // A fall to 10 while protected is held at the current 40.
        SetHealth("Hana", protectedPlayer, 10);
        Assert.Equal(40, protectedPlayer.GetHealth());
        // Rises are still allowed.
        SetHealth("Hana", protectedPlayer, 70);
        Assert.Equal(70, protectedPlayer.GetHealth());
        Run("hit Hana 500");
        Assert.Equal(70, protectedPlayer.GetHealth());
        // The clamp works only on the owning client; a change made from another peer goes through.
        SetHealth("Ivo", protectedPlayer, 10);
        Assert.Equal(10, protectedPlayer.GetHealth());
        Run("hit Jon 150");
        // While downed, health stays at 1 even when raised.
        SetHealth("Jon", downed, 50);
        Assert.Equal(1, downed.GetHealth());
    }

    [Fact]
    public void A_downed_player_can_do_nothing_and_monsters_drop_them()
    {
        var p = Join("Kim", 19000);
        Run("give Kim MeadHealthMedium 2");
        Run("use Kim MeadHealthMedium");
        Run("monster Kim");
        Host.Wait(0.1);
        // 80 shows that the mead worked before the downing.
        Assert.Equal(80, p.GetHealth());
        var monster = Object.FindObjectsOfType<MonsterAI>().Single(m => Vector3.Distance(m.transform.position, p.transform.position) < 3);
        Run("hit Kim 150");
        Host.Wait(1.1);
        // About a second after the downing, the monster has no target left.
        Assert.Null(AccessTools.Field(typeof(MonsterAI), "m_targetCreature").GetValue(monster));
        Assert.Equal(1, p.GetHealth());
        Assert.Equal("Kim cannot attack", Run("attack Kim"));
        Assert.Equal("Kim cannot move", Run("move Kim 19010 0"));
        Assert.Equal("the inventory did not open", Run("repair Kim"));
        Run("use Kim MeadHealthMedium");
        // The second use was blocked, so one mead remains.
        Assert.Equal(1, Count(p, "MeadHealthMedium"));
        Assert.False(p.StartGuardianPower() || p.ActivateGuardianPower());
        var drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab("FineWood"), p.transform.position, Quaternion.identity);
        p.Interact(drop, false, false);
        Host.Wait(0.05);
        // The item is still there, so the interaction did not pick it up.
        Assert.True(drop);
        Assert.False(p.IsDead());
    }

    [Fact]
    public void Holding_use_gives_up_after_two_seconds_and_letting_go_resets_it()
    {
        var p = Join("Max", 20000);
        var input = Host.Peer("Max").m_input;
        With(new[] { "Rescue time (seconds) = 20" }, () =>
        {
            Run("hit Max 150");
            // Holding for 1.2 of the 2 seconds should show a percentage between 50 and 99.
            input.Hold("Use", true);
            Host.Wait(1.2);
            input.Hold("Use", false);
            Assert.Matches(@"Giving up: [5-9]\d%", Message("Max"));
            Host.Wait(0.05);
            // Letting go resets the hold start to 0.
            Assert.Equal(0, State(p).GiveUpHoldStarted);
            Assert.True(State(p).Downed);
            // A hold longer than two seconds ends in death.
            Run("hold Max Use 2.3");
            Assert.True(p.IsDead());
        });
    }

    [Fact]
    public void Skills_stay_on_final_death_when_the_setting_forbids_the_loss()
    {
        var p = Join("Ned", 22000);
        With(new[] { "Skill loss on final death = false" }, () =>
        {
            Run("hit Ned 150");
            // Pressing R here ends the downing in death, which must not cost skills.
            Run("press Ned R");
        });
        Assert.True(p.IsDead());
        Assert.Equal(20, p.GetSkills().m_skillLevels["Run"]);
    }

    [Fact]
    public void A_recipe_keeps_its_resources_when_no_configured_item_exists()
    {
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == Plugin.Totem);
        var before = recipe.m_resources;
        // Assert.Same demands the very same resource array, not merely an equal one.
        string log = Capture(() => With(new[] { "Soul Anchor ingredients = Nope:3" }, () => Assert.Same(before, recipe.m_resources)));
        // The unknown item is reported in the log captured by Capture.
        Assert.Contains("Unknown recipe item ignored: Nope", log);
    }
}
