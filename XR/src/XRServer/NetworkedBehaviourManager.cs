using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// The networked object of a session's experience actions. The controllers on its object send
    /// each action to the server through one of the ...ActionServerRpc methods, and the server
    /// hands it to every client's action manager, which routes it to the controller of its action
    /// type. The whole session runs in one process (host, server and client), so an RPC runs where
    /// it is called and the one action manager is every client's.
    /// </summary>
    public class NetworkedBehaviourManager : Unity.Netcode.NetworkBehaviour
    {
        private INetworkedActionManager _actionManager;

        /// <summary>
        /// The client's action manager, created through the application's client server when spawned.
        /// </summary>
        public INetworkedActionManager ActionManager => _actionManager;

        public void AnyActionServerRpc(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
        {
            _actionManager?.PerformAnyAction(actionType, modelRef, actionId, bools, ints, strings, vector3s);
        }

        public void BoolActionServerRpc(int actionType, int modelRef, int actionId, bool value)
        {
            _actionManager?.PerformBoolAction(actionType, modelRef, actionId, value);
        }

        public void BoolStringActionServerRpc(int actionType, int modelRef, int actionId, bool bValue, string sValue)
        {
            _actionManager?.PerformBoolStringAction(actionType, modelRef, actionId, bValue, sValue);
        }

        public void ByteArrayActionServerRpc(int actionType, int modelRef, int actionId, byte[] value)
        {
            _actionManager?.PerformByteArrayAction(actionType, modelRef, actionId, value);
        }

        public void IntActionServerRpc(int actionType, int modelRef, int actionId, int value)
        {
            _actionManager?.PerformIntAction(actionType, modelRef, actionId, value);
        }

        public void IntBoolActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue)
        {
            _actionManager?.PerformIntBoolAction(actionType, modelRef, actionId, intValue, boolValue);
        }

        public void IntBoolTextTextArrayActionServerRpc(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts)
        {
            _actionManager?.PerformIntBoolTextTextArrayAction(actionType, modelRef, actionId, intValue, boolValue, text, texts);
        }

        public void IntIntActionServerRpc(int actionType, int modelRef, int actionId, int intValue1, int intValue2)
        {
            _actionManager?.PerformIntIntAction(actionType, modelRef, actionId, intValue1, intValue2);
        }

        public void IntIntTextActionServerRpc(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text)
        {
            _actionManager?.PerformIntIntTextAction(actionType, modelRef, actionId, intValue1, intValue2, text);
        }

        public void IntIntVectorActionServerRpc(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue)
        {
            _actionManager?.PerformIntIntVectorAction(actionType, modelRef, actionId, intValueA, intValueB, vectorValue);
        }

        public void IntStringActionServerRpc(int actionType, int modelRef, int actionId, int intValue, string text)
        {
            _actionManager?.PerformIntStringAction(actionType, modelRef, actionId, intValue, text);
        }

        public void IntStringVector3StructArrayActionServerRpc(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs)
        {
            _actionManager?.PerformIntStringVector3StructArrayAction(actionType, modelRef, actionId, value, structs);
        }

        public void IntVectorActionServerRpc(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue)
        {
            _actionManager?.PerformIntVectorAction(actionType, modelRef, actionId, intValue, vectorValue);
        }

        public void IntVectorArrayActionServerRpc(int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
        {
            _actionManager?.PerformIntVectorArrayAction(actionType, modelRef, actionId, value, vectors);
        }

        public void StringIntStringActionServerRpc(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
        {
            _actionManager?.PerformStringIntStringAction(actionType, modelRef, actionId, sValue1, iValue1, sValue2);
        }

        public override void OnNetworkSpawn()
        {
            _actionManager = ClientServerManager.Instance.CreateBehaviour<INetworkedActionManager>(this);
        }
    }
}
