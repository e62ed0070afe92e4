/*
 * Stand-in for Photon PUN. There is no network: this one process is every client, so an RPC calls
 * the named method on the view's GameObject at once. PhotonNetwork's InRoom and IsMasterClient are
 * set by the host side, and AllBuffered calls are kept in Buffered as a joining player would get them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient, AllBuffered }

    public struct PhotonMessageInfo
    {
        public bool SenderIsMasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        /// <summary>Whether this client owns the view.</summary>
        public bool IsMine = true;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.AllBuffered) PhotonNetwork.Buffered.Add((ViewID, methodName, parameters));
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                var m = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                var info = new PhotonMessageInfo { SenderIsMasterClient = PhotonNetwork.IsMasterClient };
                m.Invoke(behaviour, m.GetParameters().LastOrDefault()?.ParameterType == typeof(PhotonMessageInfo) ? parameters.Append(info).ToArray() : parameters);
            }
        }
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static readonly List<(int ViewID, string MethodName, object[] Parameters)> Buffered = new();

        public static void RemoveBufferedRPCs(int viewId, string methodName, int[] callersActorNumbers) =>
            Buffered.RemoveAll(rpc => rpc.ViewID == viewId && rpc.MethodName == methodName);
    }
}
