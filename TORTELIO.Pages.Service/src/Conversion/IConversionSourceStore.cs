/*
 * Declares a store that keeps bytes under a returned token for a lifetime, with lookup and removal
 * by that token.
 */
namespace TORTELIO.Pages.Service.Conversion;

public interface IConversionSourceStore
{
    string Add(byte[] content, string fileName, TimeSpan lifetime);

    ConversionSource Get(string token);

    void Remove(string token);
}
