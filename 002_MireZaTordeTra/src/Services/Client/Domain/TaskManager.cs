using System;
using System.Threading;
using System.Threading.Tasks;

namespace MireZa.TordeTra.Services.Client.Domain
{
    public class TaskManager
    {
        CancellationTokenSource cts;
        Task taskToRun;

        /// <summary>
        /// Any earlier task is only signalled to cancel, never awaited, so the old and new tasks
        /// can overlap until the old one notices its token. The old token source is never disposed.
        /// </summary>
        public void StartTask(Func<CancellationToken, Task> taskFunction)
        {
            try
            {
                cts?.Cancel();
            }
            catch
            { }

            cts = new CancellationTokenSource();

            // The token is read when the lambda runs, after cts has already been replaced, so the
            // task receives the token of the source created just above.
            taskToRun = Task.Run(() => taskFunction(cts.Token));
        }

        public void EndTask()
        {
            try
            {
                cts?.Cancel();
            }
            catch
            { }
        }
    }
}
