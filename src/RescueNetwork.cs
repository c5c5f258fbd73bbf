/*
 * Sends a potion rescue from helper to downed player over one routed RPC with two message types:
 * request (0) and reply (1). Begin spends one potion and stores a pending record
 * "targetId|owner|nonce|epoch" on the helper. Retry resends it every two seconds to the target's
 * current owner. The target checks the request, stores a receipt per helper and nonce so resends
 * get the same answer without a second revive, and replies. An accepted reply clears the record; a
 * rejection or a vanished target turns it into a refund that gives the potion back.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Seelenanker;

internal static class RescueNetwork
{
    private const string Rpc = "SA_Rescue_v1";
    private const string PendingKey = "SA_pending_v1";
    private const string ReceiptPrefix = "SA_receipt_v1_";
    /// <summary>
    /// The RPC instance the handler was registered on. Comparing by reference registers again
    /// whenever a new ZRoutedRpc instance appears.
    /// </summary>
    private static ZRoutedRpc registered;
    /// <summary>
    /// One static retry clock, in RevivalState.Now seconds, shared by every caller.
    /// </summary>
    private static double nextRetry;

    internal static void EnsureRegistered()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        registered.Register<ZPackage>(Rpc, Receive);
    }

    internal static void Begin(Player user, Player target, ItemDrop.ItemData item)
    {
        if (!LifeWindow.PotionEnabled) return;
        EnsureRegistered();
        if (registered == null) return;
        // Only one rescue may be pending per helper; the record lives in the player's custom data.
        if (user.m_customData.ContainsKey(PendingKey)) { Plugin.Say(user, "$sa_pending"); return; }
        // The epoch is read from the target's replicated ZDO. The receiver only accepts a request
        // whose epoch equals its active one, so a request made for an earlier downing cannot
        // revive a later one.
        string epoch = target.GetComponent<ZNetView>().GetZDO().GetString(RevivalState.EpochKey, "");
        if (epoch.Length != 32) { Plugin.Say(user, "$sa_invalid"); return; }
        string nonce = Guid.NewGuid().ToString("N");
        // The potion is removed before the record is written. If removal fails, nothing is
        // recorded or sent.
        if (!user.GetInventory().RemoveItem(item, 1)) return;
        user.m_customData[PendingKey] = target.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" +
            target.GetOwner().ToString(CultureInfo.InvariantCulture) + "|" + nonce + "|" + epoch;
        Plugin.Say(user, "$sa_sent");
        // Clearing the clock makes the first send immediate.
        nextRetry = 0;
        Retry(user);
    }

    internal static void Retry(Player user)
    {
        if (!user.m_customData.TryGetValue(PendingKey, out string state) || registered == null) return;
        // A refund waits until the helper is alive and the potion prefab resolves. The potion goes
        // into the inventory if there is room, otherwise it is dropped as a stack of one just
        // above the helper, and only then is the record cleared.
        if (state == "refund")
        {
            if (user.IsDead()) return;
            GameObject back = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Plugin.Potion) : null;
            if (!back) return;
            if (!user.GetInventory().AddItem(back, 1)) UnityEngine.Object.Instantiate(back, user.transform.position + Vector3.up,
                Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = 1;
            user.m_customData.Remove(PendingKey); Plugin.Say(user, "$sa_refund"); return;
        }
        // Resends at most every two seconds until a reply clears the pending record, or the target
        // is gone and the potion is refunded.
        if (RevivalState.Now < nextRetry) return;
        nextRetry = RevivalState.Now + 2;
        string[] parts = state.Split('|');
        // A malformed record is left as it is and sends nothing.
        if (parts.Length != 4 || !long.TryParse(parts[0], out long targetId)) return;
        Player target = Player.GetPlayer(targetId);
        // When the target can no longer be found, the record becomes a refund and the recursive
        // call takes the refund branch at once.
        if (!target) { user.m_customData[PendingKey] = "refund"; Retry(user); return; }
        long owner = target.GetOwner();
        // The owner is resolved again on each send and written back, because the reply is only
        // matched against the owner stored here.
        parts[1] = owner.ToString(CultureInfo.InvariantCulture);
        user.m_customData[PendingKey] = string.Join("|", parts);
        // Layout: type 0, target id, helper id, nonce, epoch. Receive reads them in exactly this
        // order.
        ZPackage package = new();
        package.Write(0); package.Write(targetId); package.Write(user.GetPlayerID());
        package.Write(parts[2]); package.Write(parts[3]);
        registered.InvokeRoutedRPC(owner, Rpc, package);
    }

    private static void Reply(long peer, long targetId, string token, bool accepted)
    {
        // Reply layout: type 1, target id, nonce, accepted flag.
        ZPackage p = new(); p.Write(1); p.Write(targetId); p.Write(token); p.Write(accepted);
        registered.InvokeRoutedRPC(peer, Rpc, p);
    }

    private static void Receive(long sender, ZPackage pkg)
    {
        Player local = Player.m_localPlayer;
        if (!local) return;
        // Any read past the end or other failure while handling a package is caught and logged, so
        // the message is dropped.
        try
        {
            int type = pkg.ReadInt();
            if (type == 0)
            {
                long targetId = pkg.ReadLong();
                long helperId = pkg.ReadLong();
                string nonce = pkg.ReadString();
                string epoch = pkg.ReadString();
                // Requests for another player, or with a nonce or epoch that is not a 32-digit
                // GUID, are ignored without a reply.
                if (targetId != local.GetPlayerID() || nonce.Length != 32 || epoch.Length != 32 ||
                    !Guid.TryParseExact(nonce, "N", out _) || !Guid.TryParseExact(epoch, "N", out _)) return;
                Player helper = Player.GetPlayer(helperId);
                // The helper must exist, must not be the local player, and must be owned by the
                // peer that sent the message.
                if (!helper || helper == local || helper.GetOwner() != sender) return;
                string key = ReceiptPrefix + helperId.ToString(CultureInfo.InvariantCulture) + "_" + nonce;
                // A resend with a nonce already seen replays the stored answer without reviving
                // again.
                if (local.m_customData.TryGetValue(key, out string old)) { Reply(sender, targetId, nonce, old == "1"); return; }
                var state = RevivalState.Of(local);
                // Acceptance needs potion revival enabled and the local state owned, downed and
                // ready, with a matching epoch. The helper must be alive and not downed, since
                // RemoteDeadline must be at or below zero. CanRescue must pass and line of sight
                // must be clear.
                bool accepted = LifeWindow.PotionEnabled && state != null && state.Owned && state.Downed && state.RevivalReady &&
                    local.m_customData.TryGetValue(RevivalState.EpochKey, out string active) && active == epoch &&
                    LifeWindow.CanRescue(state.Deadline, RevivalState.Now, Vector3.Distance(local.transform.position, helper.transform.position), !helper.IsDead() && RevivalState.RemoteDeadline(helper) <= 0) &&
                    HasLineOfSight(helper, local);
                // The receipt is stored before reviving, so a later duplicate cannot revive twice.
                local.m_customData[key] = accepted ? "1" : "0";
                // Only the revive is conditional; the reply goes out for both outcomes.
                if (accepted) state.Revive(false); Reply(sender, targetId, nonce, accepted);
            }
            else if (type == 1)
            {
                long targetId = pkg.ReadLong(); string nonce = pkg.ReadString(); bool ok = pkg.ReadBool();
                if (!local.m_customData.TryGetValue(PendingKey, out string state)) return;
                string[] parts = state.Split('|');
                // A reply counts only if target, current owner and nonce all match the pending
                // record; stale or foreign replies are ignored.
                if (parts.Length != 4 || parts[0] != targetId.ToString(CultureInfo.InvariantCulture) || parts[1] != sender.ToString(CultureInfo.InvariantCulture) || parts[2] != nonce) return;
                if (ok) { local.m_customData.Remove(PendingKey); RevivalEffects.PlayApplication(local, Player.GetPlayer(targetId)); Plugin.Say(local, "$sa_success"); }
                else { local.m_customData[PendingKey] = "refund"; Retry(local); }
            }
        }
        catch (Exception ex) { Plugin.Log("Rejected rescue message: " + ex.Message); }
    }

    private static bool HasLineOfSight(Player from, Player to)
    {
        // Casts a line between points one unit above each player's position against these layers,
        // ignoring triggers. Any hit blocks the rescue.
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return !Physics.Linecast(from.transform.position + Vector3.up, to.transform.position + Vector3.up, mask, QueryTriggerInteraction.Ignore);
    }
}
