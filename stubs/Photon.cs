// Stand-in for Photon PUN: a one-process room. This machine holds the local player, who is the
// master client; an RPC runs the [PunRPC] method on this machine's copy when its target takes in
// the local client. InRoom is the singleplayer/multiplayer switch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }
    public enum RpcTarget { All, Others, MasterClient }

    public class Player
    {
        public int ActorNumber { get; }
        private Player(int actor) => ActorNumber = actor;
        private static readonly Dictionary<int, Player> players = new Dictionary<int, Player>();
        public static Player Get(int actor) => players.TryGetValue(actor, out var p) ? p : players[actor] = new Player(actor);
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static Player LocalPlayer => Player.Get(1);
        public static Player MasterClient => LocalPlayer;
        /// <summary>
        /// Always true in this stub, where in PUN it is true only on the room's master client.
        /// </summary>
        public static bool IsMasterClient => true;
    }

    public class PhotonView : MonoBehaviour
    {
        private static int next;
        public int ViewID;
        public int OwnerActorNr = 1;
        private MonoBehaviour[] scripts;
        public Player Owner => Player.Get(OwnerActorNr);

        /// <summary>
        /// This stub numbers views as they wake, where PUN allocates view IDs on network
        /// instantiation or sets them in the scene.
        /// </summary>
        private void Awake() { if (ViewID == 0) ViewID = ++next; }
        public void RefreshRpcMonoBehaviourCache() => scripts = GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[rpc] {methodName} to {target}");
            if (target != RpcTarget.Others) Run(methodName, parameters);
        }

        public void RPC(string methodName, Player target, params object[] parameters)
        {
            Console.WriteLine($"[rpc] {methodName} to player {target.ActorNumber}");
            if (target.IsLocal) Run(methodName, parameters);
        }

        private void Run(string methodName, object[] parameters)
        {
            if (scripts == null) RefreshRpcMonoBehaviourCache();
            foreach (var script in scripts.Where(s => s))
            {
                var m = script.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A missing or unmarked method is skipped silently here, where PUN logs an error.
                if (m == null || !m.IsDefined(typeof(PunRPC))) continue;
                var args = parameters.ToList();
                if (m.GetParameters().Length > args.Count) args.Add(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer });
                m.Invoke(script, args.ToArray());
            }
        }
    }
}
