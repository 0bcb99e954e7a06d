// Stands in for the maker's bus framework (Bralanor.Msa): the bus's callers are synchronous, the
// RabbitMQ client is not; this waits for its tasks.
using System.Threading.Tasks;

namespace Bralanor.Msa.RabbitMq.Core.Extensions.AsyncContext
{
    public static class TaskExtensions
    {
        public static void Sync(this ValueTask task) => task.AsTask().GetAwaiter().GetResult();

        public static void Sync(this Task task) => task.GetAwaiter().GetResult();

        public static T Sync<T>(this Task<T> task) => task.GetAwaiter().GetResult();
    }
}
