// Stand-in for Photon PUN: rooms kept in memory in this process, their custom properties and networked room objects.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws here, as in Dictionary, while Photon's Hashtable indexer
    /// returns null.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merged at once: there is no server to wait for.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties, object webFlags)
        {
            // Expected properties are ignored here, while Photon applies the change only if the
            // room's current values match them.
            foreach (KeyValuePair<object, object> property in propertiesToSet)
            {
                CustomProperties[property.Key] = property.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public static class PhotonNetwork
    {
        private static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();

        public static Room CurrentRoom { get; private set; }
        public static bool IsMasterClient { get; private set; }
        public static DefaultPool PrefabPool { get; set; } = new DefaultPool();

        public static bool InRoom
        {
            get { return CurrentRoom != null; }
        }

        // The client that creates a room is its master client.
        public static bool CreateRoom(string roomName)
        {
            if (Rooms.ContainsKey(roomName))
            {
                return false;
            }
            CurrentRoom = Rooms[roomName] = new Room();
            IsMasterClient = true;
            return true;
        }

        public static bool JoinRoom(string roomName)
        {
            Room room;
            if (!Rooms.TryGetValue(roomName, out room))
            {
                return false;
            }
            CurrentRoom = room;
            IsMasterClient = false;
            return true;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            IsMasterClient = false;
        }

        // Only the master client may create room objects.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data)
        {
            GameObject prefab;
            // Prefabs come only from ResourceCache, while Photon's default pool also loads an
            // uncached prefab from Resources.
            if (!IsMasterClient || !PrefabPool.ResourceCache.TryGetValue(prefabName, out prefab))
            {
                return null;
            }
            return Object.Instantiate(prefab, position, rotation);
        }
    }
}
