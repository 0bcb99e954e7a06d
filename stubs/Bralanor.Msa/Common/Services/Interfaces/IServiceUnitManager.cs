// Stands in for the maker's bus framework (Bralanor.Msa): sets the registered handlers and
// commands going, and stops them.
namespace Bralanor.Msa.Common.Services.Interfaces
{
    public interface IServiceUnitManager
    {
        void Start();
        void Stop();
    }
}
