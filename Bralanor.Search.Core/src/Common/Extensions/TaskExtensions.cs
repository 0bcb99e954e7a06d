/*
 * Waits for a set of tasks and reports failures as a flag plus text instead of throwing.
 */
using System;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Common.Extensions;

public static class TaskExtensions
{
    public static Tuple<bool, string> WaitAll(this Task[] tasks)
    {
        try
        {
            Task.WaitAll(tasks);
        }
        catch (AggregateException)
        {
            // Faulted tasks are reported through the loop below.
        }
            
        var isError = false;
        var error = string.Empty;
            
        // Each faulted task adds its exception text and a newline, then is disposed; canceled
        // tasks aren't faulted and add nothing.
        foreach (var task in tasks)
        {
            if (task.IsFaulted)
            {
                error += task.Exception + Environment.NewLine;
                isError = true;
                    
                task.Dispose();
            }
        }

        return Tuple.Create(isError, error);
    }
}
