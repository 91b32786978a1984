/*
 * Tracks the local player's inventory and reports it to the server, and carries out the orders the
 * server sends back. Tick compares item counts once a second and sends the change as a "delta". It
 * sends a full inventory when a new player object appears, at the snapshot interval if the
 * inventory changed, on save and on death. The baseline (last, lastSnapshot) is shared by Tick and
 * OnSaved, so a save resets what the next delta is measured against. The handlers for server
 * orders first check the sender with Net.FromServer. God and ghost modes are stored in the
 * player's custom data so Restore can switch them back on at spawn.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin;

/// <summary>
/// Everything that runs on a client: inventory comparison, sending what it sees,
/// and acting on the server's order (teleport, give).
/// </summary>
internal static class Client
{
    /// <summary>
    /// Seconds between two inventory comparisons in Tick.
    /// </summary>
    private const float CheckEvery = 1f;
    /// <summary>
    /// Restore and the god/ghost branch of OnDo must build the same key, e.g. "emeraude_admin.god".
    /// </summary>
    private const string KeepKey = "emeraude_admin."; // followed by the action: one key per toggle

    /// <summary>
    /// The player object last seen by Tick; a different object, after a respawn or a new login,
    /// starts a fresh baseline.
    /// </summary>
    private static Player tracked;
    /// <summary>
    /// Counts from the previous check, used as the baseline for deltas.
    /// </summary>
    private static Dictionary<string, int> last;
    /// <summary>
    /// Encoded full inventory last sent; a periodic snapshot equal to it is not sent again.
    /// </summary>
    private static string lastSnapshot;
    private static float nextCheck;
    private static float nextSnapshot;

    /// <summary>
    /// The setting is in minutes, so 5 gives 300 seconds; it is read at each use, so a changed
    /// setting applies from the next scheduling.
    /// </summary>
    private static float SnapshotEvery => Plugin.SnapshotEveryMinutes.Value * 60f;

    /// <summary>
    /// Quality included (Name*quality), so that items of different levels keep separate keys.
    /// </summary>
    private static string Key(ItemDrop.ItemData item)
    {
        // The prefab name is preferred over the shared name; quality 1 gets no suffix, so a
        // quality 3 item gives "Name*3".
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        return item.m_quality > 1 ? $"{name}*{item.m_quality}" : name;
    }

    /// <summary>
    /// Stacks with the same key are summed, so stacks of 50 and 20 give 70.
    /// </summary>
    private static Dictionary<string, int> Count(Player p)
    {
        Dictionary<string, int> counts = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
        {
            string key = Key(item);
            // For a key seen for the first time, n stays 0.
            counts.TryGetValue(key, out int n);
            counts[key] = n + item.m_stack;
        }
        return counts;
    }

    /// <summary>
    /// God and ghost modes are kept in the player file and put back here when the character spawns.
    /// </summary>
    internal static void Restore(Player p)
    {
        // Only the presence of the key is checked, not its value; the message appears only if at
        // least one mode was restored.
        List<string> kept = new List<string>();
        if (p.m_customData.ContainsKey(KeepKey + "god")) { p.SetGodMode(true); kept.Add(L.T("God mode", "Mode dieu")); }
        if (p.m_customData.ContainsKey(KeepKey + "ghost")) { p.SetGhostMode(true); kept.Add(L.T("Ghost mode", "Mode fantôme")); }
        if (kept.Count > 0)
        {
            p.Message(MessageHud.MessageType.Center, string.Join(", ", kept) + L.T(": still on", " : toujours activé"));
        }
    }

    /// <summary>
    /// Called every frame by Plugin.Update and throttled to CheckEvery.
    /// </summary>
    public static void Tick()
    {
        Player me = Player.m_localPlayer;
        if (me == null)
        {
            // Clearing tracked makes the next player object get a fresh baseline and an
            // "apparition".
            tracked = null;
            return;
        }
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + CheckEvery;

        Dictionary<string, int> inventory = Count(me);

        // First check for this player object: the whole inventory becomes the baseline and is
        // sent, with no delta this time.
        if (me != tracked)
        {
            tracked = me;
            last = inventory;
            lastSnapshot = Net.Encode(inventory);
            nextSnapshot = Time.time + SnapshotEvery;
            Send("apparition", me, lastSnapshot);
            return;
        }

        Dictionary<string, int> delta = new Dictionary<string, int>();
        // The union covers items that vanished and items that appeared: before {Wood:10}, now
        // {Wood:4, Stone:2} gives {Wood:-6, Stone:2}.
        foreach (string key in inventory.Keys.Union(last.Keys))
        {
            inventory.TryGetValue(key, out int now);
            last.TryGetValue(key, out int before);
            if (now != before) delta[key] = now - before;
        }
        if (delta.Count > 0) Send("delta", me, Net.Encode(delta));
        // The baseline moves forward even when nothing changed.
        last = inventory;

        // The timer is rescheduled even when the snapshot is skipped because it equals the last
        // one sent.
        if (Time.time >= nextSnapshot)
        {
            nextSnapshot = Time.time + SnapshotEvery;
            string snap = Net.Encode(inventory);
            if (snap != lastSnapshot) Send("inventaire", me, snap);
            lastSnapshot = snap;
        }
    }

    /// <summary>
    /// A dedicated server has no local player, so it sends nothing. Replacing last here makes the
    /// next Tick measure its delta from the saved state.
    /// </summary>
    public static void OnSaved(Player p)
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
        last = Count(p);                      // a save is just as good a reference as a snapshot
        lastSnapshot = Net.Encode(last);
        Send("sauvegarde", p, lastSnapshot);
    }

    public static void OnDeath(Player p)
    {
        if (ZRoutedRpc.instance == null) return;
        // The inventory is counted while the player still holds it, since DeathPatch calls this
        // before the game's OnDeath.
        Send("mort", p, Net.Encode(Count(p)));
    }

    public static void OnReply(long sender, string text)
    {
        // Replies are printed only when they come from the server.
        if (!Net.FromServer(sender)) return;
        Console.instance?.Print("[Emeraude Admin] " + text);
    }

    public static void OnTeleport(long sender, Vector3 pos, bool exact)
    {
        Player p = Player.m_localPlayer;
        if (!Net.FromServer(sender) || p == null) return;
        // The player keeps their current rotation.
        p.TeleportTo(pos, p.transform.rotation, true);
    }

    /// <summary>
    /// Adds the items one full stack at a time, and a stack that does not fit is dropped in front
    /// of the player. With amount 120 and a max stack of 50, left goes 120, 70, 20, giving 50, 50,
    /// then 20. The message shows the amount asked for, wherever the items ended up.
    /// </summary>
    public static void OnGive(long sender, string prefab, int amount, int quality)
    {
        Player p = Player.m_localPlayer;
        if (!Net.FromServer(sender) || p == null) return;

        GameObject obj = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
        if (drop == null) return;

        // A max stack of 0 would make n 0 and the loop endless, so it is raised to 1.
        int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        Inventory inv = p.GetInventory();
        int left = amount;
        while (left > 0)
        {
            int n = Mathf.Min(left, stack);
            if (inv.AddItem(prefab, n, quality, 0, 0L, "", false, false) == null)      // null = inventory full
            {
                // The dropped item is built from a clone of the prefab's data, with the asked
                // quality and its prefab set.
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_quality = quality;
                data.m_dropPrefab = obj;
                // Dropped one unit ahead of the player and one unit up.
                ItemDrop.DropItem(data, n, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            left -= stack;
        }
        p.Message(MessageHud.MessageType.Center,
            L.T($"Received: {amount} {prefab}", $"Reçu : {amount} {prefab}"));
    }

    public static void OnDo(long sender, string action, string arg)
    {
        Player p = Player.m_localPlayer;
        if (!Net.FromServer(sender) || p == null) return;

        // Splitting an empty string still gives one element, so a[0] exists in every branch.
        string[] a = (arg ?? "").Split(' ');
        switch (action)
        {
            case "take":             // arg: "Item count"
            {
                GameObject obj = ObjectDB.instance.GetItemPrefab(a[0]);
                ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                // Nothing is done if the item is unknown or the count is missing or not a number.
                if (drop == null || a.Length < 2 || !int.TryParse(a[1], out int want)) return;
                Inventory inv = p.GetInventory();
                string name = drop.m_itemData.m_shared.m_name;
                // Items are counted and removed by their shared name, so all qualities of that
                // item count; the amount taken is capped at what the player holds, and the message
                // shows that amount.
                int taken = Mathf.Min(want, inv.CountItems(name));
                if (taken > 0) inv.RemoveItem(name, taken);
                p.Message(MessageHud.MessageType.Center,
                    L.T($"An admin took: {taken} {a[0]}", $"Retiré par un admin : {taken} {a[0]}"));
                return;
            }
            case "skill":            // arg: "Skill level"
            {
                // The invariant culture makes "12.5" parse the same on any system locale.
                if (a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float level)) return;
                Skills skills = p.GetSkills();
                skills.CheatResetSkill(a[0]);                                        // reset, otherwise the level stays
                // A level of 0 or less leaves the skill just reset.
                if (level > 0f) skills.CheatRaiseSkill(a[0], level, false);
                p.Message(MessageHud.MessageType.Center, L.T($"Skill {a[0]}: {level}", $"Compétence {a[0]} : {level}"));
                return;
            }
            case "heal":
                p.Heal(p.GetMaxHealth(), false);
                p.AddStamina(p.GetMaxStamina());
                p.AddEitr(p.GetMaxEitr());
                // Each listed effect is removed by the stable hash of its name.
                foreach (string effect in BadEffects)
                    p.GetSEMan().RemoveStatusEffect(effect.GetStableHashCode(), true);
                p.Message(MessageHud.MessageType.Center, L.T("Healed by an admin", "Soigné par un admin"));
                return;
            case "repair":
            {
                // Equipped items live in the private fields listed in Worn and are read through
                // Traverse. Distinct keeps an item found in both lists from being handled twice,
                // and only items that use durability are changed.
                Traverse t = Traverse.Create(p);
                List<ItemDrop.ItemData> all = p.GetInventory().GetAllItems().ToList();
                all.AddRange(Worn.Select(f => t.Field(f).GetValue<ItemDrop.ItemData>()).Where(i => i != null));
                foreach (ItemDrop.ItemData item in all.Distinct().Where(i => i.m_shared.m_useDurability))
                    item.m_durability = item.GetMaxDurability();
                p.Message(MessageHud.MessageType.Center, L.T("Items repaired by an admin", "Objets réparés par un admin"));
                return;
            }
            case "damage":           // arg: "multiplier"
            {
                // The whole arg is parsed, not a[0]; zero or negative factors are ignored. The
                // factor stays in a static field on this client, read by DamagePatch.
                if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float factor) || factor <= 0f) return;
                DamageFactor = factor;
                p.Message(MessageHud.MessageType.Center, L.T($"Damage x{arg}", $"Dégâts x{arg}"));
                return;
            }
            case "ghost": case "god": case "fly":
            {
                bool current = action == "god" ? p.InGodMode() : action == "ghost" ? p.InGhostMode() : p.IsDebugFlying();
                // "on" forces on, "off" forces off, and anything else toggles: with no argument
                // and god mode on, it turns off.
                bool on = arg == "on" || (arg != "off" && !current);
                if (action == "god") p.SetGodMode(on);
                else if (action == "ghost") p.SetGhostMode(on);
                else if (on != current) p.ToggleDebugFly();               // toggle on/off, like the game does
                // the fly is not restored; god and ghost are, in the player file
                if (action != "fly")
                {
                    if (on) p.m_customData[KeepKey + action] = "on";
                    else p.m_customData.Remove(KeepKey + action);
                }
                string asked = action == "god" ? L.T("God mode", "Mode dieu")
                    : action == "ghost" ? L.T("Ghost mode", "Mode fantôme")
                    : L.T("Fly mode", "Mode vol");
                p.Message(MessageHud.MessageType.Center, asked + (on ? L.T(": on", " : activé") : L.T(": off", " : désactivé")));
                return;
            }
        }
    }

    /// <summary>
    /// 1 means normal damage; DamagePatch does nothing at this value.
    /// </summary>
    internal static float DamageFactor = 1f;
    private static readonly string[] BadEffects = { "Burning", "Poison", "Frost", "Lightning", "Wet", "Cold", "Freezing", "Smoked", "Tared" };
    private static readonly string[] Worn = { "m_rightItem", "m_leftItem", "m_chestItem", "m_legItem", "m_ammoItem", "m_helmetItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem" };

    /// <summary>
    /// Every report from this client goes through the Log route with its kind, the player's current
    /// position and the encoded data.
    /// </summary>
    private static void Send(string kind, Player p, string data)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(Net.Log, kind, p.transform.position, data);
    }
}
