/*
 * Gives every networked controller an empty default for each action shape of INetworkedBehaviour.
 * A subclass overrides only the typed Perform overloads and state hooks it uses. Each Perform
 * method is keyed by a model reference and an action id, so one controller can tell its own
 * actions apart by id.
 */
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Base of the networked controllers that NetworkedActionManager routes actions to, one per
    /// action type. Every action does nothing until a controller overrides it. The whole session
    /// runs in one process, so an action reaches the one controller of its type.
    /// </summary>
    public abstract class BaseNetworkedBehaviour : MonoBehaviour, INetworkedBehaviour
    {
        public virtual void ClearState() { }
        /// <summary>
        /// Returns null by default, for controllers that keep no state to share.
        /// </summary>
        public virtual byte[] GetState() => null;
        /// <summary>
        /// This general form carries several typed arrays at once, while the overloads below each
        /// carry a fixed set of values.
        /// </summary>
        public virtual void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s) { }
        public virtual void PerformIntAction(int modelRef, int actionId, int value) { }
        public virtual void PerformBoolAction(int modelRef, int actionId, bool value) { }
        public virtual void PerformByteArrayAction(int modelRef, int actionId, byte[] value) { }
        public virtual void PerformIntBoolAction(int modelRef, int actionId, int iValue, bool bValue) { }
        public virtual void PerformIntBoolStringAction(int modelRef, int actionId, int iValue, bool bValue, string text) { }
        public virtual void PerformIntBoolStringStringArrayAction(int modelRef, int actionId, int iValue, bool bValue, string text, string[] texts) { }
        public virtual void PerformIntIntStringAction(int modelRef, int actionId, int iValue1, int iValue2, string text) { }
        public virtual void PerformIntVectorArrayAction(int modelRef, int actionId, int value, Vector3[] vectors) { }
        public virtual void PerformIntVectorAction(int modelRef, int actionId, int value, Vector3 vectorValue) { }
        public virtual void PerformIntStringAction(int modelRef, int actionId, int value, string text) { }
        public virtual void PerformIntIntAction(int modelRef, int actionId, int iValue1, int iValue2) { }
        public virtual void PerformBoolStringAction(int modelRef, int actionId, bool bValue, string sValue) { }
        public virtual void PerformIntIntVectorAction(int modelRef, int actionId, int iValue1, int iValue2, Vector3 vectorValue) { }
        public virtual void PerformIntStringVector3StructArrayAction(int modelRef, int actionId, int value, StringVector3Struct[] structs) { }
        public virtual void PerformStringStringBoolAction(int modelRef, int actionId, string sValue1, string sValue2, bool bValue) { }
        public virtual void PerformStringIntStringAction(int modelRef, int actionId, string sValue1, int iValue1, string sValue2) { }
        /// <summary>
        /// Incoming state data is ignored unless a controller overrides this hook and ReceiveChunk
        /// together.
        /// </summary>
        public virtual void ReceiveStateAlert(int numberSegments) { }
        public virtual void ReceiveChunk(byte[] chunk) { }
        /// <summary>
        /// Empty here, so a controller's active state does not change unless it overrides this.
        /// </summary>
        public virtual void SetActiveState(bool isActive) { }
        public virtual void SetState(byte[] state) { }
    }
}
