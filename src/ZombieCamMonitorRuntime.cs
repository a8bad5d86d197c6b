/*
 * Drives the screen of one placed TV or monitor block, so that it shows a no-signal picture, a
 * black screen or a live camera picture. Initialize locates the screen renderers, records their
 * materials together with the prefab's lights and audio, and builds per-instance no-signal, black
 * and feed materials. After that, Update checks the cable link once per second of unscaled time,
 * and LateUpdate re-applies materials, backlight and suppression every frame. Each cable check
 * ends in one of three outcomes: no connection, connected but unusable, or a usable source whose
 * shared feed lease supplies a RenderTexture while the device is active. ApplyScreenState and
 * ApplyBacklightState read desiredScreenState and desiredBacklightEnabled, and OnDestroy puts back
 * every captured original.
 */
using System;
using UnityEngine;

namespace ZombieCam
{
    // Diese Runtime erledigt auf allen Seiten nur Visualisierung:
    // Kabelsuche, Bildschirmstatus, Backlight und Audio des Monitors.
    public sealed class ZombieCamMonitorRuntime : MonoBehaviour
    {
        /// <summary>
        /// Each state maps to one material in ApplyScreenState. NoSignal and Black fall back to the
        /// renderer's original material when their own material could not be built. Feed has no
        /// fallback.
        /// </summary>
        private enum ScreenState
        {
            NoSignal,
            Black,
            Feed
        }

        /// <summary>
        /// Measured in Time.unscaledTime, so a paused or slowed timescale does not stretch or
        /// shrink the interval between cable checks.
        /// </summary>
        private const float CableCheckInterval = 1f;
        /// <summary>
        /// FindVanillaNoSignalMaterial only sees materials that are currently loaded. While the
        /// screen wants NoSignal and has no clone yet, Update repeats the search at this interval
        /// instead of every frame.
        /// </summary>
        private const float NoSignalMaterialRetryInterval = 0.5f;
        /// <summary>
        /// After the turret's last active reading, the feed is kept for this many seconds. Example:
        /// a target seen at unscaled time 100 keeps the picture until 110, even if later checks
        /// report no target.
        /// </summary>
        private const float TurretFeedHoldDuration = 10f;
        /// <summary>
        /// Multiplies the recorded laptop main light intensity while the feed is shown. Example: an
        /// original intensity of 2.0 becomes 0.5.
        /// </summary>
        private const float LaptopBacklightIntensityScale = 0.25f;
        /// <summary>
        /// Unity maps a texture coordinate u to u * scale + offset. With 0.5 and 0.25, the screen's
        /// u range 0..1 samples 0.25..0.75, which is the horizontal middle half of the feed
        /// texture. Y keeps its full 0..1 range.
        /// </summary>
        private const float ScreenUvScaleX = 0.5f;
        private const float ScreenUvScaleY = 1f;
        private const float ScreenUvOffsetX = 0.25f;
        private const float ScreenUvOffsetY = 0f;
        /// <summary>
        /// Shared by every monitor instance. It holds the loaded source material, which is never
        /// edited, because each instance clones it. Once the referenced object is destroyed,
        /// Unity's null check reports null and the next call searches again.
        /// </summary>
        private static Material cachedVanillaNoSignalMaterial;

        /// <summary>
        /// Set only after all materials and captures succeed. Update and LateUpdate do nothing
        /// while it is false, so a failed Initialize leaves the prefab alone.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Together with connectedSourceAvailable this encodes the connection outcome. Both false
        /// means no cable (NoSignal). True and false means a cable to a device with no usable
        /// camera (Black). Both true means a usable source.
        /// </summary>
        private bool hasCableConnection;
        private bool connectedSourceAvailable;
        /// <summary>
        /// True while the last feed decision showed the picture. ApplyFeedState uses it to tell
        /// whether a switch to black is actually a change.
        /// </summary>
        private bool deviceWasActive;
        /// <summary>
        /// Starts at zero, so the first Update after Initialize already qualifies for a cable
        /// check.
        /// </summary>
        private float nextCableCheckTime;
        private float nextNoSignalMaterialRetryTime;
        /// <summary>
        /// Unscaled time until which a turret's feed is held. It is reset to zero on every
        /// disconnect or source change.
        /// </summary>
        private float turretFeedHoldUntil;
        private ZombieCamConnectedDeviceType connectedDeviceType;
        private WorldBase world;
        /// <summary>
        /// Identifies this monitor block. It is used as the key for the link cache and the power
        /// link lookups, and in the names of the runtime materials.
        /// </summary>
        private Vector3i blockPosition;
        private Vector3i connectedDevicePosition;
        /// <summary>
        /// Compared by reference in RefreshResolvedConnection, so a replaced tile entity at the
        /// same position still counts as a new target.
        /// </summary>
        private TileEntityPowered connectedDeviceTileEntity;
        private AutoTurretController connectedTurretController;

        private Renderer screenRenderer;
        /// <summary>
        /// All screen renderers whose material is swapped, index-aligned with
        /// originalScreenMaterials. It contains at least the primary renderer after a successful
        /// Initialize.
        /// </summary>
        private Renderer[] screenRenderers;
        private Material originalScreenMaterial;
        /// <summary>
        /// Snapshot taken before any swap. RestoreScreenMaterial writes these back by index.
        /// </summary>
        private Material[] originalScreenMaterials;
        private Material noSignalScreenMaterial;
        private Material blackScreenMaterial;
        /// <summary>
        /// Receives the shared RenderTexture. Its texture is set to null whenever the lease is
        /// released or the feed is not requested.
        /// </summary>
        private Material runtimeScreenMaterial;
        private Transform deviceCameraTransform;
        /// <summary>
        /// Null means no lease is held. Every path that replaces or drops a lease calls
        /// ReleaseSharedFeed first, so at most one lease per monitor exists.
        /// </summary>
        private ZombieCamSharedFeedLease sharedFeedLease;
        /// <summary>
        /// Zero when the caller passed a non-positive size. For CRT output, EnsureSharedFeedLease
        /// overwrites both values from the resolved profile before each acquisition.
        /// </summary>
        private int displayWidth;
        private int displayHeight;
        private bool isCrtOutput;
        /// <summary>
        /// Passed unchanged to ZombieCamResolutionSettings.ResolveCrtProfile together with the
        /// fallback size below.
        /// </summary>
        private ZombieCamCrtResolutionDefinition[] crtResolutionProfiles;
        private int crtFallbackWidth;
        private int crtFallbackHeight;

        // Kompatibilitätsmodus: Die okklusive Standard-CRT-Sphäre normalisiert globales Backlight
        // und Prefab-Audio. Normale Projektionsmonitore behalten Vanilla-Licht, -Ton und -Gerätezustand.
        private bool disablePrefabBacklight;
        /// <summary>
        /// Like disablePrefabBacklight, this can only become true when the monitor is a CRT,
        /// because Initialize combines both requests with monitorIsCrt.
        /// </summary>
        private bool mutePrefabAudio;

        // Alle Lichtquellen des TV-Prefabs. Ihr Aktivierungszustand wird gespeichert
        // und im Kompatibilitätsmodus deaktiviert.
        private bool[] originalPrefabLightEnabled;
        /// <summary>
        /// Index-aligned with originalPrefabLightEnabled. It stays null unless
        /// disablePrefabBacklight is set.
        /// </summary>
        private Light[] prefabLights;
        // TVCrt_01 verwendet keine gewöhnliche Unity-AudioSource, sondern Vanilla AudioPlayer.
        // Diese Komponenten werden nicht zerstört; ihr Zustand wird erfasst, gezielt
        // deaktiviert und danach wiederhergestellt.
        private bool[] originalPrefabAudioEnabled;
        private bool[] originalPrefabAudioMuted;
        /// <summary>
        /// Index-aligned with originalPrefabAudioEnabled and originalPrefabAudioMuted. It is filled
        /// only when mutePrefabAudio is set.
        /// </summary>
        private AudioSource[] prefabAudioSources;
        private bool[] originalPrefabAudioPlayerEnabled;
        private bool[] originalPrefabAudioPlayerPlayOnDemand;
        /// <summary>
        /// Index-aligned with the two AudioPlayer snapshot arrays. Entries for players that are not
        /// the target sound are nulled, so every loop over it skips them.
        /// </summary>
        private AudioPlayer[] prefabAudioPlayers;

        // The laptop's screen light is driven by its own light controllers.
        // Dim the main light to 25 % during the feed while keeping those controllers
        // from switching it.
        private Light mainLight;
        /// <summary>
        /// These hold the controllers found by runtime type name under a laptop root. They stay
        /// null for every other prefab, which makes the per-frame disable and the restore do
        /// nothing.
        /// </summary>
        private Behaviour laptopMaterialLightController;
        private Behaviour laptopLightLodController;
        /// <summary>
        /// Recorded once in Initialize and written back in OnDestroy. The active flag covers the
        /// light's GameObject, while enabled covers the Light component.
        /// </summary>
        private bool originalMainLightEnabled;
        private bool originalMainLightActive;
        private bool originalLaptopMaterialLightControllerEnabled;
        private bool originalLaptopLightLodControllerEnabled;
        private float originalMainLightIntensity;

        /// <summary>
        /// Last backlight request from a Show method. ApplyBacklightState re-applies it every frame
        /// against anything that toggles the light in between.
        /// </summary>
        private bool desiredBacklightEnabled;
        /// <summary>
        /// Set by CaptureLaptopLightControllers when the root name contains "laptop". It selects
        /// the dimmed on/off branch of ApplyBacklightState.
        /// </summary>
        private bool useDimmedLaptopBacklight;
        private ScreenState desiredScreenState = ScreenState.NoSignal;


        /// <summary>
        /// Runs once per component; a second call returns immediately. It validates world and root,
        /// then records settings and opens the shared feed session. It then finds and snapshots the
        /// screen renderers and builds the materials. Laptop controllers, lights and audio are
        /// captured before any suppression is applied. Only then does it mark the instance
        /// initialized and perform the first cable check. A missing screen, missing original
        /// material or missing feed shader stops initialization, and the component stays inert.
        /// </summary>
        internal void Initialize(
            WorldBase worldInstance,
            Transform root,
            Vector3i position,
            int customDisplayWidth,
            int customDisplayHeight,
            bool monitorIsCrt,
            ZombieCamCrtResolutionDefinition[] availableCrtResolutions,
            int defaultCrtWidth,
            int defaultCrtHeight,
            bool shouldDisableBacklight,
            bool shouldMuteAudio)
        {
            if (initialized)
            {
                return;
            }

            if (worldInstance == null)
            {
                Log.Warning("[ZombieCam] Weltinstanz ist nicht verfügbar.");
                return;
            }

            if (root == null)
            {
                Log.Warning("[ZombieCam] Runtime erhielt keinen Root-Transform.");
                return;
            }

            world = worldInstance;
            blockPosition = position;
            // Non-positive sizes are stored as zero, for example -5 becomes 0. Positive sizes pass
            // through unchanged.
            displayWidth = customDisplayWidth > 0 ? customDisplayWidth : 0;
            displayHeight = customDisplayHeight > 0 ? customDisplayHeight : 0;
            isCrtOutput = monitorIsCrt;
            crtResolutionProfiles = availableCrtResolutions;
            crtFallbackWidth = defaultCrtWidth;
            crtFallbackHeight = defaultCrtHeight;
            // Compatibility mode needs both a CRT monitor and the caller's request. A non-CRT
            // monitor keeps its prefab lights and audio whatever the flags say.
            disablePrefabBacklight = monitorIsCrt && shouldDisableBacklight;
            mutePrefabAudio = monitorIsCrt && shouldMuteAudio;
            // This call happens before the renderer search, so it still runs when a later step
            // aborts initialization.
            ZombieCamSharedFeedManager.PrepareSession(world);

            screenRenderer = FindScreenRenderer(root);
            // Called before the null check below. With a null primary it returns an empty array,
            // which is never used because of the early return.
            screenRenderers = FindScreenRenderers(root, screenRenderer);
            if (screenRenderer == null)
            {
                Log.Warning("[ZombieCam] TV-Bildschirm-Renderer wurde nicht gefunden.");
                return;
            }

            originalScreenMaterial = screenRenderer.sharedMaterial;
            if (originalScreenMaterial == null)
            {
                Log.Warning("[ZombieCam] Originales Bildschirmmaterial fehlt.");
                return;
            }

            // Makes sure the list holds at least the primary renderer, so the snapshot and the
            // swap loops always have something to cover.
            if (screenRenderers == null || screenRenderers.Length == 0)
            {
                screenRenderers = new[] { screenRenderer };
            }

            // Snapshot per renderer before any material is replaced. A null renderer entry records
            // a null material, which the restore loop then skips.
            originalScreenMaterials = new Material[screenRenderers.Length];
            for (int rendererIndex = 0; rendererIndex < screenRenderers.Length; rendererIndex++)
            {
                Renderer currentRenderer = screenRenderers[rendererIndex];
                originalScreenMaterials[rendererIndex] = currentRenderer != null ? currentRenderer.sharedMaterial : null;
            }

            // Failure is not fatal. Update retries every NoSignalMaterialRetryInterval while the
            // screen wants NoSignal, and until then NoSignal shows the original material.
            TryCreateNoSignalMaterial();

            // The feed material is the only required one. If none of its candidate shaders exist,
            // any no-signal clone already made is destroyed and the original materials are written
            // back.
            if (!CreateScreenMaterial())
            {
                CleanupFailedInitialization();
                return;
            }

            // Must run before the main light block. It sets useDimmedLaptopBacklight, which the
            // ApplyBacklightState call below reads.
            CaptureLaptopLightControllers(root);
            CapturePrefabLights(root);
            CapturePrefabAudioSources(root);
            CapturePrefabAudioPlayers(root);

            mainLight = FindMainLight(root);
            if (mainLight != null)
            {
                originalMainLightEnabled = mainLight.enabled;
                originalMainLightActive = mainLight.gameObject.activeSelf;
                originalMainLightIntensity = mainLight.intensity;
                // The backlight starts off, matching the NoSignal state that is shown a few lines
                // later.
                desiredBacklightEnabled = false;
                ApplyBacklightState();
            }

            // The first suppression pass happens here. LateUpdate repeats it every frame from now
            // on.
            DisablePrefabLights();
            SuppressPrefabAudio();
            SuppressPrefabAudioPlayers();

            // Set before ShowNoSignal and the first cable check. The screen therefore starts on
            // no-signal and can switch to black or the feed within the same call.
            initialized = true;
            ShowNoSignal();
            RefreshCableConnection();
        }

        /// <summary>
        /// Called only when CreateScreenMaterial fails. At that point only materials and the screen
        /// snapshot exist, because lights, audio and laptop controllers are captured later.
        /// initialized stays false, so Update and LateUpdate keep returning early.
        /// </summary>
        private void CleanupFailedInitialization()
        {
            RestoreScreenMaterial();

            world = null;
            screenRenderer = null;
            screenRenderers = null;
            originalScreenMaterials = null;
        }

        /// <summary>
        /// Does two things on its own timers: it retries the no-signal material, and it schedules
        /// cable checks. Both use unscaled time.
        /// </summary>
        private void Update()
        {
            if (!initialized)
            {
                return;
            }

            // Retrying only makes sense while NoSignal is wanted and the clone is still missing.
            // In every other case the result would not be shown anyway.
            if (desiredScreenState == ScreenState.NoSignal &&
                noSignalScreenMaterial == null &&
                Time.unscaledTime >= nextNoSignalMaterialRetryTime)
            {
                nextNoSignalMaterialRetryTime = Time.unscaledTime + NoSignalMaterialRetryInterval;
                TryCreateNoSignalMaterial();
                if (noSignalScreenMaterial != null)
                {
                    // Applied at once so the new material replaces the original fallback without
                    // waiting for LateUpdate.
                    ApplyScreenState();
                }
            }

            if (Time.unscaledTime < nextCableCheckTime)
            {
                return;
            }

            // The next deadline is computed from the current time, so a late frame pushes later
            // checks back instead of causing a burst of them.
            nextCableCheckTime = Time.unscaledTime + CableCheckInterval;
            RefreshCableConnection();
        }

        /// <summary>
        /// Runs after every Update of the frame. Any light, audio or material change made by other
        /// components earlier in the frame is overwritten here before rendering.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized)
            {
                return;
            }

            // Laptop light controllers write material properties during their own update.
            // Keep them disabled every frame; they are restored on destroy.
            DisableLaptopLightControllers();
            DisablePrefabLights();
            SuppressPrefabAudio();
            SuppressPrefabAudioPlayers();
            ApplyBacklightState();
            ApplyScreenState();
        }

        /// <summary>
        /// Returns true when a clone already exists or was just made. The shared source material is
        /// cloned so that emission edits stay on this instance. The name carries the block
        /// position: a block at (10, 64, -3) yields "ZombieCam_NoSignal_10_64_-3".
        /// </summary>
        private bool TryCreateNoSignalMaterial()
        {
            if (noSignalScreenMaterial != null)
            {
                return true;
            }

            Material vanillaMaterial = FindVanillaNoSignalMaterial();
            if (vanillaMaterial == null)
            {
                return false;
            }

            noSignalScreenMaterial = new Material(vanillaMaterial);
            noSignalScreenMaterial.name = "ZombieCam_NoSignal_" +
                                          blockPosition.x + "_" +
                                          blockPosition.y + "_" +
                                          blockPosition.z;

            NormalizeNoSignalMaterial(noSignalScreenMaterial);
            return true;
        }

        /// <summary>
        /// Leaves the material untouched when it has no _EmissionColor property or its emission
        /// already counts as visible. The visibility test is the same one
        /// HasVisibleNoSignalEmission uses: alpha above 0.01 and at least one RGB channel above
        /// 0.01.
        /// </summary>
        private static void NormalizeNoSignalMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            if (!material.HasProperty("_EmissionColor"))
            {
                return;
            }

            Color emission = material.GetColor("_EmissionColor");
            if (emission.a > 0.01f && (emission.r > 0.01f || emission.g > 0.01f || emission.b > 0.01f))
            {
                return;
            }

            // Give the runtime copy a visible emission when the source has none.
            // This is runtime state only and never modifies a source prefab/bundle.
            material.SetColor("_EmissionColor", new Color(0.864f, 1f, 0.955f, 1f));
        }

        /// <summary>
        /// Scans every loaded material, including assets outside the scene, so the cost is paid
        /// only until something is cached. An exact name match returns at once. Otherwise the first
        /// matching variant with visible emission is used. A null result is not cached, so later
        /// calls search again.
        /// </summary>
        private static Material FindVanillaNoSignalMaterial()
        {
            if (cachedVanillaNoSignalMaterial != null)
            {
                return cachedVanillaNoSignalMaterial;
            }

            Material[] loadedMaterials = Resources.FindObjectsOfTypeAll<Material>();
            Material fallback = null;

            for (int materialIndex = 0; materialIndex < loadedMaterials.Length; materialIndex++)
            {
                Material material = loadedMaterials[materialIndex];
                if (!IsVanillaNoSignalMaterial(material))
                {
                    continue;
                }

                // Prefer the exact vanilla material over renamed copies such as instances.
                if (string.Equals(material.name, "ScreenFlickerNoSignalBlue", StringComparison.OrdinalIgnoreCase))
                {
                    cachedVanillaNoSignalMaterial = material;
                    return cachedVanillaNoSignalMaterial;
                }

                if (fallback == null && HasVisibleNoSignalEmission(material))
                {
                    // Otherwise the first variant with a visible emission is used.
                    fallback = material;
                }
            }

            if (fallback != null)
            {
                cachedVanillaNoSignalMaterial = fallback;
                return cachedVanillaNoSignalMaterial;
            }

            return null;
        }

        /// <summary>
        /// Both conditions must hold: a name starting with the vanilla prefix, and the
        /// GameScreenFlicker shader. A renamed instance such as "ScreenFlickerNoSignalBlue
        /// (Instance)" passes. A same-named material on another shader does not.
        /// </summary>
        private static bool IsVanillaNoSignalMaterial(Material material)
        {
            if (material == null || string.IsNullOrEmpty(material.name))
            {
                return false;
            }

            if (!material.name.StartsWith("ScreenFlickerNoSignalBlue", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return material.shader != null &&
                   string.Equals(material.shader.name, "GameScreenFlicker", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Alpha above 0.01 and at least one of R, G or B above 0.01. For example, (0, 0, 0.5, 1)
        /// counts as visible, and (1, 1, 1, 0) does not.
        /// </summary>
        private static bool HasVisibleNoSignalEmission(Material material)
        {
            if (material == null || !material.HasProperty("_EmissionColor"))
            {
                return false;
            }

            Color emission = material.GetColor("_EmissionColor");
            return emission.a > 0.01f &&
                   (emission.r > 0.01f || emission.g > 0.01f || emission.b > 0.01f);
        }

        /// <summary>
        /// Tries the shader names in order, and the first one found wins. It returns false only
        /// when none of the three exist. A failure to build the black material is tolerated here,
        /// because Black then falls back to the original material.
        /// </summary>
        private bool CreateScreenMaterial()
        {
            string[] shaderNames =
            {
                "UI/Default",
                "Sprites/Default",
                "Legacy Shaders/Unlit/Texture"
            };

            Shader liveFeedShader = null;
            for (int shaderIndex = 0; shaderIndex < shaderNames.Length; shaderIndex++)
            {
                liveFeedShader = Shader.Find(shaderNames[shaderIndex]);
                if (liveFeedShader != null)
                {
                    break;
                }
            }

            if (liveFeedShader == null)
            {
                Log.Warning("[ZombieCam] Kein geeigneter Bildschirmshader wurde gefunden.");
                return false;
            }

            // Pure camera-feed material created at runtime. Nothing here belongs to the
            // source prefab/bundle.
            runtimeScreenMaterial = new Material(liveFeedShader);
            runtimeScreenMaterial.name = "ZombieCam_Screen_" +
                                         blockPosition.x + "_" +
                                         blockPosition.y + "_" +
                                         blockPosition.z;

            // The texture starts empty. The UV window is applied the same way whether the shader
            // exposes _MainTex or only the mainTexture accessors.
            if (runtimeScreenMaterial.HasProperty("_MainTex"))
            {
                runtimeScreenMaterial.SetTexture("_MainTex", null);
                runtimeScreenMaterial.SetTextureScale("_MainTex", new Vector2(ScreenUvScaleX, ScreenUvScaleY));
                runtimeScreenMaterial.SetTextureOffset("_MainTex", new Vector2(ScreenUvOffsetX, ScreenUvOffsetY));
            }
            else
            {
                runtimeScreenMaterial.mainTexture = null;
                runtimeScreenMaterial.mainTextureScale = new Vector2(ScreenUvScaleX, ScreenUvScaleY);
                runtimeScreenMaterial.mainTextureOffset = new Vector2(ScreenUvOffsetX, ScreenUvOffsetY);
            }

            // A white tint leaves the feed colours unchanged, since the texture is multiplied by
            // (1, 1, 1).
            if (runtimeScreenMaterial.HasProperty("_Color"))
            {
                runtimeScreenMaterial.SetColor("_Color", Color.white);
            }

            CreateBlackScreenMaterial();

            return true;
        }

        /// <summary>
        /// Also handed to ZombieCamSharedFeedManager.Acquire as a callback, so the shared feed can
        /// push a new texture on its own. The comparison skips redundant writes. Passing null
        /// clears the picture.
        /// </summary>
        private void SetRuntimeFeedTexture(RenderTexture sharedRenderTexture)
        {
            if (runtimeScreenMaterial == null)
            {
                return;
            }

            if (runtimeScreenMaterial.HasProperty("_MainTex"))
            {
                if (runtimeScreenMaterial.GetTexture("_MainTex") != sharedRenderTexture)
                {
                    runtimeScreenMaterial.SetTexture("_MainTex", sharedRenderTexture);
                }
            }
            else if (runtimeScreenMaterial.mainTexture != sharedRenderTexture)
            {
                runtimeScreenMaterial.mainTexture = sharedRenderTexture;
            }
        }

        /// <summary>
        /// If no candidate shader exists, blackScreenMaterial stays null and the Black state shows
        /// the renderer's original material. Every property and keyword is set only when present,
        /// so any of the three shaders yields a black, non-emissive surface.
        /// </summary>
        private void CreateBlackScreenMaterial()
        {
            string[] opaqueShaderNames =
            {
                "Unlit/Color",
                "Legacy Shaders/Diffuse",
                "Standard"
            };

            Shader opaqueShader = null;
            for (int shaderIndex = 0; shaderIndex < opaqueShaderNames.Length; shaderIndex++)
            {
                opaqueShader = Shader.Find(opaqueShaderNames[shaderIndex]);
                if (opaqueShader != null)
                {
                    break;
                }
            }

            if (opaqueShader == null)
            {
                Log.Warning("[ZombieCam] Kein opaker Shader für die schwarze Mattscheibe gefunden.");
                return;
            }

            blackScreenMaterial = new Material(opaqueShader);
            blackScreenMaterial.name = "ZombieCam_Black_" +
                                       blockPosition.x + "_" +
                                       blockPosition.y + "_" +
                                       blockPosition.z;

            if (blackScreenMaterial.HasProperty("_MainTex"))
            {
                blackScreenMaterial.SetTexture("_MainTex", Texture2D.blackTexture);
            }

            if (blackScreenMaterial.HasProperty("_Color"))
            {
                blackScreenMaterial.SetColor("_Color", Color.black);
            }

            if (blackScreenMaterial.HasProperty("_EmissionColor"))
            {
                blackScreenMaterial.SetColor("_EmissionColor", Color.black);
            }
            // The emission keyword is turned off even when the shader has no _EmissionColor.
            // Disabling a keyword the shader lacks has no visible effect.
            blackScreenMaterial.DisableKeyword("_EMISSION");

            // If a translucent shader variant is used, force normal opaque blending.
            if (blackScreenMaterial.HasProperty("_Mode"))
            {
                blackScreenMaterial.SetFloat("_Mode", 0f);
            }

            // Blend One/Zero means the material overwrites what is behind it, and _ZWrite 1 makes
            // it write depth like any opaque surface.
            if (blackScreenMaterial.HasProperty("_SrcBlend"))
            {
                blackScreenMaterial.SetFloat("_SrcBlend", 1f);
            }

            if (blackScreenMaterial.HasProperty("_DstBlend"))
            {
                blackScreenMaterial.SetFloat("_DstBlend", 0f);
            }

            if (blackScreenMaterial.HasProperty("_ZWrite"))
            {
                blackScreenMaterial.SetFloat("_ZWrite", 1f);
            }

            blackScreenMaterial.DisableKeyword("_ALPHATEST_ON");
            blackScreenMaterial.DisableKeyword("_ALPHABLEND_ON");
            blackScreenMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // A render queue of -1 tells Unity to use the shader's own queue instead of a
            // per-material override.
            blackScreenMaterial.renderQueue = -1;
        }

        /// <summary>
        /// A missing ConnectionManager is treated like a server. Only a present, non-server
        /// instance takes the client path that reads the host's cached result.
        /// </summary>
        private void RefreshCableConnection()
        {
            ConnectionManager net = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (net != null && !net.IsServer)
            {
                RefreshRemoteClientConnection();
                return;
            }

            // Resolves the device at the other end of the cable. Any failure, including no cable
            // at all, leads to the NoSignal state.
            if (!ZombieCamPowerLink.TryGetConnectedDevice(
                    world,
                    blockPosition,
                    out Vector3i devicePosition,
                    out TileEntityPowered deviceTileEntity,
                    out ZombieCamConnectedDeviceType deviceType))
            {
                ApplyNoConnection();
                return;
            }

            RefreshResolvedConnection(devicePosition, deviceTileEntity, deviceType);
        }

        /// <summary>
        /// The position and device type come from the host's cached result. The tile entity is
        /// looked up locally, and it can be null when the client has no such tile entity at that
        /// position. IsExpectedDevice then returns false and the screen goes black, not no-signal.
        /// </summary>
        private void RefreshRemoteClientConnection()
        {
            // Clients do not search the cable themselves; they use the link result
            // cached from the host.
            if (!ZombieCamLinkCache.TryGetRemoteResult(world, blockPosition, out ZombieCamLinkResult remoteResult) ||
                !remoteResult.Found)
            {
                ApplyNoConnection();
                return;
            }

            TileEntityPowered deviceTileEntity = world != null
                ? world.GetTileEntity(remoteResult.DevicePosition) as TileEntityPowered
                : null;

            RefreshResolvedConnection(remoteResult.DevicePosition, deviceTileEntity, remoteResult.DeviceType);
        }

        /// <summary>
        /// Validates the device, then reuses the cached camera transform and turret controller when
        /// the target is unchanged and a source was available. This avoids a hierarchy search every
        /// second. Any change of position, type, tile entity instance or camera transform releases
        /// the old lease before a new one is ensured.
        /// </summary>
        private void RefreshResolvedConnection(
            Vector3i devicePosition,
            TileEntityPowered deviceTileEntity,
            ZombieCamConnectedDeviceType deviceType)
        {
            // An unexpected tile entity keeps the cable connection but has no source.
            if (!IsExpectedDevice(deviceTileEntity, deviceType))
            {
                ApplyConnectedButUnavailable(devicePosition, deviceTileEntity, deviceType);
                return;
            }

            // Example: the same sensor position but a new tile entity instance after the block was
            // replaced makes this true, even though position and type match.
            bool connectionTargetChanged = !hasCableConnection ||
                                           !connectedDevicePosition.Equals(devicePosition) ||
                                           connectedDeviceType != deviceType ||
                                           !object.ReferenceEquals(connectedDeviceTileEntity, deviceTileEntity);

            Transform cameraTransform = deviceCameraTransform;
            AutoTurretController turretController = connectedTurretController;

            if (connectionTargetChanged || !connectedSourceAvailable || cameraTransform == null)
            {
                Transform deviceTransform = ZombieCamPowerLink.GetBlockTransform(deviceTileEntity);
                if (deviceTransform == null)
                {
                    ApplyConnectedButUnavailable(devicePosition, deviceTileEntity, deviceType);
                    return;
                }

                // Motion sensors and turrets expose their camera differently, so each type has its
                // own lookup. A device without a findable camera counts as connected but
                // unavailable.
                cameraTransform = deviceType == ZombieCamConnectedDeviceType.MotionSensor
                    ? ZombieCamPowerLink.FindMotionSensorCamera(deviceTransform)
                    : ZombieCamPowerLink.FindCameraTransform(deviceTransform);
                if (cameraTransform == null)
                {
                    ApplyConnectedButUnavailable(devicePosition, deviceTileEntity, deviceType);
                    return;
                }

                // The search includes inactive children. For motion sensors the controller is
                // cleared to null.
                turretController = deviceType == ZombieCamConnectedDeviceType.AutoTurret
                    ? deviceTransform.GetComponentInChildren<AutoTurretController>(true)
                    : null;
            }

            // A lease belongs to one source and camera transform. Reusing it after any of them
            // changed would show the wrong picture. The turret hold timer is reset together with
            // the lease.
            bool shouldResetShared = connectionTargetChanged ||
                                     !connectedSourceAvailable ||
                                     deviceCameraTransform != cameraTransform;
            if (shouldResetShared)
            {
                ReleaseSharedFeed();
                deviceWasActive = false;
                turretFeedHoldUntil = 0f;
            }

            hasCableConnection = true;
            connectedSourceAvailable = true;
            connectedDeviceType = deviceType;
            connectedDevicePosition = devicePosition;
            connectedDeviceTileEntity = deviceTileEntity;
            connectedTurretController = turretController;
            deviceCameraTransform = cameraTransform;
            // The result is not checked here. TryActivateSharedFeed calls this again and handles a
            // missing lease when the feed is actually needed.
            EnsureSharedFeedLease();

            bool deviceActive = IsConnectedDeviceActive();
            ApplyFeedState(deviceActive);
        }

        /// <summary>
        /// A turret counts as active only when its controller is on and its fire controller exists
        /// and reports a target. A missing controller or fire controller yields false.
        /// </summary>
        private bool IsConnectedDeviceActive()
        {
            if (connectedDeviceType == ZombieCamConnectedDeviceType.MotionSensor)
            {
                // The monitor is powered only while the motion sensor passes power through.
                TileEntityPowered monitorTileEntity = world != null
                    ? world.GetTileEntity(blockPosition) as TileEntityPowered
                    : null;
                return monitorTileEntity != null && monitorTileEntity.IsPowered;
            }

            return connectedTurretController != null &&
                   connectedTurretController.IsOn &&
                   connectedTurretController.FireController != null &&
                   connectedTurretController.FireController.hasTarget;
        }

        /// <summary>
        /// Decides between black and the live picture. For turrets, every active reading extends
        /// the hold window. Example: active at 100 sets the hold to 110, inactive at 105 still
        /// shows the feed, and inactive at 111 goes black.
        /// </summary>
        private void ApplyFeedState(bool deviceActive)
        {
            bool applyFeed = deviceActive;
            if (connectedDeviceType == ZombieCamConnectedDeviceType.AutoTurret)
            {
                if (deviceActive)
                {
                    turretFeedHoldUntil = Time.unscaledTime + TurretFeedHoldDuration;
                }
                else if (Time.unscaledTime < turretFeedHoldUntil)
                {
                    // Keep the camera fed between the fire controller's gather ticks.
                    applyFeed = true;
                }
            }

            if (!applyFeed)
            {
                // The screen is switched only if it was showing the feed, a feed was still
                // requested, or it is not already black. Repeated inactive checks then leave an
                // already black screen alone.
                bool shouldClearScreen = deviceWasActive ||
                                         (sharedFeedLease != null && sharedFeedLease.IsFeedRequested) ||
                                         desiredScreenState != ScreenState.Black;
                deviceWasActive = false;
                // Withdraws the feed request from the lease and clears the texture. The lease
                // itself is kept for the next activation.
                SetSharedFeedRequested(false);
                if (shouldClearScreen)
                {
                    ShowBlack();
                }
                return;
            }

            deviceWasActive = true;
            // The picture is only treated as active after the lease confirms the request and
            // returns a texture.
            if (!TryActivateSharedFeed(out RenderTexture sharedRenderTexture))
            {
                // Keep a dark screen; the shared lease is retried on the next cable check.
                SetRuntimeFeedTexture(null);
                if (desiredScreenState != ScreenState.Black)
                {
                    ShowBlack();
                }
                return;
            }

            // The texture is assigned before the state switch, so the first frame with the feed
            // material already has a picture.
            SetRuntimeFeedTexture(sharedRenderTexture);
            if (desiredScreenState != ScreenState.Feed)
            {
                ShowCameraFeed();
            }
        }

        /// <summary>
        /// Drops the lease and every reference to the device. The screen is refreshed to NoSignal
        /// only if some part of the state differed from a fully disconnected no-signal screen.
        /// Repeated failed checks therefore cause no extra work.
        /// </summary>
        private void ApplyNoConnection()
        {
            bool shouldRefreshScreen = hasCableConnection || connectedSourceAvailable ||
                                       connectedDeviceType != ZombieCamConnectedDeviceType.None ||
                                       deviceCameraTransform != null || sharedFeedLease != null ||
                                       desiredScreenState != ScreenState.NoSignal;
            ReleaseSharedFeed();

            hasCableConnection = false;
            connectedSourceAvailable = false;
            deviceWasActive = false;
            connectedDeviceType = ZombieCamConnectedDeviceType.None;
            turretFeedHoldUntil = 0f;
            connectedDevicePosition = default(Vector3i);
            connectedDeviceTileEntity = null;
            connectedTurretController = null;
            deviceCameraTransform = null;

            if (shouldRefreshScreen)
            {
                ShowNoSignal();
            }
        }

        /// <summary>
        /// Keeps the cable identity (position, type, tile entity) but clears the camera and turret
        /// references. The next check then runs the full device lookup again. The screen goes black
        /// only when the identity, availability, lease or screen state changed.
        /// </summary>
        private void ApplyConnectedButUnavailable(
            Vector3i devicePosition,
            TileEntityPowered deviceTileEntity,
            ZombieCamConnectedDeviceType deviceType)
        {
            bool shouldRefreshScreen = !hasCableConnection ||
                                       connectedSourceAvailable ||
                                       !connectedDevicePosition.Equals(devicePosition) ||
                                       connectedDeviceType != deviceType ||
                                       !object.ReferenceEquals(connectedDeviceTileEntity, deviceTileEntity) ||
                                       sharedFeedLease != null ||
                                       desiredScreenState != ScreenState.Black;

            ReleaseSharedFeed();

            hasCableConnection = true;
            connectedSourceAvailable = false;
            deviceWasActive = false;
            connectedDeviceType = deviceType;
            turretFeedHoldUntil = 0f;
            connectedDevicePosition = devicePosition;
            connectedDeviceTileEntity = deviceTileEntity;
            connectedTurretController = null;
            deviceCameraTransform = null;

            if (shouldRefreshScreen)
            {
                ShowBlack();
            }
        }

        // Lazily (re)acquire the shared renderer for the current source. CRT monitors
        // resolve their resolution profile before each acquisition.
        private bool EnsureSharedFeedLease()
        {
            // A lease that is still valid for this world, position, type and camera is kept as is.
            // Any other lease is released before a new one is requested.
            if (sharedFeedLease != null &&
                sharedFeedLease.IsValid(world, connectedDevicePosition, connectedDeviceType, deviceCameraTransform))
            {
                return true;
            }

            ReleaseSharedFeed();

            if (isCrtOutput)
            {
                // The CRT profile is resolved again on every acquisition, so the size used for a
                // new lease follows whatever ResolveCrtProfile returns at that moment.
                ZombieCamCrtResolutionDefinition crtProfile = ZombieCamResolutionSettings.ResolveCrtProfile(
                    crtResolutionProfiles,
                    crtFallbackWidth,
                    crtFallbackHeight);
                displayWidth = crtProfile.Width;
                displayHeight = crtProfile.Height;
            }

            // SetRuntimeFeedTexture is passed as a callback so the shared feed can update this
            // monitor's material. A null lease makes this method return false.
            sharedFeedLease = ZombieCamSharedFeedManager.Acquire(
                world,
                connectedDevicePosition,
                connectedDeviceType,
                deviceCameraTransform,
                displayWidth,
                displayHeight,
                isCrtOutput,
                SetRuntimeFeedTexture);
            return sharedFeedLease != null;
        }

        /// <summary>
        /// The texture is null whenever the method returns false. On success, it is the texture the
        /// lease hands back for the feed request.
        /// </summary>
        private bool TryActivateSharedFeed(out RenderTexture sharedRenderTexture)
        {
            sharedRenderTexture = null;
            return EnsureSharedFeedLease() && sharedFeedLease.TrySetFeedRequested(true, out sharedRenderTexture);
        }

        /// <summary>
        /// The returned texture is discarded here. Withdrawing the request also clears the
        /// material's texture, so no stale RenderTexture remains assigned.
        /// </summary>
        private void SetSharedFeedRequested(bool requested)
        {
            if (sharedFeedLease != null)
            {
                sharedFeedLease.TrySetFeedRequested(requested, out RenderTexture ignored);
            }

            if (!requested)
            {
                SetRuntimeFeedTexture(null);
            }
        }

        /// <summary>
        /// Can be called any number of times. The lease is released once and set to null, and the
        /// material texture is cleared in every case.
        /// </summary>
        private void ReleaseSharedFeed()
        {
            if (sharedFeedLease != null)
            {
                sharedFeedLease.Release();
                sharedFeedLease = null;
            }

            SetRuntimeFeedTexture(null);
        }

        /// <summary>
        /// Only a trigger tile entity for motion sensors and a ranged trap tile entity for turrets
        /// are accepted. Null, None or any other type returns false.
        /// </summary>
        private static bool IsExpectedDevice(TileEntityPowered deviceTileEntity, ZombieCamConnectedDeviceType deviceType)
        {
            if (deviceType == ZombieCamConnectedDeviceType.MotionSensor)
            {
                return deviceTileEntity is TileEntityPoweredTrigger;
            }

            if (deviceType == ZombieCamConnectedDeviceType.AutoTurret)
            {
                return deviceTileEntity is TileEntityPoweredRangedTrap;
            }

            return false;
        }

        /// <summary>
        /// Each Show method sets the wanted state and backlight and applies them immediately
        /// instead of waiting for LateUpdate. This one also retries building the no-signal clone
        /// first.
        /// </summary>
        private void ShowNoSignal()
        {
            desiredScreenState = ScreenState.NoSignal;
            TryCreateNoSignalMaterial();
            SetBacklight(false);
            ApplyScreenState();
        }

        private void ShowBlack()
        {
            desiredScreenState = ScreenState.Black;
            SetBacklight(false);
            ApplyScreenState();
        }

        private void ShowCameraFeed()
        {
            desiredScreenState = ScreenState.Feed;
            SetBacklight(true);
            ApplyScreenState();
        }

        /// <summary>
        /// Re-enables every screen renderer and its GameObject, then assigns the material for the
        /// wanted state. Renderers without a recorded original fall back to the primary original
        /// material. In Feed, a missing runtimeScreenMaterial leaves the current material in place.
        /// </summary>
        private void ApplyScreenState()
        {
            if (screenRenderers == null || screenRenderers.Length == 0)
            {
                return;
            }

            for (int rendererIndex = 0; rendererIndex < screenRenderers.Length; rendererIndex++)
            {
                Renderer currentRenderer = screenRenderers[rendererIndex];
                if (currentRenderer == null)
                {
                    continue;
                }

                // The renderer is forced on so the chosen material is visible even if the prefab
                // or another script hid the screen.
                if (!currentRenderer.gameObject.activeSelf)
                {
                    currentRenderer.gameObject.SetActive(true);
                }

                if (!currentRenderer.enabled)
                {
                    currentRenderer.enabled = true;
                }

                // Uses the renderer's own snapshot when one exists for this index. Otherwise it
                // falls back to the primary renderer's original material.
                Material originalMaterial = originalScreenMaterials != null && rendererIndex < originalScreenMaterials.Length
                    ? originalScreenMaterials[rendererIndex]
                    : originalScreenMaterial;

                Material desiredMaterial = null;
                switch (desiredScreenState)
                {
                    case ScreenState.NoSignal:
                        desiredMaterial = noSignalScreenMaterial != null ? noSignalScreenMaterial : originalMaterial;
                        break;

                    case ScreenState.Black:
                        desiredMaterial = blackScreenMaterial != null ? blackScreenMaterial : originalMaterial;
                        break;

                    case ScreenState.Feed:
                        desiredMaterial = runtimeScreenMaterial;
                        break;
                }

                // Reassert every frame so that other scripts cannot keep a different material.
                if (desiredMaterial != null && currentRenderer.sharedMaterial != desiredMaterial)
                {
                    currentRenderer.sharedMaterial = desiredMaterial;
                }
            }
        }

        /// <summary>
        /// Records the request so that the per-frame ApplyBacklightState keeps enforcing it.
        /// </summary>
        private void SetBacklight(bool enabled)
        {
            desiredBacklightEnabled = enabled;
            ApplyBacklightState();
        }

        /// <summary>
        /// There are three regimes. Compatibility mode keeps all prefab lights off. A laptop
        /// switches its main light between dimmed-on and fully off. Any other prefab turns the
        /// light on for the feed, keeps the object active with the light disabled for no-signal,
        /// and deactivates the whole object for black.
        /// </summary>
        private void ApplyBacklightState()
        {
            if (disablePrefabBacklight)
            {
                // Compatibility mode: all lights of the CRT prefab stay disabled. The source
                // prefab/bundle is never modified; saved states are restored on destroy.
                DisablePrefabLights();
                return;
            }

            if (mainLight == null)
            {
                return;
            }

            GameObject mainLightObject = mainLight.gameObject;

            if (useDimmedLaptopBacklight)
            {
                // Each property is written only when it differs, so the per-frame call causes no
                // redundant writes.
                if (desiredBacklightEnabled)
                {
                    if (!mainLightObject.activeSelf)
                    {
                        mainLightObject.SetActive(true);
                    }

                    // Computed from the intensity recorded at Initialize, never from the current
                    // value, so repeated frames do not dim it again and again.
                    float dimmedIntensity = originalMainLightIntensity * LaptopBacklightIntensityScale;
                    if (!Mathf.Approximately(mainLight.intensity, dimmedIntensity))
                    {
                        mainLight.intensity = dimmedIntensity;
                    }

                    if (!mainLight.enabled)
                    {
                        mainLight.enabled = true;
                    }
                }
                else
                {
                    if (mainLight.enabled)
                    {
                        mainLight.enabled = false;
                    }

                    if (mainLightObject.activeSelf)
                    {
                        mainLightObject.SetActive(false);
                    }
                }

                return;
            }

            // In this branch the intensity is never changed, so a non-laptop prefab shows the feed
            // at its original brightness.
            if (desiredBacklightEnabled)
            {
                if (!mainLightObject.activeSelf)
                {
                    mainLightObject.SetActive(true);
                }

                if (!mainLight.enabled)
                {
                    mainLight.enabled = true;
                }
            }
            else if (desiredScreenState == ScreenState.NoSignal)
            {
                // No signal: keep the light object active but the light component disabled.
                if (!mainLightObject.activeSelf)
                {
                    mainLightObject.SetActive(true);
                }

                if (mainLight.enabled)
                {
                    mainLight.enabled = false;
                }
            }
            else
            {
                // Black screen: switch the light off completely.
                if (mainLight.enabled)
                {
                    mainLight.enabled = false;
                }

                if (mainLightObject.activeSelf)
                {
                    mainLightObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Only runs for roots whose name contains "laptop" in any case, and it turns on the dimmed
        /// backlight mode. Controllers are matched by their runtime type name, including on
        /// inactive objects. Each match is recorded and disabled at once, so it cannot drive the
        /// light before the first LateUpdate.
        /// </summary>
        private void CaptureLaptopLightControllers(Transform root)
        {
            if (root == null || root.name.IndexOf("laptop", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            useDimmedLaptopBacklight = true;

            MonoBehaviour[] controllers = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int controllerIndex = 0; controllerIndex < controllers.Length; controllerIndex++)
            {
                MonoBehaviour controller = controllers[controllerIndex];
                if (controller == null)
                {
                    continue;
                }

                string controllerTypeName = controller.GetType().Name;
                if (string.Equals(controllerTypeName, "UpdateLightOnAllMaterials", StringComparison.Ordinal))
                {
                    laptopMaterialLightController = controller;
                    originalLaptopMaterialLightControllerEnabled = controller.enabled;
                    controller.enabled = false;
                }
                else if (string.Equals(controllerTypeName, "LightLOD", StringComparison.Ordinal))
                {
                    laptopLightLodController = controller;
                    originalLaptopLightLodControllerEnabled = controller.enabled;
                    controller.enabled = false;
                }
            }
        }

        /// <summary>
        /// Called every LateUpdate. It turns off only controllers that something has re-enabled.
        /// </summary>
        private void DisableLaptopLightControllers()
        {
            if (laptopMaterialLightController != null && laptopMaterialLightController.enabled)
            {
                laptopMaterialLightController.enabled = false;
            }

            if (laptopLightLodController != null && laptopLightLodController.enabled)
            {
                laptopLightLodController.enabled = false;
            }
        }

        /// <summary>
        /// Writes back the enabled flags recorded at capture and drops the references, so a second
        /// call does nothing.
        /// </summary>
        private void RestoreLaptopLightControllers()
        {
            if (laptopMaterialLightController != null)
            {
                laptopMaterialLightController.enabled = originalLaptopMaterialLightControllerEnabled;
                laptopMaterialLightController = null;
            }

            if (laptopLightLodController != null)
            {
                laptopLightLodController.enabled = originalLaptopLightLodControllerEnabled;
                laptopLightLodController = null;
            }
        }

        /// <summary>
        /// Captures only in compatibility mode. The search includes lights on inactive objects, and
        /// the snapshot is taken before DisablePrefabLights first runs.
        /// </summary>
        private void CapturePrefabLights(Transform root)
        {
            if (!disablePrefabBacklight || root == null)
            {
                return;
            }

            prefabLights = root.GetComponentsInChildren<Light>(true);
            originalPrefabLightEnabled = new bool[prefabLights.Length];

            for (int lightIndex = 0; lightIndex < prefabLights.Length; lightIndex++)
            {
                Light prefabLight = prefabLights[lightIndex];
                originalPrefabLightEnabled[lightIndex] = prefabLight != null && prefabLight.enabled;
            }
        }

        /// <summary>
        /// Does nothing outside compatibility mode or before capture. Lights that are already off
        /// are not touched.
        /// </summary>
        private void DisablePrefabLights()
        {
            if (!disablePrefabBacklight || prefabLights == null)
            {
                return;
            }

            for (int lightIndex = 0; lightIndex < prefabLights.Length; lightIndex++)
            {
                Light prefabLight = prefabLights[lightIndex];
                if (prefabLight != null && prefabLight.enabled)
                {
                    prefabLight.enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores each light by index, then drops both arrays. This makes any further
        /// DisablePrefabLights call a no-op.
        /// </summary>
        private void RestorePrefabLights()
        {
            if (prefabLights != null)
            {
                for (int lightIndex = 0; lightIndex < prefabLights.Length; lightIndex++)
                {
                    Light prefabLight = prefabLights[lightIndex];
                    if (prefabLight != null && originalPrefabLightEnabled != null && lightIndex < originalPrefabLightEnabled.Length)
                    {
                        prefabLight.enabled = originalPrefabLightEnabled[lightIndex];
                    }
                }
            }

            prefabLights = null;
            originalPrefabLightEnabled = null;
        }

        /// <summary>
        /// The snapshot is taken before the first SuppressPrefabAudio. Null entries keep default
        /// false values, which the restore skips anyway.
        /// </summary>
        private void CapturePrefabAudioSources(Transform root)
        {
            if (!mutePrefabAudio || root == null)
            {
                return;
            }

            prefabAudioSources = root.GetComponentsInChildren<AudioSource>(true);
            originalPrefabAudioEnabled = new bool[prefabAudioSources.Length];
            originalPrefabAudioMuted = new bool[prefabAudioSources.Length];

            for (int audioIndex = 0; audioIndex < prefabAudioSources.Length; audioIndex++)
            {
                AudioSource source = prefabAudioSources[audioIndex];
                if (source == null)
                {
                    continue;
                }

                originalPrefabAudioEnabled[audioIndex] = source.enabled;
                originalPrefabAudioMuted[audioIndex] = source.mute;
            }
        }

        /// <summary>
        /// Runs every LateUpdate, so a source that something restarted is stopped, muted and
        /// disabled again before the frame ends.
        /// </summary>
        private void SuppressPrefabAudio()
        {
            if (!mutePrefabAudio || prefabAudioSources == null)
            {
                return;
            }

            for (int audioIndex = 0; audioIndex < prefabAudioSources.Length; audioIndex++)
            {
                AudioSource source = prefabAudioSources[audioIndex];
                if (source == null)
                {
                    continue;
                }

                if (source.isPlaying)
                {
                    source.Stop();
                }

                if (!source.mute)
                {
                    source.mute = true;
                }

                if (source.enabled)
                {
                    source.enabled = false;
                }
            }
        }

        /// <summary>
        /// Writes back both the enabled and the mute flag per source. An index missing from either
        /// snapshot restores as false.
        /// </summary>
        private void RestorePrefabAudioSources()
        {
            if (prefabAudioSources != null)
            {
                for (int audioIndex = 0; audioIndex < prefabAudioSources.Length; audioIndex++)
                {
                    AudioSource source = prefabAudioSources[audioIndex];
                    if (source == null)
                    {
                        continue;
                    }

                    bool originallyEnabled = originalPrefabAudioEnabled != null && audioIndex < originalPrefabAudioEnabled.Length &&
                                             originalPrefabAudioEnabled[audioIndex];
                    bool originallyMuted = originalPrefabAudioMuted != null && audioIndex < originalPrefabAudioMuted.Length &&
                                           originalPrefabAudioMuted[audioIndex];
                    source.enabled = originallyEnabled;
                    source.mute = originallyMuted;
                }
            }

            prefabAudioSources = null;
            originalPrefabAudioEnabled = null;
            originalPrefabAudioMuted = null;
        }

        /// <summary>
        /// Only players whose soundName is "tvcrt_lp" are handled. All others are nulled in
        /// prefabAudioPlayers, which keeps that array index-aligned with both snapshot arrays while
        /// suppression and restore skip the unrelated players.
        /// </summary>
        private void CapturePrefabAudioPlayers(Transform root)
        {
            if (!mutePrefabAudio || root == null)
            {
                return;
            }

            AudioPlayer[] players = root.GetComponentsInChildren<AudioPlayer>(true);
            prefabAudioPlayers = players;
            originalPrefabAudioPlayerEnabled = new bool[players.Length];
            originalPrefabAudioPlayerPlayOnDemand = new bool[players.Length];

            for (int playerIndex = 0; playerIndex < players.Length; playerIndex++)
            {
                AudioPlayer player = players[playerIndex];
                if (player == null || !string.Equals(player.soundName, "tvcrt_lp", StringComparison.OrdinalIgnoreCase))
                {
                    // Leave unrelated players untouched.
                    prefabAudioPlayers[playerIndex] = null;
                    continue;
                }

                originalPrefabAudioPlayerEnabled[playerIndex] = player.enabled;
                originalPrefabAudioPlayerPlayOnDemand[playerIndex] = player.playOnDemand;
            }
        }

        /// <summary>
        /// Stops the current sound, clears the queued play and forces play-on-demand before
        /// disabling the component. This is repeated every frame.
        /// </summary>
        private void SuppressPrefabAudioPlayers()
        {
            if (!mutePrefabAudio || prefabAudioPlayers == null)
            {
                return;
            }

            for (int playerIndex = 0; playerIndex < prefabAudioPlayers.Length; playerIndex++)
            {
                AudioPlayer player = prefabAudioPlayers[playerIndex];
                if (player == null)
                {
                    continue;
                }

                // Stop the active sound and block both the component's update path and its
                // play queue. Never modify the source prefab.
                player.StopAudio();
                player.queuedForPlaying = false;
                player.playOnDemand = true;
                if (player.enabled)
                {
                    player.enabled = false;
                }
            }
        }

        /// <summary>
        /// Clears any queued play, then writes back the recorded enabled and playOnDemand values. A
        /// player missing from the snapshot restores as disabled with playOnDemand false.
        /// </summary>
        private void RestorePrefabAudioPlayers()
        {
            if (prefabAudioPlayers != null)
            {
                for (int playerIndex = 0; playerIndex < prefabAudioPlayers.Length; playerIndex++)
                {
                    AudioPlayer player = prefabAudioPlayers[playerIndex];
                    if (player == null)
                    {
                        continue;
                    }

                    bool originallyEnabled = originalPrefabAudioPlayerEnabled != null &&
                                             playerIndex < originalPrefabAudioPlayerEnabled.Length &&
                                             originalPrefabAudioPlayerEnabled[playerIndex];
                    bool originalPlayOnDemand = originalPrefabAudioPlayerPlayOnDemand != null &&
                                                playerIndex < originalPrefabAudioPlayerPlayOnDemand.Length &&
                                                originalPrefabAudioPlayerPlayOnDemand[playerIndex];
                    player.queuedForPlaying = false;
                    player.playOnDemand = true;
                    player.enabled = originallyEnabled;
                    player.playOnDemand = originalPlayOnDemand;
                }
            }

            prefabAudioPlayers = null;
            originalPrefabAudioPlayerEnabled = null;
            originalPrefabAudioPlayerPlayOnDemand = null;
        }

        /// <summary>
        /// An object named "MainLight" in any case wins. Otherwise a light is used only if it is
        /// the only one under the root, inactive objects included. Examples: MainLight and
        /// ChargeLight returns MainLight; one light named Backlight returns it; Backlight and
        /// ChargeLight returns null.
        /// </summary>
        private static Light FindMainLight(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            Light[] lights = root.GetComponentsInChildren<Light>(true);

            for (int lightIndex = 0; lightIndex < lights.Length; lightIndex++)
            {
                Light currentLight = lights[lightIndex];
                if (currentLight == null)
                {
                    continue;
                }

                if (string.Equals(currentLight.gameObject.name, "MainLight", StringComparison.OrdinalIgnoreCase))
                {
                    return currentLight;
                }
            }

            // Some TV variants do not expose the exact name. Use a light only if it is
            // unambiguous, so ChargeLight is never mistaken for the display backlight.
            Light singleLight = null;
            int lightCount = 0;

            for (int lightIndex = 0; lightIndex < lights.Length; lightIndex++)
            {
                Light currentLight = lights[lightIndex];
                if (currentLight == null)
                {
                    continue;
                }

                lightCount++;
                singleLight = currentLight;

                if (lightCount > 1)
                {
                    return null;
                }
            }

            return lightCount == 1 ? singleLight : null;
        }

        /// <summary>
        /// Runs even after a failed or skipped Initialize, so every step tolerates null state. The
        /// lease is released before materials are restored. The main light is activated, its
        /// intensity and enabled flag are written back, and then it is returned to its recorded
        /// active state. Screen, controllers, lights and audio follow in turn.
        /// </summary>
        private void OnDestroy()
        {
            ZombieCamLinkCache.ReleaseMonitor(world, blockPosition);
            initialized = false;
            hasCableConnection = false;
            connectedSourceAvailable = false;
            deviceWasActive = false;
            connectedDeviceType = ZombieCamConnectedDeviceType.None;
            turretFeedHoldUntil = 0f;
            useDimmedLaptopBacklight = false;
            connectedDeviceTileEntity = null;
            connectedTurretController = null;
            deviceCameraTransform = null;
            ReleaseSharedFeed();
            if (mainLight != null)
            {
                GameObject mainLightObject = mainLight.gameObject;

                if (!mainLightObject.activeSelf)
                {
                    mainLightObject.SetActive(true);
                }

                mainLight.intensity = originalMainLightIntensity;
                mainLight.enabled = originalMainLightEnabled;

                if (!originalMainLightActive)
                {
                    mainLightObject.SetActive(false);
                }

                mainLight = null;
            }
            RestoreScreenMaterial();
            RestoreLaptopLightControllers();
            RestorePrefabLights();
            RestorePrefabAudioSources();
            RestorePrefabAudioPlayers();

            world = null;
            screenRenderer = null;
            screenRenderers = null;
            originalScreenMaterials = null;
        }

        /// <summary>
        /// Puts each renderer's recorded material back, falling back to the primary renderer when
        /// no list exists. It then destroys the three materials created at runtime. The original
        /// materials are only reassigned, never destroyed.
        /// </summary>
        private void RestoreScreenMaterial()
        {
            if (screenRenderers != null)
            {
                for (int rendererIndex = 0; rendererIndex < screenRenderers.Length; rendererIndex++)
                {
                    Renderer currentRenderer = screenRenderers[rendererIndex];
                    Material originalMaterial = originalScreenMaterials != null && rendererIndex < originalScreenMaterials.Length
                        ? originalScreenMaterials[rendererIndex]
                        : null;

                    if (currentRenderer != null && originalMaterial != null)
                    {
                        currentRenderer.sharedMaterial = originalMaterial;
                    }
                }
            }
            else if (screenRenderer != null && originalScreenMaterial != null)
            {
                screenRenderer.sharedMaterial = originalScreenMaterial;
            }

            if (noSignalScreenMaterial != null)
            {
                Destroy(noSignalScreenMaterial);
                noSignalScreenMaterial = null;
            }

            if (blackScreenMaterial != null)
            {
                Destroy(blackScreenMaterial);
                blackScreenMaterial = null;
            }

            if (runtimeScreenMaterial != null)
            {
                Destroy(runtimeScreenMaterial);
                runtimeScreenMaterial = null;
            }

            originalScreenMaterial = null;
            originalScreenMaterials = null;
        }

        /// <summary>
        /// Collects sibling LOD screens of the primary renderer. Example: a primary named
        /// "Screen_LOD0" gives the prefix "Screen_LOD" (everything through "_LOD"), which matches
        /// "Screen_LOD1" and "Screen_LOD2" under the same parent when they carry the vanilla screen
        /// material. A name without "_LOD" yields just the primary.
        /// </summary>
        private static Renderer[] FindScreenRenderers(Transform root, Renderer primaryRenderer)
        {
            if (root == null || primaryRenderer == null)
            {
                return new Renderer[0];
            }

            // Vanilla TVCrt sometimes has several named LODs that all expose the same UV screen.
            // Replace only those exact peer screens; never the enclosure or unrelated renderers.
            string primaryName = primaryRenderer.gameObject.name;
            int lodSeparatorIndex = primaryName.IndexOf("_LOD", StringComparison.OrdinalIgnoreCase);
            if (lodSeparatorIndex < 0)
            {
                return new[] { primaryRenderer };
            }

            string lodPrefix = primaryName.Substring(0, lodSeparatorIndex + 4);
            Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
            // The first pass only counts matches, so the result array can be allocated at its
            // exact size for the second pass.
            int matchCount = 0;

            for (int rendererIndex = 0; rendererIndex < all.Length; rendererIndex++)
            {
                if (IsMatchingLodScreen(all[rendererIndex], primaryRenderer, lodPrefix))
                {
                    matchCount++;
                }
            }

            // With zero or one match only the primary is used. This also covers a primary whose
            // own material fails the vanilla check.
            if (matchCount <= 1)
            {
                return new[] { primaryRenderer };
            }

            Renderer[] screens = new Renderer[matchCount];
            int screenIndex = 0;
            for (int rendererIndex = 0; rendererIndex < all.Length; rendererIndex++)
            {
                Renderer candidate = all[rendererIndex];
                if (!IsMatchingLodScreen(candidate, primaryRenderer, lodPrefix))
                {
                    continue;
                }

                screens[screenIndex] = candidate;
                screenIndex++;
            }

            return screens;
        }

        /// <summary>
        /// A renderer matches when it shares the primary's parent, its name starts with the LOD
        /// prefix, and its material is a vanilla screen material.
        /// </summary>
        private static bool IsMatchingLodScreen(Renderer renderer, Renderer primaryRenderer, string lodPrefix)
        {
            if (renderer == null || primaryRenderer == null || string.IsNullOrEmpty(lodPrefix))
            {
                return false;
            }

            if (renderer.transform.parent != primaryRenderer.transform.parent)
            {
                return false;
            }

            if (!renderer.gameObject.name.StartsWith(lodPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return IsVanillaTvScreenMaterial(renderer.sharedMaterial);
        }

        /// <summary>
        /// Tries four passes in falling priority, each over all renderers including inactive ones.
        /// The exact name "ScreenLargeWall" comes first, then a name containing "Screen" with a
        /// vanilla screen material, then a name containing "Screen" with a texture-capable
        /// material, and last any renderer with a vanilla screen material. Within a pass, the first
        /// match in hierarchy order wins.
        /// </summary>
        private static Renderer FindScreenRenderer(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            // Prefer the exact renderer object name used by the TV variants.
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer currentRenderer = renderers[rendererIndex];
                if (currentRenderer == null)
                {
                    continue;
                }

                if (string.Equals(currentRenderer.gameObject.name, "ScreenLargeWall", StringComparison.OrdinalIgnoreCase))
                {
                    return currentRenderer;
                }
            }

            // Next try renderers named "Screen" that carry the vanilla screen material.
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer currentRenderer = renderers[rendererIndex];
                if (currentRenderer == null)
                {
                    continue;
                }

                if (currentRenderer.gameObject.name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (IsVanillaTvScreenMaterial(currentRenderer.sharedMaterial))
                {
                    return currentRenderer;
                }
            }

            // Fallback to a renderer with a texture-capable material.
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer currentRenderer = renderers[rendererIndex];
                if (currentRenderer == null)
                {
                    continue;
                }

                if (currentRenderer.gameObject.name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Material material = currentRenderer.sharedMaterial;
                if (material == null)
                {
                    continue;
                }

                // A material counts as texture-capable when it has either a _MainTex or an _Albedo
                // property.
                if (material.HasProperty("_MainTex") || material.HasProperty("_Albedo"))
                {
                    return currentRenderer;
                }
            }

            // Last resort: any renderer that carries the vanilla screen material.
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer currentRenderer = renderers[rendererIndex];
                if (currentRenderer == null)
                {
                    continue;
                }

                if (IsVanillaTvScreenMaterial(currentRenderer.sharedMaterial))
                {
                    return currentRenderer;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts either the GameScreenFlicker shader or a material name containing
        /// "ScreenFlicker" in any case, so renamed instances and variants on other shaders both
        /// qualify.
        /// </summary>
        private static bool IsVanillaTvScreenMaterial(Material material)
        {
            if (material == null)
            {
                return false;
            }

            if (material.shader != null &&
                string.Equals(material.shader.name, "GameScreenFlicker", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrEmpty(material.name) &&
                   material.name.IndexOf("ScreenFlicker", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
