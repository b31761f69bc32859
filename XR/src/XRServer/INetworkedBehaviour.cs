using System;

using Unity.Netcode;

using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Networked action manager
    /// </summary>
    public interface INetworkedBehaviour
    {
        /// <summary>
        /// Clears the state of all actions
        /// </summary>
        void ClearState();

        /// <summary>
        /// Get the state of all actions
        /// </summary>
        /// <returns></returns>
        byte[] GetState();

        /// <summary>
        /// Call on the server to perform the provided action on all clients synchronously
        /// </summary>
        /// <param name="modelRef">Network Model ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="bools">value</param>
        /// <param name="ints">value</param>
        /// <param name="strings">value</param>
        /// <param name="vector3s">value</param>
        void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s);

        /// <summary>
        /// Call on the server to perform the provided action on all clients synchronously
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="value">value</param>
        void PerformIntAction(int modelRef, int actionId, int value);

        /// <summary>
        /// Call on the server to perform the provided action on all clients synchronously
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="value">value</param>
        void PerformBoolAction(int modelRef, int actionId, bool value);

        /// <summary>
        /// Call on the server to perform the provided action on all clients synchronously
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="value">value</param>
        void PerformByteArrayAction(int modelRef, int actionId, byte[] value);

        /// <summary>
        /// Perform Int, Bool action
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="iValue"></param>
        /// <param name="bValue"></param>
        void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue);

        /// <summary>
        /// Perform Int, Bool, String action
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="iValue"></param>
        /// <param name="bValue"></param>
        /// <param name="text"></param>
        void PerformIntBoolStringAction(int modelRef, int actionId, int iValue, bool bValue, string text);

        /// <summary>
        /// Perform Int, Bool, String action
        /// </summary>
        /// <param name="modelRef"></param>
        /// <param name="actionId"></param>
        /// <param name="iValue"></param>
        /// <param name="bValue"></param>
        /// <param name="text"></param>
        /// <param name="texts"></param>
        void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string text, string[] texts);

        /// <summary>
        /// Performs the int int string action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="iValue1">integer value</param>
        /// <param name="iValue2">integer value</param>
        /// <param name="text">string value</param>
        void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text);

        /// <summary>
        /// Performs the int vector array action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="vectors">vector array</param>
        void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors);

        /// <summary>
        /// Performs the int vector action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="value">Integer value</param>
        /// <param name="vectorValue">vector value</param>
        void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue);

        /// <summary>
        /// Performs the int string action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="value">int value</param>
        /// <param name="text">string value</param>
        void PerformIntStringAction(int modelRef, int actionId, int value, string text);

        /// <summary>
        /// Performs the int int action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="iValue1">integer value</param>
        /// <param name="iValue2">integer value</param>
        void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2);

        /// <summary>
        /// Performs the bool string action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="bValue">bool value</param> 
        /// <param name="sValue">string value</param>
        void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue);

        /// <summary>
        /// Perform intint vector action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="iValue1">int value 1</param>
        /// <param name="iValue2">int value 2</param>
        /// <param name="vectorValue">vector value</param>
        void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue);

        /// <summary>
        /// Performs the int string vector3 struct array action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="value">int value</param>
        /// <param name="structs">vector3 string struct array</param>
        void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value, StringVector3Struct[] structs);

        
        /// <summary>
        /// Performs the string string bool action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="sValue1">string value 1</param>
        /// <param name="sValue2">string value 2</param>
        /// <param name="bValue">bool value</param>
        void PerformStringStringBoolAction(int modelRef, int actionId, string sValue1, string sValue2, bool bValue);

        /// <summary>
        /// Performs the string int string action
        /// </summary>
        /// <param name="modelRef">Model Ref</param>
        /// <param name="actionId">Networked UI Component Id</param>
        /// <param name="sValue1">string value 1</param>
        /// <param name="iValue1">integer value</param>
        /// <param name="sValue2">string value 2</param>
        void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2);

        /// <summary>
        /// Expect a n-number of byte[] chunks
        /// </summary>
        /// <param name="numberSegments"></param>
        void ReceiveStateAlert(int numberSegments);

        /// <summary>
        /// Receives a byte[] chunk
        /// </summary>
        /// <param name="chunk"></param>
        void ReceiveChunk(byte[] chunk);

        /// <summary>
        /// Sets the active state of the behaviour
        /// </summary>
        /// <param name="isActive">Whether the behaviour is active</param>
        void SetActiveState(bool isActive);


        /// <summary>
        /// Sets the state of all actions
        /// </summary>
        /// <param name="state"></param>
        void SetState(byte[] state);
    }
}
