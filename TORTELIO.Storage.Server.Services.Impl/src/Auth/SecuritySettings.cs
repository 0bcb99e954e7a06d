/*
 * Reads the password hash parameters from the configuration section once, in the constructor, and
 * falls back to fixed defaults when a value is missing or is not a number. It also reads three
 * switches from the message settings service. After construction every value is a plain settable
 * property, so nothing is read again.
 */
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// Password hash parameters from the "securitySettings" configuration section; the feature
    /// switches from the stored message settings (LockLikeUserSearch, LockAccessProfile,
    /// SwitchOffCheckSslCert), read once.
    /// </summary>
    public class SecuritySettings : SettingsBase, ISecuritySettings
    {
        protected override string SectionName => "securitySettings";

        public SecuritySettings(IMessageSettingsService messageSettingsService)
        {
            var settings = GetElement(true);

            // A missing or unparsable value falls back to the default: an absent key or "abc"
            // gives 32, while "64" gives 64. The iteration count below works the same way.
            PasswordHashSize = int.TryParse(settings["passwordHashSize"], out var size) ? size : 32;
            PasswordHashIterations = int.TryParse(settings["passwordHashIterations"], out var iterations) ? iterations : 10000;
            PasswordHashSalt = settings["passwordHashSalt"] ?? string.Empty;
            MachineConstant = settings["machineConstant"] ?? string.Empty;
            // Each default falls back to the current value when its key is absent, so the two
            // salts match unless the section sets both, and the same holds for the two machine
            // constants.
            DefaultPasswordHashSalt = settings["defaultPasswordHashSalt"] ?? PasswordHashSalt;
            DefaultMachineConstant = settings["defaultMachineConstant"] ?? MachineConstant;

            // A lock key disables its feature just by having a stored value: any value, even
            // "false", makes the Can flag false. Only a missing key, which returns the null
            // default, keeps the flag true.
            CanLikeSearch = messageSettingsService.GetDefault(MessageKeys.LockLikeUserSearch, null) == null;
            CanAccessProfile = messageSettingsService.GetDefault(MessageKeys.LockAccessProfile, null) == null;
            // Unlike the lock keys, this value must parse as true. A missing value gives the
            // "false" default, and an unparsable value also gives false.
            SwitchOffCheckSslCert = bool.TryParse(messageSettingsService.GetDefault(MessageKeys.SwitchOffCheckSslCert, "false"), out var switchOff) && switchOff;
        }

        public int PasswordHashSize { get; set; }

        public int PasswordHashIterations { get; set; }

        public string PasswordHashSalt { get; set; }

        public string MachineConstant { get; set; }

        public string DefaultMachineConstant { get; set; }

        public string DefaultPasswordHashSalt { get; set; }

        public bool CanLikeSearch { get; set; }

        public bool CanAccessProfile { get; set; }

        public bool SwitchOffCheckSslCert { get; set; }
    }
}
