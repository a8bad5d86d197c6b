/*
 * Loads, holds and saves the player's two display choices: the camera feed resolution profile and
 * the retro-screen (CRT) output size. The CRT helpers turn width-by-height text into definitions,
 * build a de-duplicated list of offered sizes and pick one from it with fallbacks.
 * ZombieCamResolutionSettings keeps the current choices in static fields, and InitializeClient
 * must run once at client start to read settings.xml from the local game data folder, writing
 * defaults when the file is missing or unreadable. Apply and ApplyCrt save every change at once
 * and tell ZombieCamSharedFeedManager to rebuild or resize active textures only when the value
 * actually changed. On a dedicated server nothing is loaded or saved.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using UnityEngine;

namespace ZombieCam
{
    /// <summary>
    /// An immutable CRT output size. SettingName gives the form written to settings.xml, such as
    /// 384x216, and DisplayName uses a multiplication sign for menus; TryParse accepts both forms.
    /// </summary>
    internal sealed class ZombieCamCrtResolutionDefinition
    {
        public readonly int Width;
        public readonly int Height;

        public string SettingName
        {
            get { return Width.ToString() + "x" + Height.ToString(); }
        }

        public string DisplayName
        {
            get { return Width.ToString() + " × " + Height.ToString(); }
        }

        public ZombieCamCrtResolutionDefinition(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    internal static class ZombieCamCrtResolutionProfiles
    {
        /// <summary>
        /// Used by CreateFallback whenever a caller's fallback width or height is not positive, and
        /// by ZombieCamResolutionSettings as the stored choice before one is loaded.
        /// </summary>
        internal const int DefaultWidth = 384;
        internal const int DefaultHeight = 216;

        /// <summary>
        /// Builds the offered CRT sizes from a delimited list, keeping first-seen order and
        /// skipping entries that TryParse rejects or that repeat; the result is never empty.
        /// Example: "384x216;640x360,384x216|bad" gives 384x216 and 640x360, while null or "bad"
        /// alone gives just the fallback size.
        /// </summary>
        public static ZombieCamCrtResolutionDefinition[] ParseAvailable(string value,
                                                                         int fallbackWidth,
                                                                         int fallbackHeight)
        {
            System.Collections.Generic.List<ZombieCamCrtResolutionDefinition> definitions =
                new System.Collections.Generic.List<ZombieCamCrtResolutionDefinition>();

            if (!string.IsNullOrEmpty(value))
            {
                string[] rawValues = value.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < rawValues.Length; i++)
                {
                    int width;
                    int height;
                    if (!TryParse(rawValues[i], out width, out height))
                        continue;
                    if (Contains(definitions, width, height))
                        continue;

                    definitions.Add(new ZombieCamCrtResolutionDefinition(width, height));
                }
            }

            if (definitions.Count == 0)
                definitions.Add(CreateFallback(fallbackWidth, fallbackHeight));

            return definitions.ToArray();
        }

        /// <summary>
        /// Picks a size from the offered list in three steps: an exact match for the preferred
        /// size, then an exact match for the fallback size, then the first entry. With a null or
        /// empty list it builds the fallback size instead, so the result is never null.
        /// </summary>
        public static ZombieCamCrtResolutionDefinition Resolve(ZombieCamCrtResolutionDefinition[] available,
                                                                ZombieCamCrtResolutionDefinition preferred,
                                                                int fallbackWidth,
                                                                int fallbackHeight)
        {
            if (available != null && available.Length > 0)
            {
                // A null preferred searches for 0x0, which ParseAvailable never produces, so the
                // search falls through to the fallback size.
                ZombieCamCrtResolutionDefinition exact = Find(available,
                    preferred != null ? preferred.Width : 0,
                    preferred != null ? preferred.Height : 0);
                if (exact != null)
                    return exact;

                exact = Find(available, fallbackWidth, fallbackHeight);
                if (exact != null)
                    return exact;

                return available[0];
            }

            return CreateFallback(fallbackWidth, fallbackHeight);
        }

        /// <summary>
        /// Parses "WxH" text with surrounding spaces allowed and either x or the multiplication
        /// sign as separator. Example: "1280 × 720" becomes "1280 x 720", the separator is found at
        /// index 5, and the halves "1280" and "720" give width 1280 and height 720. Both outputs
        /// are 0 whenever false is returned.
        /// </summary>
        public static bool TryParse(string value, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (string.IsNullOrEmpty(value))
                return false;

            string normalized = value.Trim().Replace('×', 'x');
            int separatorIndex = normalized.IndexOf('x');
            // Uppercase X is tried only when no lowercase x exists, so "640X360" also parses.
            if (separatorIndex < 0)
                separatorIndex = normalized.IndexOf('X');
            // Rejects a separator at the start or end, such as "x720" or "1280x", before Substring
            // could produce an empty half.
            if (separatorIndex <= 0 || separatorIndex >= normalized.Length - 1)
                return false;

            // Extra separators fail here because the second half, for example "720x3", is not an
            // integer; zero and negative sizes are refused as well.
            if (!int.TryParse(normalized.Substring(0, separatorIndex).Trim(), out width) ||
                !int.TryParse(normalized.Substring(separatorIndex + 1).Trim(), out height) ||
                width <= 0 || height <= 0)
            {
                width = 0;
                height = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 both for null input and for no match, so a missing size cannot be told apart
        /// from the first entry; this agrees with Resolve using the first entry as its last resort.
        /// </summary>
        public static int IndexOf(ZombieCamCrtResolutionDefinition[] available,
                                  ZombieCamCrtResolutionDefinition definition)
        {
            if (available == null || definition == null)
                return 0;

            for (int i = 0; i < available.Length; i++)
            {
                ZombieCamCrtResolutionDefinition current = available[i];
                if (current != null && current.Width == definition.Width && current.Height == definition.Height)
                    return i;
            }

            return 0;
        }

        private static ZombieCamCrtResolutionDefinition Find(ZombieCamCrtResolutionDefinition[] available,
                                                              int width,
                                                              int height)
        {
            if (available == null)
                return null;
            for (int i = 0; i < available.Length; i++)
            {
                ZombieCamCrtResolutionDefinition current = available[i];
                if (current != null && current.Width == width && current.Height == height)
                    return current;
            }
            return null;
        }

        private static bool Contains(System.Collections.Generic.List<ZombieCamCrtResolutionDefinition> definitions,
                                     int width,
                                     int height)
        {
            for (int i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].Width == width && definitions[i].Height == height)
                    return true;
            }
            return false;
        }

        private static ZombieCamCrtResolutionDefinition CreateFallback(int width, int height)
        {
            // Each dimension falls back on its own: (0, 300) gives 384×300.
            return new ZombieCamCrtResolutionDefinition(
                width > 0 ? width : DefaultWidth,
                height > 0 ? height : DefaultHeight);
        }
    }

    internal static class ZombieCamResolutionSettings
    {
        private const string SettingsDirectoryName = "ZombieCam";
        private const string SettingsFileName = "settings.xml";
        private const string RootElementName = "ZombieCamSettings";
        private const string ProfileElementName = "ResolutionProfile";
        private const string CrtProfileElementName = "CRTResolutionProfile";

        /// <summary>
        /// Set by InitializeClient before the settings path is resolved, so a failed path lookup is
        /// not retried through InitializeClient in the same session.
        /// </summary>
        private static bool initialized;
        private static ZombieCamResolutionProfile currentProfile = ZombieCamResolutionProfile.Default;
        /// <summary>
        /// Starts at the same 384×216 default that InitializeClient and TryLoadProfiles use, so a
        /// read before initialization still gets a valid size.
        /// </summary>
        private static ZombieCamCrtResolutionDefinition currentCrtProfile =
            new ZombieCamCrtResolutionDefinition(ZombieCamCrtResolutionProfiles.DefaultWidth,
                                                 ZombieCamCrtResolutionProfiles.DefaultHeight);
        /// <summary>
        /// Cached by TryResolveSettingsPath; while it is null, each Save tries to resolve it again.
        /// </summary>
        private static string settingsFilePath;

        public static ZombieCamResolutionProfile CurrentProfile
        {
            get { return currentProfile; }
        }

        public static ZombieCamResolutionDefinition CurrentDefinition
        {
            get { return ZombieCamResolutionProfiles.Get(currentProfile); }
        }

        /// <summary>
        /// Chooses the CRT size from the offered list with the stored choice as preference;
        /// ZombieCamCrtResolutionProfiles.Resolve supplies the fallback order.
        /// </summary>
        public static ZombieCamCrtResolutionDefinition ResolveCrtProfile(
            ZombieCamCrtResolutionDefinition[] available,
            int fallbackWidth,
            int fallbackHeight)
        {
            return ZombieCamCrtResolutionProfiles.Resolve(available, currentCrtProfile,
                                                          fallbackWidth, fallbackHeight);
        }

        public static void InitializeClient()
        {
            if (initialized || GameManager.IsDedicatedServer)
                return;

            initialized = true;
            // Defaults are set first so the fields hold valid values even when the path lookup
            // below fails and the method returns early.
            currentProfile = ZombieCamResolutionProfile.Default;
            currentCrtProfile = new ZombieCamCrtResolutionDefinition(ZombieCamCrtResolutionProfiles.DefaultWidth,
                                                                     ZombieCamCrtResolutionProfiles.DefaultHeight);

            if (!TryResolveSettingsPath())
                return;

            bool crtProfileLoaded;
            // Loading fails when the file is missing, unreadable or lacks a recognised resolution
            // profile; the defaults are then written back, replacing an unreadable file.
            if (!TryLoadProfiles(out currentProfile, out currentCrtProfile, out crtProfileLoaded))
            {
                currentProfile = ZombieCamResolutionProfile.Default;
                currentCrtProfile = new ZombieCamCrtResolutionDefinition(ZombieCamCrtResolutionProfiles.DefaultWidth,
                                                                         ZombieCamCrtResolutionProfiles.DefaultHeight);
                Save();
                return;
            }
            // A valid main profile with a missing or malformed CRT entry keeps the loaded profile
            // and writes the 384×216 CRT default next to it, so the file is complete at the next
            // start.
            if (!crtProfileLoaded)
                Save();
        }

        public static void ApplyCrt(ZombieCamCrtResolutionDefinition profile)
        {
            if (GameManager.IsDedicatedServer || profile == null)
                return;

            // Compares by size, so passing an equal size held in another instance counts as no
            // change.
            bool changed = currentCrtProfile == null ||
                           currentCrtProfile.Width != profile.Width ||
                           currentCrtProfile.Height != profile.Height;
            // The setting is saved on every call, but active outputs are resized only when the
            // size differs.
            currentCrtProfile = new ZombieCamCrtResolutionDefinition(profile.Width, profile.Height);
            Save();
            if (changed)
                ZombieCamSharedFeedManager.UpdateActiveCrtOutputResolution(profile.Width, profile.Height);
        }

        public static void Apply(ZombieCamResolutionProfile profile)
        {
            if (GameManager.IsDedicatedServer)
                return;

            // Get maps an unknown profile to the default, so the change check and the stored value
            // both use that normalized profile.
            ZombieCamResolutionDefinition definition = ZombieCamResolutionProfiles.Get(profile);
            bool changed = currentProfile != definition.Profile;
            currentProfile = definition.Profile;
            // Saving comes before recreating textures, so the new choice is already on disk if the
            // rebuild throws.
            Save();
            if (changed)
                ZombieCamSharedFeedManager.RecreateActiveRenderTextures(definition.Width, definition.Height);
        }

        private static bool TryResolveSettingsPath()
        {
            // Resolved once and cached; the path is the local game data folder, then ZombieCam,
            // then settings.xml.
            if (!string.IsNullOrEmpty(settingsFilePath))
                return true;

            try
            {
                string gameDataDir = GameIO.GetDeviceLocalUserGameDataDir();
                if (string.IsNullOrEmpty(gameDataDir))
                    return false;

                string modDirectory = Path.Combine(gameDataDir, SettingsDirectoryName);
                settingsFilePath = Path.Combine(modDirectory, SettingsFileName);
                return true;
            }
            catch (Exception exception)
            {
                Log.Warning("[ZombieCam] Lokaler Settings-Pfad konnte nicht ermittelt werden: " +
                            exception.Message);
                return false;
            }
        }

        private static bool TryLoadProfiles(out ZombieCamResolutionProfile profile,
                                            out ZombieCamCrtResolutionDefinition crtProfile,
                                            out bool crtProfileLoaded)
        {
            // The outputs are preset to defaults so every false return still leaves usable values.
            profile = ZombieCamResolutionProfile.Default;
            crtProfile = new ZombieCamCrtResolutionDefinition(ZombieCamCrtResolutionProfiles.DefaultWidth,
                                                              ZombieCamCrtResolutionProfiles.DefaultHeight);
            crtProfileLoaded = false;

            if (!File.Exists(settingsFilePath))
                return false;

            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities.
                document.XmlResolver = null;
                document.Load(settingsFilePath);

                XmlNode node = document.SelectSingleNode("/" + RootElementName + "/" + ProfileElementName);
                if (node == null)
                    return false;

                // The main profile is required: a missing or unknown value makes the whole load
                // fail, even when a valid CRT entry is present.
                if (!ZombieCamResolutionProfiles.TryParse(
                        node.InnerText != null ? node.InnerText.Trim() : string.Empty,
                        out profile))
                    return false;

                XmlNode crtNode = document.SelectSingleNode("/" + RootElementName + "/" + CrtProfileElementName);
                // The CRT entry is optional; when it is absent or malformed, crtProfileLoaded
                // stays false and the caller saves to add it.
                if (crtNode != null)
                {
                    int width;
                    int height;
                    if (ZombieCamCrtResolutionProfiles.TryParse(
                            crtNode.InnerText != null ? crtNode.InnerText.Trim() : string.Empty,
                            out width, out height))
                    {
                        crtProfile = new ZombieCamCrtResolutionDefinition(width, height);
                        crtProfileLoaded = true;
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Warning("[ZombieCam] settings.xml ist ungültig; Default wird verwendet: " +
                            exception.Message);
                return false;
            }
        }

        private static void Save()
        {
            if (GameManager.IsDedicatedServer)
                return;

            if (!TryResolveSettingsPath())
                return;

            try
            {
                string directory = Path.GetDirectoryName(settingsFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                XmlWriterSettings writerSettings = new XmlWriterSettings();
                // Writes UTF-8 without a byte order mark and without an XML declaration; the
                // result is a ZombieCamSettings element holding ResolutionProfile with the
                // profile's setting name and CRTResolutionProfile with a value such as 384x216.
                writerSettings.Encoding = new UTF8Encoding(false);
                writerSettings.Indent = true;
                writerSettings.OmitXmlDeclaration = true;

                // XmlWriter.Create with a file path overwrites the whole file, so both values are
                // always written together.
                using (XmlWriter writer = XmlWriter.Create(settingsFilePath, writerSettings))
                {
                    writer.WriteStartElement(RootElementName);
                    writer.WriteElementString(
                        ProfileElementName,
                        ZombieCamResolutionProfiles.Get(currentProfile).SettingName);
                    // currentCrtProfile is never null here, because every assignment in this class
                    // stores a newly created instance.
                    writer.WriteElementString(CrtProfileElementName, currentCrtProfile.SettingName);
                    writer.WriteEndElement();
                }
            }
            catch (Exception exception)
            {
                // A failed save is only logged; the in-memory choice stays active for this
                // session.
                Log.Warning("[ZombieCam] settings.xml konnte nicht gespeichert werden: " +
                            exception.Message);
            }
        }
    }
}
