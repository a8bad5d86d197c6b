/*
 * Keeps a fixed, ordered table of camera feed resolution profiles and answers lookups against it:
 * by profile value, by saved setting name, by neighbour in the cycle, and by translated display
 * name. Every lookup falls back to the first table entry when nothing matches, so callers always
 * get a usable definition or profile. Next and Previous wrap around the table's ends.
 * GetLocalizedDisplayName goes through Get, so an unknown profile shows the default's name.
 */
using System;

using UnityEngine;

namespace ZombieCam
{
    internal static class ZombieCamResolutionProfiles
    {
        /// <summary>
        /// Table order matters: the first entry is the default returned by every failed lookup, and
        /// Next and Previous step through the entries in this order. Inserting an entry therefore
        /// changes the cycle, and placing one first changes the default.
        /// </summary>
        private static readonly ZombieCamResolutionDefinition[] Definitions = new[]
        {
            new ZombieCamResolutionDefinition(
                ZombieCamResolutionProfile.Default,
                "Default",
                "zombiecamResolutionProfileDefault",
                "Default",
                768,
                432),
            new ZombieCamResolutionDefinition(
                ZombieCamResolutionProfile.High,
                "High",
                "zombiecamResolutionProfileHigh",
                "High",
                1280,
                720),
            new ZombieCamResolutionDefinition(
                ZombieCamResolutionProfile.VeryHigh,
                "VeryHigh",
                "zombiecamResolutionProfileVeryHigh",
                "Very High",
                1600,
                900),
            new ZombieCamResolutionDefinition(
                ZombieCamResolutionProfile.Ultra,
                "Ultra",
                "zombiecamResolutionProfileUltra",
                "Ultra",
                1920,
                1080),
            new ZombieCamResolutionDefinition(
                ZombieCamResolutionProfile.Extreme,
                "Extreme",
                "zombiecamResolutionProfileExtreme",
                "Extreme",
                2560,
                1440)
        };

        public static ZombieCamResolutionDefinition DefaultDefinition
        {
            get { return Definitions[0]; }
        }

        public static ZombieCamResolutionDefinition Get(ZombieCamResolutionProfile profile)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                if (Definitions[i].Profile == profile)
                    return Definitions[i];
            }

            return DefaultDefinition;
        }

        public static bool TryParse(string value, out ZombieCamResolutionProfile profile)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                // Matching ignores letter case, so a hand-edited saved value that differs from a
                // setting name only in case still matches; a null value never matches and yields
                // false with Default.
                if (string.Equals(value, Definitions[i].SettingName, StringComparison.OrdinalIgnoreCase))
                {
                    profile = Definitions[i].Profile;
                    return true;
                }
            }

            profile = ZombieCamResolutionProfile.Default;
            return false;
        }

        public static ZombieCamResolutionProfile Next(ZombieCamResolutionProfile profile)
        {
            int index = IndexOf(profile);
            // Wraps past the last entry: from the fifth entry (index 4) the result is (4 + 1) % 5
            // = 0, the first entry. An unknown profile counts as index 0, so its next is the
            // second entry.
            int nextIndex = (index + 1) % Definitions.Length;
            return Definitions[nextIndex].Profile;
        }

        public static ZombieCamResolutionProfile Previous(ZombieCamResolutionProfile profile)
        {
            int index = IndexOf(profile);
            int previousIndex = index - 1;
            // Wraps from the first entry to the last, because index 0 - 1 would be out of range.
            if (previousIndex < 0)
                previousIndex = Definitions.Length - 1;
            return Definitions[previousIndex].Profile;
        }

        public static string GetLocalizedDisplayName(ZombieCamResolutionProfile profile)
        {
            ZombieCamResolutionDefinition definition = Get(profile);

            string localized = Localization.Get(definition.LocalizationKey, false);

            // Fallback on empty or string equal to the key (not translated)
            if (string.IsNullOrEmpty(localized) ||
                string.Equals(localized, definition.LocalizationKey, StringComparison.Ordinal))
            {
                return definition.FallbackDisplayName;
            }

            return localized;
        }

        private static int IndexOf(ZombieCamResolutionProfile profile)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                if (Definitions[i].Profile == profile)
                    return i;
            }

            // Unknown profiles map to index 0, which matches Get's fallback to the default
            // definition.
            return 0;
        }
    }
}
