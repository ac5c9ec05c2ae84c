using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace HoleBuffs;

/// <summary>
/// Where the rules live: Local is this player's own (kept in the config file), Active is what the
/// current course is played by. The host captures its own rules at course start and publishes
/// them to the lobby; clients follow the host's published rules.
/// </summary>
public static class Settings
{
    private const string RulesKey = "hb_rules";
    private const string RunningKey = "hb_run";

    private static ConfigFile config;
    private static readonly Dictionary<string, ConfigEntry<string>> entries = new Dictionary<string, ConfigEntry<string>>();
    private static readonly System.Reflection.FieldInfo lobbyField = AccessTools.Field(typeof(BNetworkManager), "steamLobby");
    private static readonly Random rng = new Random();
    private static string lastSynced;

    public static RuleSet Local { get; set; } = new RuleSet();
    public static RuleSet Active { get; private set; } = new RuleSet();
    public static bool CourseRunning { get; set; }

    public static void Init(ConfigFile cfg)
    {
        config = cfg;
        var defaults = new RuleSet();
        Local = new RuleSet();
        foreach (var f in RuleSet.Fields.Where(f => f.Name != nameof(RuleSet.Seed)))
        {
            var e = cfg.Bind("Rules", f.Name, RuleSet.Format(f.GetValue(defaults)), "Course rule (edit it on the settings screen, F7).");
            entries[f.Name] = e;
            Local.Set(f, e.Value);
        }
        Local.Clamp();
        Active = Local.Clone();
    }

    /// <summary>Writes Local back to the config file.</summary>
    public static void Save()
    {
        foreach (var f in RuleSet.Fields)
            if (entries.TryGetValue(f.Name, out var e)) e.Value = RuleSet.Format(f.GetValue(Local));
        config?.Save();
    }

    /// <summary>The lobby owner is the host; without a lobby you are your own host.</summary>
    public static bool IsHost
    {
        get
        {
            Lobby? lobby = CurrentLobby();
            return !lobby.HasValue || lobby.Value.Owner.Id == SteamClient.SteamId;
        }
    }

    public static Lobby? CurrentLobby()
    {
        try
        {
            if (lobbyField == null || !BNetworkManager.IsSteamLobbyValid()) return null;
            return (Lobby?)lobbyField.GetValue(null);
        }
        catch { return null; }
    }

    public static int CourseSeed() => Active.Seed;

    /// <summary>
    /// At course start the host plays its own saved rules with a fresh seed and publishes them;
    /// a client takes what the host published (its own rules when there is nothing yet).
    /// </summary>
    public static void CaptureForCourse()
    {
        if (IsHost)
        {
            Active = Local.Clone();
            Active.Seed = rng.Next(1, int.MaxValue);
            CourseRunning = true;
            PublishIfHost();
            return;
        }
        string raw = CurrentLobby()?.GetData(RulesKey);
        Active = string.IsNullOrEmpty(raw) ? Local.Clone() : RuleSet.Parse(raw);
        lastSynced = raw;
    }

    public static void PublishIfHost()
    {
        Lobby? lobby = CurrentLobby();
        if (!lobby.HasValue || !IsHost) return;
        lobby.Value.SetData(RulesKey, Active.Serialize());
        lobby.Value.SetData(RunningKey, CourseRunning ? "1" : "0");
    }

    /// <summary>Each frame: a client takes the host's rules as soon as they change.</summary>
    public static void ClientSync()
    {
        Lobby? lobby = CurrentLobby();
        if (!lobby.HasValue || IsHost) return;
        string raw = lobby.Value.GetData(RulesKey);
        CourseRunning = lobby.Value.GetData(RunningKey) == "1";
        if (string.IsNullOrEmpty(raw) || raw == lastSynced) return;
        lastSynced = raw;
        Active = RuleSet.Parse(raw);
    }
}
