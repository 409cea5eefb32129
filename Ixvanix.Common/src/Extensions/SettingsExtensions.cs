/*
 * Shortcuts that read two fields from the SettingsAssets settings object: the rates conversion
 * symbol, and the hide-less-than value as a nullable double.
 */
using Ixvanix.Models.Settings;

namespace Ixvanix.Common.Extensions
{
    public static class SettingsExtensions
    {
        public static string GetConversionCurrency(this ISettingService settingsService)
        {
            return settingsService.GetSettings<SettingsAssets>().RatesConversionSymbol;
        }

        public static double? GetMinimumVisibleBalancePercentage(this ISettingService settingsService)
        {
            return settingsService.GetSettings<SettingsAssets>().HideLessThanValue;
        }
    }
}
