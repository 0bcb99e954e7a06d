/*
 * Checks the call balancer's limits by giving BalancerSettings an in-memory settings source that
 * answers only with the balancer XML. Each test builds its own settings and provider, so their
 * call counts are kept apart.
 */
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Balancers;

namespace TORTELIO.Storage.Server.Common.Tests;

public class BalancerTests
{
    private sealed class XmlSettings : IMessageSettingsService
    {
        private readonly string _xml;
        public XmlSettings(string xml) => _xml = xml;
        /// <summary>
        /// Only the key BalancerSettings is answered. With null XML, the first test expects the
        /// provider's default limit to apply.
        /// </summary>
        public string Get(string key) => key == "BalancerSettings" ? _xml : null;
        public string Get(string key, string lang) => Get(key);
        public string GetDefault(string key, string def) => Get(key) ?? def;
        public void Add(string key, string value, string lang) { }
        public List<MessageSettingsData> Get(IEnumerable<string> keys) => new();
        public void Refresh() { }
        public void Delete(string key, string lang) { }
    }

    [Fact]
    public void DefaultLimitRefusesTheThirdCallInOneSecond()
    {
        var provider = new BalancerProvider(new BalancerSettings(new XmlSettings(null)));

        Assert.True(provider.CanCallMethod("login", "10.0.0.1"));
        Assert.True(provider.CanCallMethod("login", "10.0.0.1"));
        // The default lets two calls through for one caller key and refuses the third. The next
        // line shows that another key keeps a count of its own.
        Assert.False(provider.CanCallMethod("login", "10.0.0.1"));
        Assert.True(provider.CanCallMethod("login", "10.0.0.2"));
    }

    [Fact]
    public void ConfiguredMethodUsesItsOwnLimit()
    {
        // Freq 1 with Seconds 60 lets the first call of method code pass and refuses the second
        // from the same caller. The configured window is then read back as 60.
        var settings = new BalancerSettings(new XmlSettings("<itms><itm Name=\"code\" Freq=\"1\" Seconds=\"60\"/></itms>"));
        var provider = new BalancerProvider(settings);

        Assert.True(provider.CanCallMethod("code", "u1"));
        Assert.False(provider.CanCallMethod("code", "u1"));
        Assert.Equal(60, settings.GetMethodBalancerConf("code").Seconds);
    }
}
