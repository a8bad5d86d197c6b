/*
 * The screen block: a powered TV, CRT or laptop block that is wired below a motion sensor or an
 * auto turret. Init reads the screen's values from the block properties. When the game shows the
 * block's model, the model gets a ZombieCamMonitorRuntime initialised with those values. The
 * activation commands open the linked sensor's options, the linked turret's targeting or the
 * camera settings; when no linked device answers, the player is told whether the link is still
 * being resolved or there is none.
 */
namespace ZombieCam
{
    public class BlockZombieCamMonitor : BlockPowered
    {
        private const string OptionsCommand = "zombiecamCmdOptions";
        private const string TargetingCommand = "zombiecamCmdTargeting";
        private const string SettingsCommand = "zombiecamCmdSettings";

        private int displayWidth;
        private int displayHeight;
        private bool isCrt;
        private ZombieCamCrtResolutionDefinition[] crtResolutions;
        private int defaultCrtWidth;
        private int defaultCrtHeight;
        private bool disableBacklight;
        private bool muteAudio;

        /// <summary>
        /// Sizes are "WxH" text; a missing or malformed size reads as 0x0, which the runtime treats
        /// as no display size and the CRT helpers replace with their 384x216 default.
        /// </summary>
        public override void Init()
        {
            base.Init();
            ZombieCamCrtResolutionProfiles.TryParse(Properties.GetString("ZombieCamDisplaySize"), out displayWidth, out displayHeight);
            Properties.ParseBool("ZombieCamCrt", ref isCrt);
            ZombieCamCrtResolutionProfiles.TryParse(Properties.GetString("ZombieCamCrtDefault"), out defaultCrtWidth, out defaultCrtHeight);
            crtResolutions = ZombieCamCrtResolutionProfiles.ParseAvailable(
                Properties.GetString("ZombieCamCrtResolutions"), defaultCrtWidth, defaultCrtHeight);
            Properties.ParseBool("ZombieCamDisableBacklight", ref disableBacklight);
            Properties.ParseBool("ZombieCamMuteAudio", ref muteAudio);
        }

        public override void OnBlockEntityTransformAfterActivated(WorldBase world, Vector3i blockPos, int cIdx, BlockValue blockValue, BlockEntityData ebcd)
        {
            base.OnBlockEntityTransformAfterActivated(world, blockPos, cIdx, blockValue, ebcd);
            if (ebcd == null || ebcd.transform == null)
                return;

            ZombieCamMonitorRuntime runtime = ebcd.transform.GetComponent<ZombieCamMonitorRuntime>();
            if (runtime == null)
                runtime = ebcd.transform.gameObject.AddComponent<ZombieCamMonitorRuntime>();
            runtime.Initialize(world, ebcd.transform, blockPos, displayWidth, displayHeight, isCrt, crtResolutions,
                               defaultCrtWidth, defaultCrtHeight, disableBacklight, muteAudio);
        }

        public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue blockValue, int clrIdx, Vector3i blockPos, EntityAlive entityFocusing)
        {
            return new[]
            {
                new BlockActivationCommand(OptionsCommand, "electric_switch", true),
                new BlockActivationCommand(TargetingCommand, "turret", true),
                new BlockActivationCommand(SettingsCommand, "tool", true)
            };
        }

        public override bool OnBlockActivated(string commandName, WorldBase world, int cIdx, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player)
        {
            bool opened;
            switch (commandName)
            {
                case OptionsCommand:
                    opened = ZombieCamOptionsMenu.Open(world, blockPos, player);
                    break;
                case TargetingCommand:
                    opened = ZombieCamTurretTargetingMenu.Open(world, blockPos, player);
                    break;
                case SettingsCommand:
                    return XUiC_ZombieCamSettings.Open(player, isCrt, crtResolutions, defaultCrtWidth, defaultCrtHeight);
                default:
                    return base.OnBlockActivated(commandName, world, cIdx, blockPos, blockValue, player);
            }

            // On a client a failed open may only mean that the server has not answered yet.
            if (!opened && player != null)
            {
                string messageKey = ZombieCamPowerLink.IsRemoteResolutionPending(world, blockPos)
                    ? "zombiecamLinkPending"
                    : "zombiecamNoDeviceLinked";
                GameManager.ShowTooltip(player, Localization.Get(messageKey, false));
            }
            return opened;
        }
    }
}
