using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// MainThreadInvoker is a way to execute actions from other threads on the main thread.
    /// It does this with a queue.
    /// </summary>
    public class MainThreadInvoker
    {
        private static MainThreadInvoker _instance = new MainThreadInvoker();
        private readonly ConcurrentQueue<Action> _actionQueue = new ConcurrentQueue<Action>();
        private Task _dispatcherTask;

        private MainThreadInvoker() { }

        /// <summary>
        /// Queue the action supplied
        /// </summary>
        public static void Invoke(Action action)
        {
            _instance.AddAction(action);
        }

        /// <summary>
        /// Add a new action to the queue and check to see if its empty
        /// </summary>
        private void AddAction(Action action)
        {
            // Emptiness is checked before enqueueing. If the queue was empty, a new dispatcher is
            // started even when the old task has not finished draining.
            bool isEmpty = _actionQueue.IsEmpty;
            _actionQueue.Enqueue(action);

            // Start the dispatcher task if not already running or if it's complete
            if (isEmpty || _dispatcherTask == null || _dispatcherTask.IsCompleted)
            {
                _dispatcherTask = ProcessActionsAsync();
            }
        }

        /// <summary>
        /// Switch to the main thread, then execute the queued actions until the queue is empty
        /// </summary>
        private async Task ProcessActionsAsync()
        {
            await Awaitable.MainThreadAsync();

            // Actions queued while draining run in the same pass. A failing action is logged and
            // the loop goes on to the next one.
            while (!_actionQueue.IsEmpty)
            {
                if (_actionQueue.TryDequeue(out var action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
        }
    }
}
