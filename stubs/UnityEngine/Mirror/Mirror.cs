// Stand-in of the networking library's behaviour base, network time, connections and synced lists, written from the
// plug-in's callers (not the real library). Who is server / local player is set by the host (driver members).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        static uint lastNetId;
        bool? serverOverride;

        public NetworkBehaviour() { netId = ++lastNetId; }

        // Driver: settable by the game stand-in or a host.
        public bool isLocalPlayer { get; set; }
        public bool isServer { get => serverOverride ?? NetworkServer.active; set => serverOverride = value; }
        public uint netId { get; set; }
        public NetworkConnectionToClient connectionToClient { get; set; }
    }

    // Driver: whether this process runs the server (host); every behaviour's isServer follows it unless set itself.
    public static partial class NetworkServer
    {
        public static bool active { get; set; }
    }

    public partial class NetworkConnectionToClient
    {
    }

    public partial class NetworkManager : MonoBehaviour
    {
    }

    // The shared clock: the engine's time in this single-process stand-in.
    public static partial class NetworkTime
    {
        public static double time => Time.timeAsDouble;
    }

    public partial class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        readonly List<T> items = new List<T>();

        public int Count => items.Count;
        public bool IsReadOnly => false;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
