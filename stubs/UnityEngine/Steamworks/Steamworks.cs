// Stand-in of the platform SDK's ids, friends and lobbies (lobby data and member data), written from the plug-in's
// callers (not the real SDK). Lobbies live in one in-memory table, so every member reads the same values.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public partial struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public partial struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
    }

    // Driver: the local user (whose member data SetMemberData writes, and who may write lobby data when owner).
    public static partial class SteamClient
    {
        public static SteamId SteamId { get; set; }
    }
}

namespace Steamworks.Data
{
    public partial struct Lobby
    {
        sealed class State
        {
            public ulong Owner;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        }

        static readonly Dictionary<ulong, State> lobbies = new Dictionary<ulong, State>();
        static ulong lastId = 109775240000000000UL;

        public Lobby(SteamId id) { Id = id; }
        public SteamId Id { get; }
        public Friend Owner => new Friend(S?.Owner ?? 0UL);

        State S => lobbies.TryGetValue(Id.Value, out var s) ? s : null;
        static string Read(Dictionary<string, string> d, string key) => d != null && key != null && d.TryGetValue(key, out var v) ? v : "";

        public string GetData(string key) => Read(S?.Data, key);

        // Only the lobby's owner may write lobby data.
        public bool SetData(string key, string value)
        {
            var s = S;
            if (s == null || key == null || s.Owner != SteamClient.SteamId.Value) return false;
            s.Data[key] = value ?? "";
            return true;
        }

        public string GetMemberData(Friend member, string key)
        {
            var s = S;
            if (s == null || !s.MemberData.TryGetValue(member.Id.Value, out var d)) return "";
            return Read(d, key);
        }

        // Writes the local user's own member data (ignored when the local user is not in the lobby).
        public void SetMemberData(string key, string value) => Write(SteamClient.SteamId.Value, key, value);

        void Write(ulong member, string key, string value)
        {
            var s = S;
            if (s == null || key == null || !s.Members.Contains(member)) return;
            if (!s.MemberData.TryGetValue(member, out var d)) s.MemberData[member] = d = new Dictionary<string, string>();
            d[key] = value ?? "";
        }

        // ---- Driver (hosts and tests) ----

        // A new lobby owned by ownerId; the owner and memberIds are its members.
        public static Lobby StandInCreate(ulong ownerId, params ulong[] memberIds)
        {
            var s = new State { Owner = ownerId };
            s.Members.Add(ownerId);
            foreach (ulong m in memberIds) if (!s.Members.Contains(m)) s.Members.Add(m);
            ulong id = ++lastId;
            lobbies[id] = s;
            return new Lobby(id);
        }

        // Member data written as that member would write it.
        public void StandInSetMemberData(ulong memberId, string key, string value) => Write(memberId, key, value);

        public void StandInJoin(ulong memberId) { var s = S; if (s != null && !s.Members.Contains(memberId)) s.Members.Add(memberId); }

        public static void StandInClearAll() => lobbies.Clear();
    }
}
