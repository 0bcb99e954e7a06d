using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Widgets
{
    /// <summary>
    /// Widgets a user can show or hide.
    /// </summary>
    public interface IWidgetRepository
    {
        List<Widget> Get(User user);

        void Add(User user, int id);

        void Remove(User user, int id);
    }
}
