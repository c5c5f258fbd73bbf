/*
 * Tracks one player's downed, grace and cooldown states and runs the downed loop on the client
 * that owns the player. A lethal hit on the owner goes through InterceptDeath. That method absorbs
 * the hit through grace or a totem, or it starts a rescue window whose deadline is kept in local
 * UTC seconds. The deadline is saved in the player's custom data and mirrored into the ZDO in
 * network time. Update runs on every client and sets the AI-skip flag for downed players, then
 * only the owner counts down, reads give-up input and auto-uses a totem. The window ends through
 * Revive or FinalDeath, and RemoteDeadline and RemoteCooldown read the mirrored values back.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Seelenanker
{
    /// <summary>
    /// This component sits on a player object, and Awake caches the Player and ZNetView it reads
    /// throughout.
    /// </summary>
    public sealed class RevivalState : MonoBehaviour
    {
        /// <summary>
        /// The _v1 and _v2 keys live in the player's custom data and hold local UTC seconds as
        /// text. ZdoDeadline and ZdoCooldown live on the ZDO and hold network-time seconds
        /// multiplied by 10,000,000 as a long.
        /// </summary>
        internal const string DeadlineKey = "SA_deadline_v1";
        internal const string ZdoDeadline = "SA_deadline";
        internal Player Player;
        internal ZNetView View;
        /// <summary>
        /// All three fields are local UTC seconds on the Now clock, and 0 means the state is
        /// inactive.
        /// </summary>
        internal double Deadline, GraceUntil, CooldownUntil;
        internal bool Finalizing;
        internal const string EpochKey = "SA_epoch_v1";
        internal const string CooldownKey = "SA_cooldown_v1";
        /// <summary>
        /// Only Revive sets this to "1", and Restore rejects a saved cooldown without it.
        /// </summary>
        internal const string CooldownArmedKey = "SA_cooldown_started_by_revival_v2";
        internal const string ZdoCooldown = "SA_cooldown";
        private bool restored;
        private bool cooldownStatusApplied;
        private int lastSecond = -1;
        private int lastGiveUpProgress = -1;
        /// <summary>
        /// This holds the Now value when Use started being held, or 0 while it is not held.
        /// </summary>
        internal double GiveUpHoldStarted;
        internal const double GiveUpHoldSeconds = 2.0;
        private double nextSignalBroadcast;

        /// <summary>
        /// DateTime ticks are 100 ns, so dividing by 10,000,000 gives UTC seconds that do not
        /// depend on game or network time.
        /// </summary>
        internal static double Now { get { return DateTime.UtcNow.Ticks / 10000000.0; } }
        internal bool Owned { get { return View && View.IsValid() && View.IsOwner(); } }
        /// <summary>
        /// The custom-data check makes a saved downed state count even before Restore has parsed
        /// it. Finalizing overrides both checks, so the death path is not intercepted again.
        /// </summary>
        internal bool Downed
        { get { return !Finalizing && (Deadline > 0 || (Player != null && Player.m_customData.ContainsKey(DeadlineKey))); } }
        internal bool Protected { get { return Downed || Now < GraceUntil; } }

        // True once the revival cooldown has elapsed.
        internal bool RevivalReady { get { return Now >= CooldownUntil; } }

        internal static RevivalState Of(Character p) { return p ? p.GetComponent<RevivalState>() : null; }
        /// <summary>
        /// The local component is checked first, then the ZDO deadline, which lets clients that do
        /// not own the player still see it as downed.
        /// </summary>
        internal static bool IsDown(Character p)
        {
            if (Of(p) != null && Of(p).Downed) return true;
            var remote = p as Player;
            return remote && RemoteDeadline(remote) > Now;
        }

        /// <summary>
        /// Every field is cleared, including restored, so the following Restore reloads from custom
        /// data instead of keeping earlier in-memory state.
        /// </summary>
        internal void RestoreAfterLoad()
        {
            restored = false; Deadline = GraceUntil = CooldownUntil = 0; Finalizing = false;
            GiveUpHoldStarted = 0; lastSecond = lastGiveUpProgress = -1;
            cooldownStatusApplied = false; nextSignalBroadcast = 0; Restore();
        }
        private void Awake() { Player = GetComponent<Player>(); View = GetComponent<ZNetView>(); }
        private void Restore()
        {
            // This runs once, and only for the local player on the owning client.
            if (restored || !Owned || Player != Player.m_localPlayer) return;
            restored = true;
            // A saved cooldown is kept only when it is armed, finite, in the future and at most
            // one full cooldown from now. With a 30 s cooldown, a saved Now+45 is rejected and
            // both keys are removed.
            if (Player.m_customData.TryGetValue(CooldownArmedKey, out string armed) && armed == "1" &&
                Player.m_customData.TryGetValue(CooldownKey, out var cooldownText) &&
                double.TryParse(cooldownText, NumberStyles.Float, CultureInfo.InvariantCulture, out var restoredUntil) &&
                !double.IsNaN(restoredUntil) && !double.IsInfinity(restoredUntil) && restoredUntil > Now &&
                restoredUntil <= Now + LifeWindow.RevivalCooldownSeconds)
            {
                CooldownUntil = restoredUntil;
            }
            else
            {
                CooldownUntil = 0;
                Player.m_customData.Remove(CooldownKey);
                Player.m_customData.Remove(CooldownArmedKey);
            }
            // PlayCooldown's result is stored so that Update retries it while it returns false.
            if (CooldownUntil > Now) cooldownStatusApplied = RevivalEffects.PlayCooldown(Player, CooldownUntil - Now);
            if (Player.m_customData.TryGetValue(DeadlineKey, out var text))
            {
                // A deadline that fails to parse, is not positive or lies beyond one rescue window
                // from now becomes Now-1. The next Update then finds it expired and runs
                // FinalDeath instead of granting a fresh window.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out Deadline) ||
                    double.IsNaN(Deadline) || double.IsInfinity(Deadline) || Deadline <= 0 ||
                    Deadline > Now + LifeWindow.RescueSeconds)
                    Deadline = Now - 1;
                // The restored deadline is republished to the ZDO, and the player is put back at 1
                // health in the sitting downed pose.
                Publish();
                Player.SetHealth(1f); StopActions(); Pose();
            }
        }

        private void Update()
        {
            Restore();
            // This step runs on every client, not just the owner, and uses IsDown so that remote
            // downed players also get the AI-skip flag.
            Player.m_aiSkipTarget = IsDown(Player);
            if (!Owned || Player != Player.m_localPlayer) return;
            RescueNetwork.Retry(Player);
            if (CooldownUntil > Now && !cooldownStatusApplied)
                cooldownStatusApplied = RevivalEffects.PlayCooldown(Player, CooldownUntil - Now);
            // Resetting GraceUntil to 0 makes the grace-end step run only once.
            if (GraceUntil > 0 && Now >= GraceUntil)
            {
                GraceUntil = 0;
                RevivalEffects.Stop(Player);
                Plugin.LogInfo("Revival protection ended and its effects were removed.");
            }
            // When the cooldown expires, both saved keys are cleared and Publish writes 0 to the
            // ZDO cooldown for other clients.
            if (CooldownUntil > 0 && Now >= CooldownUntil)
            {
                CooldownUntil = 0; cooldownStatusApplied = false;
                Player.m_customData.Remove(CooldownKey); Player.m_customData.Remove(CooldownArmedKey);
                RevivalEffects.StopCooldown(Player);
                Publish();
            }
            if (!Downed || Finalizing) return;
            if (Now >= nextSignalBroadcast)
            {
                // The downed status is rebroadcast every 5 seconds with the remaining time,
                // clamped at 0.
                nextSignalBroadcast = Now + 5.0;
                DownedSignals.Broadcast(Player, true, Math.Max(0, Deadline - Now));
            }
            // R or gamepad Y gives up at once, while holding Use or JoyUse gives up after
            // GiveUpHoldSeconds.
            if (ZInput.GetKeyDown(KeyCode.R, true) || ZInput.GetButtonDown("JoyButtonY"))
            { FinalDeath(); return; }
            if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"))
            {
                if (GiveUpHoldStarted <= 0) GiveUpHoldStarted = Now;
                if (Now - GiveUpHoldStarted >= GiveUpHoldSeconds) { FinalDeath(); return; }
            }
            else if (GiveUpHoldStarted > 0)
            {
                // Releasing early resets the hold, so the next press starts again from zero.
                GiveUpHoldStarted = 0;
                lastGiveUpProgress = -1;
            }
            // Expiry is checked before the totem, so a window that has run out ends in final death
            // even when a totem is carried.
            if (LifeWindow.Expired(Deadline, Now)) { FinalDeath(); return; }
            // While downed, the owner revives automatically as soon as the cooldown is over and a
            // totem is in the inventory.
            if (LifeWindow.TotemEnabled && RevivalReady && TryConsumeTotem()) return;
            Player.SetMoveDir(Vector3.zero);
            int show = LifeWindow.Remaining(Deadline, Now);
            // Hold progress is a percent capped at 99, and -1 means no hold. Holding for 1.3 s
            // gives 1.3 / 2.0 * 100 = 65.
            int progress = GiveUpHoldStarted > 0 ? Math.Min(99, (int)((Now - GiveUpHoldStarted) / GiveUpHoldSeconds * 100.0)) : -1;
            // The centre message is rebuilt only when the shown second or the progress changes.
            // Warnings fire when it shows 10, 5 or 3 seconds.
            if (show != lastSecond || progress != lastGiveUpProgress)
            {
                lastSecond = show; lastGiveUpProgress = progress;
                if (!Player.InEmote()) Pose();
                string text = string.Format(Localization.instance.Localize("$sa_downed"), show);
                text += "\n" + RevivalUi.GiveUpHint();
                if (progress >= 0) text += "\n" + string.Format(Localization.instance.Localize("$sa_giveup_progress"), progress);
                int cooldown = Math.Max(0, (int)Math.Ceiling(CooldownUntil - Now));
                if (cooldown > 0) text += "\n" + string.Format(Localization.instance.Localize("$sa_downed_cooldown"), cooldown);
                Player.Message(MessageHud.MessageType.Center, text);
                if (show == 10 || show == 5 || show == 3) RevivalUi.Warning(Player, show);
            }
        }

        /// <summary>
        /// This returns false only for a non-owner or while FinalDeath runs, so that real death
        /// goes through. Otherwise it keeps the player alive through the first matching branch:
        /// already downed, grace, totem, or a new rescue window.
        /// </summary>
        internal bool InterceptDeath()
        {
            if (!Owned || Finalizing) return false;
            Restore();
            if (Downed)
            {
                // A further lethal hit while downed only clears the dead flag again, and the
                // deadline is not reset.
                AccessTools.Field(typeof(Character), "m_isDead").SetValue(Player, false);
                return true;
            }
            if (Now < GraceUntil)
            {
                // During grace, health is held at 1 or more.
                Player.SetHealth(Mathf.Max(1f, Player.GetHealth()));
                return true;
            }
            if (LifeWindow.TotemEnabled && RevivalReady && TryConsumeTotem()) return true;
            // Each new window gets a fresh epoch GUID, which Publish copies into the ZDO.
            Deadline = Now + LifeWindow.RescueSeconds; Player.m_customData[EpochKey] = Guid.NewGuid().ToString("N");
            // The round-trip "R" format with the invariant culture matches the parsing in Restore.
            Player.m_customData[DeadlineKey] = Deadline.ToString("R", CultureInfo.InvariantCulture);
            Publish();
            Player.SetHealth(1f); lastSecond = lastGiveUpProgress = -1; GiveUpHoldStarted = 0; StopActions();
            Player.m_aiSkipTarget = true;
            Pose();
            DownedSignals.Broadcast(Player, true, LifeWindow.RescueSeconds);
            nextSignalBroadcast = Now + 5.0;
            return true;
        }

        private bool TryConsumeTotem()
        {
            // The totem is found by its drop prefab name and only one is removed. If the removal
            // fails, nothing else happens and the caller falls through.
            var totem = Player.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab && i.m_dropPrefab.name == Plugin.Totem);
            if (totem == null || !Player.GetInventory().RemoveItem(totem, 1)) return false;
            Plugin.GiveBrokenTotem(Player);
            Revive(true);
            Plugin.Say(Player, "$sa_totem_used");
            return true;
        }

        /// <summary>
        /// Clears movement, autorun, attack, block, run and dodge state through reflection, and
        /// stops any current attack before nulling it. It also leaves doodad control and
        /// attachments and hides the inventory screen, so the downed player cannot keep acting.
        /// </summary>
        private void StopActions()
        {
            Player.SetMoveDir(Vector3.zero); AccessTools.Field(typeof(Player), "m_autoRun").SetValue(Player, false);
            AccessTools.Field(typeof(Character), "m_isDead").SetValue(Player, false);
            Player.m_aiSkipTarget = true;
            var currentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
            (currentAttack.GetValue(Player) as Attack)?.Stop();
            currentAttack.SetValue(Player, null);
            foreach (string field in new[] { "m_attack", "m_attackHold", "m_secondaryAttack",
                "m_secondaryAttackHold", "m_blocking", "m_run" })
                AccessTools.Field(typeof(Character), field).SetValue(Player, false);
            AccessTools.Field(typeof(Humanoid), "m_attackDrawTime").SetValue(Player, 0f);
            AccessTools.Field(typeof(Player), "m_queuedDodgeTimer").SetValue(Player, 0f);
            Player.StopDoodadControl(); Player.AttachStop();
            if (InventoryGui.instance) InventoryGui.instance.Hide();
        }

        private void Pose()
        {
            Player.SetMoveDir(Vector3.zero);
            Player.StartEmote("sit", false);
        }

        /// <summary>
        /// Converts local UTC times into network time before writing them. With Deadline = Now + 42
        /// and network time 1000, the ZDO stores 1042 * 10,000,000 as a long, and 0 is written when
        /// nothing is set.
        /// </summary>
        private void Publish()
        {
            if (!Owned) return;
            var networkNow = ZNet.instance.GetTimeSeconds();
            double d = Deadline > 0 ? networkNow + Math.Max(0, Deadline - Now) : 0;
            View.GetZDO().Set(ZdoDeadline, (long)(d * 10000000.0));
            double cd = CooldownUntil > 0 ? networkNow + Math.Max(0, CooldownUntil - Now) : 0;
            View.GetZDO().Set(ZdoCooldown, (long)(cd * 10000000.0));
            if (Player.m_customData.TryGetValue(EpochKey, out string epoch)) View.GetZDO().Set(EpochKey, epoch);
        }

        internal void Revive(bool fromTotem = false)
        {
            GiveUpHoldStarted = 0;
            lastGiveUpProgress = -1;
            // The cleared deadline is published first. Grace and cooldown are then set and
            // published again, so the ZDO carries the new cooldown.
            Deadline = 0; Player.m_customData.Remove(DeadlineKey);
            Publish();
            GraceUntil = Now + LifeWindow.GraceSeconds;
            CooldownUntil = Now + LifeWindow.RevivalCooldownSeconds;
            Player.m_customData[CooldownKey] = CooldownUntil.ToString("R", CultureInfo.InvariantCulture);
            // This armed flag is what Restore requires to accept the cooldown after a reload.
            Player.m_customData[CooldownArmedKey] = "1";
            Publish();
            AccessTools.Field(typeof(Character), "m_isDead").SetValue(Player, false);
            AccessTools.Method(typeof(Player), "StopEmote").Invoke(Player, null);
            Player.m_aiSkipTarget = false;
            // Health becomes max health times the fraction, with a floor of 1, so a max of 200 at
            // 0.4 gives 80.
            Player.SetHealth(Mathf.Max(1f, Player.GetMaxHealth() * LifeWindow.RestoredHealthFraction));
            RevivalEffects.Play(Player, fromTotem);
            cooldownStatusApplied = RevivalEffects.PlayCooldown(Player, LifeWindow.RevivalCooldownSeconds);
            DownedSignals.Broadcast(Player, false, 0d);
            Plugin.LogInfo(string.Format("Revival protection started for {0:0.##} seconds; health restored to {1:0.##}.",
                LifeWindow.GraceSeconds, Player.GetHealth()));
            Plugin.Say(Player, "$sa_rescued");
        }

        private void FinalDeath()
        {
            // Finalizing makes Downed false and makes InterceptDeath return false, so the OnDeath
            // call below is not caught again.
            Finalizing = true;
            GiveUpHoldStarted = 0;
            lastGiveUpProgress = -1;
            Deadline = 0; Player.m_customData.Remove(DeadlineKey);
            Publish();
            AccessTools.Method(typeof(Player), "StopEmote").Invoke(Player, null);
            Player.m_aiSkipTarget = false;
            DownedSignals.Broadcast(Player, false, 0d);
            RevivalUi.MarkLastDeath(Player);
            Player.SetHealth(0f);
            AccessTools.Field(typeof(Character), "m_isDead").SetValue(Player, true);
            var lastHit = AccessTools.Field(typeof(Character), "m_lastHit");
            // If there is no last hit yet, OnDeath is given an empty HitData.
            if (lastHit.GetValue(Player) == null) lastHit.SetValue(Player, new HitData());
            // Skill loss is suppressed only for this OnDeath call, and finally resets the flag
            // even if OnDeath throws.
            OptionalSkillLoss.Suppress = !LifeWindow.SkillLossOnFinalDeath;
            try { Player.OnDeath(); } finally { OptionalSkillLoss.Suppress = false; }
        }

        /// <summary>
        /// Reverses Publish: the stored network time minus the current network time is the time
        /// left, and adding it to this client's Now makes the result comparable with Now. It
        /// returns 0 when the view, ZNet or the value is missing.
        /// </summary>
        internal static double RemoteDeadline(Player p)
        {
            ZNetView v = p ? p.GetComponent<ZNetView>() : null;
            if (!v || !v.IsValid() || !ZNet.instance) return 0;
            long encoded = v.GetZDO().GetLong(ZdoDeadline, 0);
            return encoded > 0 ? Now + encoded / 10000000.0 - ZNet.instance.GetTimeSeconds() : 0;
        }

        /// <summary>
        /// Uses the same conversion as RemoteDeadline, applied to the published cooldown.
        /// </summary>
        internal static double RemoteCooldown(Player p)
        {
            ZNetView v = p ? p.GetComponent<ZNetView>() : null;
            if (!v || !v.IsValid() || !ZNet.instance) return 0;
            long encoded = v.GetZDO().GetLong(ZdoCooldown, 0);
            return encoded > 0 ? Now + encoded / 10000000.0 - ZNet.instance.GetTimeSeconds() : 0;
        }
    }
}
