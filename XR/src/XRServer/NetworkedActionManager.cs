/*
 * Builds the client's controller table once and then serves as a router from integer action types
 * to those controllers. Initialise must run first: it walks every NetworkedActionType, asks
 * ClientServerManager for the behaviour type, and reuses or adds that component on this object.
 * After that, each incoming Perform, Send or SetState call casts its int action type back to the
 * enum, looks up the controller, and forwards the arguments unchanged. The state methods fan out
 * to every registered controller. GetStatesOfSession gathers their states into one map keyed by
 * the int action type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// A client's action manager: holds one networked controller per action type, added to its
    /// object as the client server names them, and routes each action received from the server to
    /// the controller of its action type. Actions of a type with no controller are dropped.
    /// </summary>
    public class NetworkedActionManager : MonoBehaviour, INetworkedActionManager
    {
        /// <summary>
        /// Filled only by Initialise, so until it runs every lookup gives null and every routed
        /// call is silently dropped.
        /// </summary>
        private readonly Dictionary<NetworkedActionType, BaseNetworkedBehaviour> _controllers = new Dictionary<NetworkedActionType, BaseNetworkedBehaviour>();

        /// <summary>
        /// Adds the controller of every action type that the client server maps to a behaviour.
        /// </summary>
        public void Initialise()
        {
            foreach (NetworkedActionType actionType in Enum.GetValues(typeof(NetworkedActionType)))
            {
                var behaviourType = ClientServerManager.Instance.GetNetworkBehaviour(actionType);
                // Skipping types that are already present makes a second Initialise call keep the
                // first controller instead of replacing it.
                if (behaviourType == null || _controllers.ContainsKey(actionType))
                    continue;

                // An existing component of that type is reused before one is added. So if two
                // action types map to the same behaviour type, the second finds the component
                // added for the first, and both share one controller. The mapped type must derive
                // from BaseNetworkedBehaviour, or the cast throws.
                var controller = (BaseNetworkedBehaviour)GetComponent(behaviourType);
                if (controller == null)
                    controller = (BaseNetworkedBehaviour)gameObject.AddComponent(behaviourType);
                _controllers[actionType] = controller;
            }
        }

        /// <summary>
        /// The controller of the action type, or null when it has none.
        /// </summary>
        public BaseNetworkedBehaviour GetController(NetworkedActionType actionType)
        {
            // On a miss, TryGetValue leaves controller at its default, null.
            _controllers.TryGetValue(actionType, out var controller);
            return controller;
        }

        /// <summary>
        /// Gives every controller this client's control state: active while it is the host.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            // Only registered controllers are reached, in the dictionary's enumeration order.
            foreach (var controller in _controllers.Values)
                controller.SetActiveState(isActive);
        }

        /// <summary>
        /// The cast does no range check. An int matching no declared value, say 999, becomes an
        /// enum value of 999 that misses the dictionary, so the caller gets null and drops the
        /// action.
        /// </summary>
        private BaseNetworkedBehaviour Controller(int actionType)
        {
            return GetController((NetworkedActionType)actionType);
        }

        public void ClearStates()
        {
            foreach (var controller in _controllers.Values)
                controller.ClearState();
        }

        /// <summary>
        /// Controllers that report a null state are left out. For example, if the controllers for
        /// types 0 and 2 return bytes and null, the result is {0: bytes}. An empty result means no
        /// controller had any state.
        /// </summary>
        public Dictionary<int, byte[]> GetStatesOfSession()
        {
            var states = new Dictionary<int, byte[]>();
            foreach (var pair in _controllers)
            {
                var state = pair.Value.GetState();
                if (state != null)
                    states[(int)pair.Key] = state;
            }
            return states;
        }

        /// <summary>
        /// When no controller exists for the type, the null-conditional call does nothing and
        /// throws nothing, so unknown or unregistered actions vanish without notice.
        /// </summary>
        public void PerformAnyAction(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
            => Controller(actionType)?.PerformAnyAction(modelRef, actionId, bools, ints, strings, vector3s);

        public void PerformBoolAction(int actionType, int modelRef, int actionId, bool value)
            => Controller(actionType)?.PerformBoolAction(modelRef, actionId, value);

        public void PerformBoolStringAction(int actionType, int modelRef, int actionId, bool bValue, string sValue)
            => Controller(actionType)?.PerformBoolStringAction(modelRef, actionId, bValue, sValue);

        public void PerformByteArrayAction(int actionType, int modelRef, int actionId, byte[] value)
            => Controller(actionType)?.PerformByteArrayAction(modelRef, actionId, value);

        public void PerformIntAction(int actionType, int modelRef, int actionId, int value)
            => Controller(actionType)?.PerformIntAction(modelRef, actionId, value);

        public void PerformIntBoolAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue)
            => Controller(actionType)?.PerformIntBoolAction(modelRef, actionId, intValue, boolValue);

        /// <summary>
        /// The Text wrappers forward to the controller's String-named methods. Only the names
        /// differ; the arguments are passed in the same order.
        /// </summary>
        public void PerformIntBoolTextAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text)
            => Controller(actionType)?.PerformIntBoolStringAction(modelRef, actionId, intValue, boolValue, text);

        public void PerformIntBoolTextTextArrayAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts)
            => Controller(actionType)?.PerformIntBoolStringStringArrayAction(modelRef, actionId, intValue, boolValue, text, texts);

        public void PerformIntIntAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2)
            => Controller(actionType)?.PerformIntIntAction(modelRef, actionId, intValue1, intValue2);

        public void PerformIntIntTextAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text)
            => Controller(actionType)?.PerformIntIntStringAction(modelRef, actionId, intValue1, intValue2, text);

        public void PerformIntIntVectorAction(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue)
            => Controller(actionType)?.PerformIntIntVectorAction(modelRef, actionId, intValueA, intValueB, vectorValue);

        public void PerformIntStringAction(int actionType, int modelRef, int actionId, int intValue, string text)
            => Controller(actionType)?.PerformIntStringAction(modelRef, actionId, intValue, text);

        public void PerformIntStringVector3StructArrayAction(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs)
            => Controller(actionType)?.PerformIntStringVector3StructArrayAction(modelRef, actionId, value, structs);

        public void PerformIntVectorAction(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue)
            => Controller(actionType)?.PerformIntVectorAction(modelRef, actionId, intValue, vectorValue);

        public void PerformIntVectorArrayAction(int actionType, int modelRef, int actionId, int value, Vector3[] vectors)
            => Controller(actionType)?.PerformIntVectorArrayAction(modelRef, actionId, value, vectors);

        public void PerformStringIntStringAction(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2)
            => Controller(actionType)?.PerformStringIntStringAction(modelRef, actionId, sValue1, iValue1, sValue2);

        public void PerformStringStringBoolAction(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue)
            => Controller(actionType)?.PerformStringStringBoolAction(modelRef, actionId, sValue1, sValue2, bValue);

        /// <summary>
        /// Named from the sender's side: the chunk is handed to the controller's ReceiveChunk. Like
        /// every routed call, it is dropped when the controller is missing.
        /// </summary>
        public void SendChunk(int actionType, byte[] chunk)
            => Controller(actionType)?.ReceiveChunk(chunk);

        /// <summary>
        /// Passes on the count of segments the controller should expect next, without checking it.
        /// </summary>
        public void SendStateAlert(int actionType, int numberSegments)
            => Controller(actionType)?.ReceiveStateAlert(numberSegments);

        public void SetState(int actionType, byte[] state)
            => Controller(actionType)?.SetState(state);
    }
}
