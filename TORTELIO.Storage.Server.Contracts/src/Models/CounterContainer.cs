/*
 * Pairs a Count with an entity of type T; the generic class inherits Count from the non-generic
 * base.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    public class CounterContainer<T> : CounterContainer
    {
        public T Entity { get; set; }
    }

    public class CounterContainer
    {
        public int Count { get; set; }
    }
}
