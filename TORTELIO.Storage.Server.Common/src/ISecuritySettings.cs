/*
 * Read-write settings for password hash size, iterations and salts, machine constants with
 * defaults, and flags for search, profile access and SSL certificate checks.
 */
namespace TORTELIO.Storage.Server.Common
{
    public interface ISecuritySettings
    {
        int PasswordHashSize { get; set; }

        int PasswordHashIterations { get; set; }

        string PasswordHashSalt { get; set; }

        string MachineConstant { get; set; }

        string DefaultMachineConstant { get; set; }

        string DefaultPasswordHashSalt { get; set; }

        bool CanLikeSearch { get; set; }

        bool CanAccessProfile { get; set; }

        bool SwitchOffCheckSslCert { get; set; }
    }
}
