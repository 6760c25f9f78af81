/*
 * Exposes the configured pin setting, and falls back to the built-in default PIN when that setting
 * is null, empty or only whitespace.
 */
namespace Resto.Front.Api.CalviTec.Helpers
{
    public static class SettingsSecretWrapper
    {
        internal const string DefaultPin = "<DEFAULT_PIN_PLACEHOLDER>";

        public static string Pin => WithDefault(Properties.Settings.Default.pin, DefaultPin);

        private static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
