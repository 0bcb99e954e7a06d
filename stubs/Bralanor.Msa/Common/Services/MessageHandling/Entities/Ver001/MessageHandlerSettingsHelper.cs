// Stands in for the maker's bus framework (Bralanor.Msa): reads handler and command settings.
using System.Globalization;
using Bralanor.Msa.Common.Settings;

namespace Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001
{
    public static class MessageHandlerSettingsHelper
    {
        public static ISimpleMessageHandlerSettigns As(this ISettings settings) => (ISimpleMessageHandlerSettigns)settings;

        public static string GetAttStrValue(this ISettings settings, string key) => GetAttStrValue(settings, key, null);

        public static string GetAttStrValue(this ISettings settings, string key, string defaultValue) => settings[key] ?? defaultValue;

        public static int GetAttIntValue(this ISettings settings, string key) => GetAttIntValue(settings, key, 0);

        public static int GetAttIntValue(this ISettings settings, string key, int defaultValue)
        {
            var value = settings[key];
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
