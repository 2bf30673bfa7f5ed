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

            // The token is read here, not when the lambda runs, so a later StartTask that replaces
            // cts before this task starts still cancels this task.
            var token = cts.Token;
            taskToRun = Task.Run(() => taskFunction(token));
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
