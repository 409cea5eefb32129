/*
 * Settings group for assets. Each setter stores the value and raises PropertyChanged, while the
 * getters fall back to defaults without storing them.
 */
using Ixvanix.Models.Models;

namespace Ixvanix.Models.Settings
{
    public class SettingsAssets : SettingsBase
    {
        #region Private fields

        private string? _ratesConversionSymbol;
        private double? _hideLessThanValue;

        #endregion

        #region Public properties

        public string RatesConversionSymbol
        {
            // The default BTC is returned but not saved, so the field stays null until it is set.
            get => _ratesConversionSymbol ?? "BTC";
            set
            {
                _ratesConversionSymbol = value;
                OnPropertyChanged(nameof(RatesConversionSymbol));
            }
        }

        public double? HideLessThanValue
        {
            // Although the property is typed nullable, the getter never returns null: a null field
            // reads as 0.
            get => _hideLessThanValue ?? 0;
            set
            {
                _hideLessThanValue = value;
                OnPropertyChanged(nameof(HideLessThanValue));
            }
        }

        #endregion
    }
}
