/*
 * Declares a contract with one readable and writable string token property.
 */
namespace Payments.Services;

public interface IUserAccessConfiguration
{
    string Token { get; set; }
}
