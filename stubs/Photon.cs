// Stand-in for Photon, the game's network server: one room in this process that the local player
// joins and that other players join, players' custom properties, and the matchmaking callbacks.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public class FriendInfo { }

    public class Player
    {
        public Player(string nickName) => NickName = nickName;

        public string NickName { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given properties; a null value removes its key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
                if (pair.Value == null)
                    CustomProperties.Remove(pair.Key);
                else
                    CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }

    public class Room
    {
        public Room(string name) => Name = name;

        public string Name { get; }
        public List<Player> Players { get; } = new List<Player>();

        // Another player joins this room.
        public void AddPlayer(Player player) => Players.Add(player);
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();
        private static bool offlineMode;

        // Playing alone leaves the room.
        public static bool OfflineMode
        {
            get => offlineMode;
            set
            {
                offlineMode = value;
                if (value)
                    CurrentRoom = null;
            }
        }

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player("You");
        public static bool InRoom => CurrentRoom != null;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.ToArray() : new Player[0];

        public static void AddCallbackTarget(object target) => targets.Add(target);
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        // The local player joins as a new member of the room, with no properties yet.
        public static bool JoinOrCreateRoom(string roomName)
        {
            offlineMode = false;
            LocalPlayer = new Player(LocalPlayer.NickName);
            CurrentRoom = new Room(roomName);
            CurrentRoom.AddPlayer(LocalPlayer);
            foreach (var target in targets.OfType<IMatchmakingCallbacks>().ToList())
                target.OnJoinedRoom();
            return true;
        }
    }
}
