/*
 * Attaches a continuation that logs every exception of a faulted task through the plugin logger.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.RalvoRio.Logger;

namespace Resto.Front.Api.RalvoRio.Extensions
{
    public static class TaskExtensions
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TaskExtensions));
        
        public static Task LogExceptions(this Task task)
        {
            // Because of OnlyOnFaulted, the returned task is canceled without running when the
            // original task succeeds or is canceled.
            return task.ContinueWith(t =>
            {
                foreach (var e in t.Exception.Flatten().InnerExceptions)
                {
                    _logger.Error("Catch error in task", e);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
