// Stand-in for the Unity engine: coroutine handles and yield instructions, AsyncOperation (resumed by UnityEngine.PlayerLoop).
// Other stand-ins finish an AsyncOperation of theirs with its internal Complete().
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal bool m_Done;
        internal int m_YieldFrame;
        internal PlayerLoop.Phase m_YieldPhase;
        internal object m_Wait;
        internal Coroutine m_Child;
        internal WaitKind m_Kind;
        internal float m_Until;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits for seconds of Time.unscaledTime (the stand-in's clock, advanced by PlayerLoop.RunFrame).</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.unscaledTime + waitTime;
                bool wait = Time.unscaledTime < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        float m_Progress;
        bool m_AllowSceneActivation = true;
        /// <summary>
        /// The engine exposes these two as the public progress value and the completed event; this
        /// stub has no public member for either, so only Complete reads the callback.
        /// </summary>
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;

        public bool allowSceneActivation
        {
            get { return m_AllowSceneActivation; }
            set { m_AllowSceneActivation = value; AllowSceneActivationChanged?.Invoke(); }
        }

        internal Action AllowSceneActivationChanged;

        internal void SetProgress(float value) { m_Progress = value; }

        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            var c = m_Completed;
            m_Completed = null;
            c?.Invoke(this);
        }
    }
}
