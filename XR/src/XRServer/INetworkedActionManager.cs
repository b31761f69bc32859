/*
 * Declares the session-wide networked action entry points. Each Perform method takes an int
 * actionType, a model reference and an action id, followed by a fixed payload shape. Most of these
 * methods match a same-shaped INetworkedBehaviour method that lacks the actionType. State travels
 * as byte arrays: GetStatesOfSession fetches them, SetState applies one, and SendStateAlert
 * followed by SendChunk streams one in pieces.
 */
using XRServer;
using System.Collections.Generic;
using UnityEngine;

namespace XRServer
{

    /// <summary>
    /// The action manager
    /// </summary>
    public interface INetworkedActionManager
    {
        void ClearStates();
        /// <summary>
        /// Returns one byte array per int key, the same form that INetworkedBehaviour.GetState
        /// returns singly.
        /// </summary>
        Dictionary<int, byte[]> GetStatesOfSession();
        void Initialise();

        /// <summary>
        /// Catch-all payload of bool, int, string and Vector3 arrays for actions that fit no fixed
        /// shape.
        /// </summary>
        void PerformAnyAction(int actionType, int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s);

        void PerformBoolAction(int actionType, int modelRef, int actionId, bool value);

        void PerformBoolStringAction(int actionType, int modelRef, int actionId, bool bValue, string sValue);

        void PerformByteArrayAction(int actionType, int modelRef, int actionId, byte[] value);

        void PerformIntAction(int actionType, int modelRef, int actionId, int value);
        void PerformIntBoolAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue);

        /// <summary>
        /// Same payload as INetworkedBehaviour.PerformIntBoolStringAction, under a different name.
        /// </summary>
        void PerformIntBoolTextAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text);

        void PerformIntBoolTextTextArrayAction(int actionType, int modelRef, int actionId, int intValue, bool boolValue, string text, string[] texts);
        void PerformIntIntAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2);
        void PerformIntIntTextAction(int actionType, int modelRef, int actionId, int intValue1, int intValue2, string text);
        void PerformIntIntVectorAction(int actionType, int modelRef, int actionId, int intValueA, int intValueB, Vector3 vectorValue);

        void PerformIntStringAction(int actionType, int modelRef, int actionId, int intValue, string text);


        void PerformIntStringVector3StructArrayAction(int actionType, int modelRef, int actionId, int value, StringVector3Struct[] structs);

        void PerformIntVectorAction(int actionType, int modelRef, int actionId, int intValue, Vector3 vectorValue);

        void PerformIntVectorArrayAction(int actionType, int modelRef, int actionId, int value, Vector3[] vectors);

        void PerformStringIntStringAction(int actionType, int modelRef, int actionId, string sValue1, int iValue1, string sValue2);
        void PerformStringStringBoolAction(int actionType, int modelRef, int actionId, string sValue1, string sValue2, bool bValue);

        /// <summary>
        /// Sends one piece of a state that SendStateAlert announced as numberSegments pieces.
        /// </summary>
        void SendChunk(int actionType, byte[] chunk);
        /// <summary>
        /// Goes before the chunks so receivers know how many to expect, as ReceiveStateAlert
        /// describes.
        /// </summary>
        void SendStateAlert(int actionType, int numberSegments);

        /// <summary>
        /// Applies a whole state array for one action type in one call, without chunking.
        /// </summary>
        void SetState(int actionType, byte[] state);
    }
}
