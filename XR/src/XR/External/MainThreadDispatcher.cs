using System;
using UnityEngine;
using XR.General;

namespace XR.External
{
    /// <summary>
    /// Runs work handed over from other threads on the main thread. Calls are queued through
    /// MainThreadInvoker; the component also hosts coroutines started from such work.
    /// </summary>
    public class MainThreadDispatcher : MonoBehaviour
    {
        /// <summary>
        /// A function called on the main thread with one value.
        /// </summary>
        public delegate void Function(object value);

        private static MainThreadDispatcher _instance;

        /// <summary>
        /// The dispatcher of the scene; one is created on first use when the scene holds none.
        /// </summary>
        public static MainThreadDispatcher Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GameObject(nameof(MainThreadDispatcher)).AddComponent<MainThreadDispatcher>();
                }
                return _instance;
            }
        }

        private void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
            }
        }

        /// <summary>
        /// Queues action to run on the main thread.
        /// </summary>
        public void Call(Action action)
        {
            MainThreadInvoker.Invoke(action);
        }

        /// <summary>
        /// Queues function to run on the main thread with value.
        /// </summary>
        public void Call(Function function, object value)
        {
            MainThreadInvoker.Invoke(() => function(value));
        }
    }
}
