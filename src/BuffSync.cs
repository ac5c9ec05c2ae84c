using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace HoleBuffs;

/// What other players' cards add up to, for the clear screen and the end-of-match list
public static class BuffSync
{
    /// <summary>
    /// The lobby is a private static field read by reflection. If the field can't be found this is
    /// null, and CurrentLobby then returns null.
    /// </summary>
    private static readonly FieldInfo lobbyField = AccessTools.Field(typeof(BNetworkManager), "steamLobby");
    /// <summary>
    /// The cache is keyed by Steam id. Each player's data is reparsed only when their published
    /// text changes. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<ulong, (string text, Dictionary<string, int> parsed)> cache = new();

    /// <summary>
    /// Publisher and readers must use the same member-data key.
    /// </summary>
    private const string Key = "holebuffs";

    private static Steamworks.Data.Lobby? CurrentLobby()
    {
        try
        {
            // Any failure counts as "no lobby", so callers fall back to local-only or 0.
            if (lobbyField == null || !BNetworkManager.IsSteamLobbyValid()) return null;
            return (Steamworks.Data.Lobby?)lobbyField.GetValue(null);
        }
        catch { return null; }
    }

    public static void PublishLocal()
    {
        var lobby = CurrentLobby();
        if (lobby == null)
        {
            Plugin.Log.LogInfo("[HoleBuffs] No Steam lobby; buffs stay local only.");
            return;
        }
        // This writes only the local member's data. Other clients read it through GetMemberData.
        lobby.Value.SetMemberData(Key, Buffs.Serialize());
    }

    public static int StacksFor(PlayerInfo player, string buffId)
    {
        // With cards off, every player reads 0 for every card.
        if (player == null || Minigames.CardsOff) return 0;

        // On the player's own team their cards are their own again, not whatever
        // their teammate's are - on the clear screen, the standings, and every
        // other buff you see. Your own team's picks live in a separate set on
        // this machine, so other players' changes can't overwrite them.
        //
        // The teammate check is matched by nametag, not by colour: colour is
        // per seat, and it goes stale once a person has left - then that seat
        // reads as empty and everyone on your team shows up as an enemy.
        if (player != GameManager.LocalPlayerInfo && Plugin.SharedWithTeammate(player.NameTag))
            player = GameManager.LocalPlayerInfo;

        // A class id asks whether that player has the class at all - that's what
        // drives the tag under their name and both entries on the clear screen.
        if (player == GameManager.LocalPlayerInfo && buffId != null && buffId.StartsWith("cls_"))
        {
            // This strips the 4-character "cls_" prefix. It answers 1 or 0, never a stack count.
            return Buffs.MyClasses.Contains(buffId.Substring(4)) ? 1 : 0;
        }
        if (player == GameManager.LocalPlayerInfo)
        {
            // Their own carry counts as they pick, not a hole later.
            if (Focus.TryLocal(buffId, out int live)) return live;
            return Buffs.Stacks(buffId);
        }

        var lobby = CurrentLobby();
        if (lobby == null) return 0;
        ulong guid = player.PlayerId.Guid;
        // Missing member data is treated as an empty string.
        string raw = lobby.Value.GetMemberData(new Steamworks.Friend(guid), Key) ?? "";
        if (!cache.TryGetValue(guid, out var c) || c.text != raw)
        {
            c = (raw, Buffs.Parse(raw));
            cache[guid] = c;
        }
        // A card the player hasn't published reads as 0.
        return c.parsed.TryGetValue(buffId, out int s) ? s : 0;
    }

    /// <summary>
    /// The multiplier uses the card's stacks together with the same player's fx_focus and z_mindful
    /// stacks.
    /// </summary>
    public static float MultFor(PlayerInfo player, string buffId) =>
        Buffs.MultFor(buffId, Buffs.Effective(Buffs.Get(buffId), StacksFor(player, buffId),
            StacksFor(player, Focus.SyncKey), StacksFor(player, "z_mindful")));

    /// <summary>
    /// Unlike StacksFor, Raw does no teammate swap, no cards-off check and no local shortcut. Even
    /// the local player is read from the lobby here.
    /// </summary>
    public static int Raw(ulong guid, string key)
    {
        var lobby = CurrentLobby();
        if (lobby == null) return 0;
        string raw = lobby.Value.GetMemberData(new Steamworks.Friend(guid), Key) ?? "";
        if (!cache.TryGetValue(guid, out var c) || c.text != raw)
        {
            c = (raw, Buffs.Parse(raw));
            cache[guid] = c;
        }
        return c.parsed.TryGetValue(key, out int v) ? v : 0;
    }
}
