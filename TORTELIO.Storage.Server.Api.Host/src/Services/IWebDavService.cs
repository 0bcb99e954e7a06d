/*
 * WebDAV operations by path for a user. Reads give an XML item or file data as an MVC result,
 * writes take a stream, and all but Delete also take the request host.
 */
using System.IO;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public interface IWebDavService
    {
        XDocument GetWebDavItem(string path, User user, string host);

        IActionResult GetFileData(string path, User user, string host);

        IActionResult Delete(string path, User user);

        IActionResult WriteFileData(string path, User user, string host, Stream stream);
    }
}
