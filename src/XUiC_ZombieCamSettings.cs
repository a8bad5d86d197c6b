/*
 * The camera settings window, opened by a screen block's settings command. It shows the feed
 * resolution profile and, for a CRT screen, the CRT output size, each with a previous and a next
 * button. A choice goes through ZombieCamResolutionSettings, which saves it and resizes the
 * textures of screens that show a feed. The CRT sizes are those the opening screen offers; for a
 * screen that is not a CRT the CRT row is hidden.
 */
namespace ZombieCam
{
    public sealed class XUiC_ZombieCamSettings : XUiController
    {
        private const string WindowGroupName = "zombiecamsettings";

        private bool showCrt;
        private ZombieCamCrtResolutionDefinition[] crtResolutions;
        private int crtFallbackWidth;
        private int crtFallbackHeight;
        private XUiController crtRow;

        internal static bool Open(EntityPlayerLocal player,
                                  bool isCrt,
                                  ZombieCamCrtResolutionDefinition[] availableCrtResolutions,
                                  int defaultCrtWidth,
                                  int defaultCrtHeight)
        {
            if (player == null || player.PlayerUI == null || player.PlayerUI.windowManager == null)
                return false;
            XUiWindowGroup windowGroup = player.PlayerUI.windowManager.GetWindow(WindowGroupName) as XUiWindowGroup;
            XUiC_ZombieCamSettings settings = windowGroup != null && windowGroup.Controller != null
                ? windowGroup.Controller.GetChildByType<XUiC_ZombieCamSettings>()
                : null;
            if (settings == null)
                return false;

            settings.showCrt = isCrt;
            settings.crtResolutions = availableCrtResolutions;
            settings.crtFallbackWidth = defaultCrtWidth;
            settings.crtFallbackHeight = defaultCrtHeight;
            player.PlayerUI.windowManager.Open(WindowGroupName, true);
            return true;
        }

        public override void Init()
        {
            base.Init();
            crtRow = GetChildById("crtRow");
            GetChildById("profilePrevious").OnPress += (sender, mouseButton) =>
                ApplyProfile(ZombieCamResolutionProfiles.Previous(ZombieCamResolutionSettings.CurrentProfile));
            GetChildById("profileNext").OnPress += (sender, mouseButton) =>
                ApplyProfile(ZombieCamResolutionProfiles.Next(ZombieCamResolutionSettings.CurrentProfile));
            GetChildById("crtPrevious").OnPress += (sender, mouseButton) => StepCrt(-1);
            GetChildById("crtNext").OnPress += (sender, mouseButton) => StepCrt(1);
        }

        public override void OnOpen()
        {
            base.OnOpen();
            crtRow.ViewComponent.IsVisible = showCrt;
            RefreshBindings();
        }

        public override bool GetBindingValue(ref string value, string bindingName)
        {
            switch (bindingName)
            {
                case "profile":
                    value = ZombieCamResolutionProfiles.GetLocalizedDisplayName(ZombieCamResolutionSettings.CurrentProfile);
                    return true;
                case "crtsize":
                    value = showCrt ? CurrentCrtProfile().DisplayName : string.Empty;
                    return true;
            }
            return base.GetBindingValue(ref value, bindingName);
        }

        private void ApplyProfile(ZombieCamResolutionProfile profile)
        {
            ZombieCamResolutionSettings.Apply(profile);
            RefreshBindings();
        }

        /// <summary>
        /// Steps through the offered sizes with wrap-around, starting from the size the screen
        /// shows now.
        /// </summary>
        private void StepCrt(int step)
        {
            if (!showCrt || crtResolutions == null || crtResolutions.Length == 0)
                return;
            int index = ZombieCamCrtResolutionProfiles.IndexOf(crtResolutions, CurrentCrtProfile());
            int nextIndex = (index + step + crtResolutions.Length) % crtResolutions.Length;
            ZombieCamResolutionSettings.ApplyCrt(crtResolutions[nextIndex]);
            RefreshBindings();
        }

        private ZombieCamCrtResolutionDefinition CurrentCrtProfile()
        {
            return ZombieCamResolutionSettings.ResolveCrtProfile(crtResolutions, crtFallbackWidth, crtFallbackHeight);
        }
    }
}
