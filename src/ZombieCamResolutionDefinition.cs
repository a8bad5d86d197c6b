/*
 * Holds one resolution option: its profile, setting name, localization key, fallback display name
 * and pixel width and height. All values are set once by the constructor in readonly fields and
 * stored exactly as given.
 */
namespace ZombieCam
{
    internal sealed class ZombieCamResolutionDefinition
    {
        public readonly ZombieCamResolutionProfile Profile;
        public readonly string SettingName;
        public readonly string LocalizationKey;
        public readonly string FallbackDisplayName;
        public readonly int Width;
        public readonly int Height;

        public ZombieCamResolutionDefinition(ZombieCamResolutionProfile profile, string settingName, string localizationKey, string fallbackDisplayName, int width, int height)
        {
            Profile = profile;
            SettingName = settingName;
            LocalizationKey = localizationKey;
            FallbackDisplayName = fallbackDisplayName;
            Width = width;
            Height = height;
        }
    }
}
