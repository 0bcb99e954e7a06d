// Stands in for the maker's bus framework (Bralanor.Msa): a command run on a schedule.
using System;

namespace Bralanor.Msa.Common.Services.Commands
{
    public interface ICommand : IDisposable
    {
        void Execute();
    }
}
