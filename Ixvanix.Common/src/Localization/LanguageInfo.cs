namespace Ixvanix.Common.Localization
{
    /// <summary>
    /// Language code plus a human-readable native name and a country code.
    /// <see cref="Code"/> is passed into <see cref="ILocalizationService.SetLanguage"/>.
    /// </summary>
    public class LanguageInfo
    {
        /// <summary>
        /// Code should be non-null, since DetectOsLanguage calls StartsWith on it.
        /// </summary>
        public LanguageInfo(string code, string nativeName, string countryCode)
        {
            Code = code;
            NativeName = nativeName;
            CountryCode = countryCode;
        }

        public string Code { get; }
        public string NativeName { get; }
        public string CountryCode { get; }

        /// <summary>
        /// Returns NativeName so lists display the language in its own name.
        /// </summary>
        public override string ToString() => NativeName;
    }
}
