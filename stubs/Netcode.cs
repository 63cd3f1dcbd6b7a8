// Stand-in for Unity Netcode (Unity.Netcode): one machine that is both host and client.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        // The RPC stage the plugin reads: 1 while a ClientRpc runs on the receiving client.
        public int __rpc_exec_stage;

        // A ClientRpc called outside the client stage is delivered to this client as a host does
        // it: the RPC runs again in the client stage. Returns false when already in that stage.
        protected bool DeliverToSelf(Action rpc)
        {
            if (__rpc_exec_stage == 1) { return false; }
            __rpc_exec_stage = 1;
            try { rpc(); }
            finally { __rpc_exec_stage = 0; }
            return true;
        }
    }

    public struct NetworkBehaviourReference
    {
        private readonly NetworkBehaviour _behaviour;

        public NetworkBehaviourReference(NetworkBehaviour networkBehaviour) { _behaviour = networkBehaviour; }

        public bool TryGet<T>(out T networkBehaviour) where T : NetworkBehaviour
        {
            networkBehaviour = _behaviour as T;
            return networkBehaviour != null;
        }
    }
}
