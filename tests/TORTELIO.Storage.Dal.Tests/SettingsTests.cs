/*
 * Checks that user, customer and device settings keep one row per owner, with the last save
 * winning. It also checks that message settings are kept per key and language, and that a key with
 * no rows gives the caller's default.
 */
using TORTELIO.Storage.Dal.Postgre.Impl.Messages;
using TORTELIO.Storage.Dal.Postgre.Impl.Settings;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Dal.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsKeepOneRowPerOwnerAndMessageSettingsFallBackToTheDefault()
    {
        var userId = Storage.NewId();
        var users = new UserSettingsRepository(Storage.Connections);
        users.Save(new UserSetting { UserId = userId, Json = "{\"tabs\":1}" });
        // The second save for the same user replaces the Json rather than adding a row.
        users.Save(new UserSetting { UserId = userId, Json = "{\"tabs\":2}" });
        Assert.Equal("{\"tabs\":2}", users.Get(userId).Json);

        // The random id is folded to int because CustomerId is an int.
        var customerId = (int)(Storage.NewId() % int.MaxValue);
        var customers = new CustomerSettingsRepository(Storage.Connections);
        customers.Save(new CustomerSetting { CustomerId = customerId, Json = "{\"ldap\":false}" });
        Assert.Equal("{\"ldap\":false}", customers.Get(customerId).Json);

        var devices = new DeviceSettingsRepository(Storage.Connections);
        var deviceId = Storage.NewId();
        devices.Save(new DeviceSetting { DeviceId = deviceId, UserId = userId, Json = "{}" });
        // Device settings are keyed by DeviceId, and the second save wins.
        devices.Save(new DeviceSetting { DeviceId = deviceId, UserId = userId, Json = "{\"push\":true}" });
        Assert.Equal("{\"push\":true}", devices.Get(deviceId).Json);

        var messages = new MessageSettingsRepository(Storage.Connections);
        var key = Storage.Unique("WelcomeEmail");
        messages.Save(new MessageSettingsData { Key = key, Value = "Hello", Lang = "en" });
        // The same key and language overwrite, so "Hello" is gone. "ru" is a separate row, which
        // gives two values.
        messages.Save(new MessageSettingsData { Key = key, Value = "Hi", Lang = "en" });
        messages.Save(new MessageSettingsData { Key = key, Value = "Привет", Lang = "ru" });
        // The values are sorted before the comparison, so the check does not depend on the order
        // Get returns.
        Assert.Equal(new[] { "Hi", "Привет" }, messages.Get(key).Select(x => x.Value).OrderBy(x => x));
        // The extra unique key has no rows and adds nothing to the count of 2.
        Assert.Equal(2, messages.Get(new[] { key, Storage.Unique("other") }).Count);

        // A key with no rows gives the caller's default.
        messages.Delete(key, "en");
        // Both languages must be deleted before the key has no rows left.
        messages.Delete(key, "ru");
        Assert.Equal("fallback", messages.GetDefault(key, "fallback"));
    }
}
