/*
 * Runs a fixed list of actions one after another on the calling thread. It yields back to that
 * thread whenever a time slice is used up, so a frame loop such as Unity's main thread keeps
 * running. All instances share a static count of running processors, and each one divides the 12
 * ms slice by that count.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;


namespace XR.ModelLoad
{
    internal class MainThreadTaskProcessor
    {
        private const int _thresholdMS = 12;

        private readonly Action[] _actions;

        public bool IsError { get; private set; }

        public string Error { get; private set; }

        private static int _concurrentCount = 0;

        public MainThreadTaskProcessor(Action[] actions)
        {
            _actions = actions;
        }
        public async Task ProcessTasksAsync(IProgress<int> progress, CancellationToken cancelToken)
        {
            // increment
            Interlocked.Increment(ref _concurrentCount);

            try
            {
                Stopwatch timer = new Stopwatch();
                int totalTasks = _actions.Length;
                progress.Report(0);
                timer.Start();

                for (int i = 0; i < totalTasks; i++)
                {
                    // Cancellation only stops the loop, without throwing or reporting 100; callers
                    // must check the token themselves.
                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    _actions[i].Invoke();

                    // Time hack to run while not blocking main thread
                    if (timer.ElapsedMilliseconds > (_thresholdMS / _concurrentCount))
                    {
                        timer.Stop();
                        progress.Report(((i + 1) * 100) / totalTasks);
                        await Task.Yield();
                        timer.Restart();
                    }
                }

                if (!cancelToken.IsCancellationRequested)
                {
                    progress.Report(100);
                }
            }
            finally
            {
                // decrement
                Interlocked.Decrement(ref _concurrentCount);
            }
        }
    }
}
