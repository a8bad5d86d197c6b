/*
 * Plays the game for the tests: starts the mod once through its IModApi class, with the game data
 * folder in a temporary directory, loads its Config/, and builds worlds, wiring and block models
 * with the stand-ins, then steps frames. A new world unloads every object of the old one, as the
 * game's scene change does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;
using ZombieCam;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZombieCam.Tests
{
    /// <summary>
    /// Bundles what a test needs about one placed screen: its block position, its tile entity, its
    /// model and the first renderer found under that model, inactive objects included.
    /// </summary>
    internal sealed class Screen
    {
        public Vector3i Position;
        public TileEntityPowered TileEntity;
        public GameObject Model;
        public Renderer Renderer;

        public Texture Texture
        {
            get { return Renderer.sharedMaterial.mainTexture; }
        }

        /// <summary>
        /// The prefixes are tried in order, so a "ZombieCam_NoSignal" material is never taken for
        /// anything else. A "ZombieCam_Screen" material with no main texture falls through to
        /// "original", as do names such as the model's own "ScreenFlicker".
        /// </summary>
        public string Shows
        {
            get
            {
                string material = Renderer.sharedMaterial.name;
                return material.StartsWith("ZombieCam_NoSignal") ? "no-signal"
                    : material.StartsWith("ZombieCam_Black") ? "black"
                    : material.StartsWith("ZombieCam_Screen") && Texture != null ? "feed"
                    : "original";
            }
        }
    }

    /// <summary>
    /// The static constructor runs once per test process, so every test shares one mod start, one
    /// settings folder and one block table; the assembly attribute above turns off parallel tests
    /// so that they never step frames or swap worlds at the same time.
    /// </summary>
    internal static class Game
    {
        public static readonly string ModFolder;
        /// <summary>
        /// The new Guid gives each run its own folder, so settings written by an earlier run are
        /// never read.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "ZombieCamTests-" + Guid.NewGuid().ToString("N"));
        public static readonly Dictionary<string, Block> Blocks;
        /// <summary>
        /// A material on this shader reports HasProperty false for "_Color" and "_Mode", unlike the
        /// Standard shader.
        /// </summary>
        public static readonly Shader ScreenShader = new Shader("GameScreenFlicker", "_MainTex", "_EmissionColor");

        static Game()
        {
            // Walks up from the test output folder until one holds ModInfo.xml. TrimEnd makes
            // GetDirectoryName return the parent and not the same folder without its trailing
            // separator. If no ancestor holds the file, GetDirectoryName ends at null and
            // Path.Combine throws.
            ModFolder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(ModFolder, "ModInfo.xml")))
                ModFolder = Path.GetDirectoryName(ModFolder.TrimEnd(Path.DirectorySeparatorChar));
            // Set before InitMod so that whatever the mod writes under the game data folder lands
            // in the temporary one.
            GameIO.DeviceLocalUserGameDataDir = DataFolder;
            // First throws if the mod assembly has no IModApi type.
            Type modApi = typeof(ZombieCamMod).Assembly.GetTypes().First(type => typeof(IModApi).IsAssignableFrom(type));
            ((IModApi)Activator.CreateInstance(modApi)).InitMod(new Mod());
            // Read after InitMod, so it holds the file as the mod left it at start; this throws if
            // the mod wrote no settings file.
            SettingsAtStart = File.ReadAllText(SettingsFile);
            Localization.LoadFile(Path.Combine(ModFolder, "Config", "Localization.txt"));
            Blocks = Block.LoadBlocks(Path.Combine(ModFolder, "Config", "blocks.xml"));
            // The game's own no-signal material, loaded with its assets.
            new Material(ScreenShader) { name = "ScreenFlickerNoSignalBlue" }.SetColor("_EmissionColor", new Color(0.2f, 0.4f, 1f, 1f));
        }

        public static string SettingsFile
        {
            get { return Path.Combine(DataFolder, "ZombieCam", "settings.xml"); }
        }

        /// <summary>
        /// settings.xml as the start left it, before any test changed a setting.
        /// </summary>
        public static readonly string SettingsAtStart;

        /// <summary>
        /// Loads another copy of the mod and loads its settings from the game data folder given,
        /// as a fresh start does. Its patches are not applied again: Harmony tells two copies of
        /// one assembly apart by module id only, so a second copy's patches would stand in for
        /// the first's.
        /// </summary>
        public static Assembly LoadSettingsInFreshCopy(string dataFolder)
        {
            // The data folder is switched only while the copy initializes and is then set back, so
            // later tests again use DataFolder. The uniquely named load context gives the copy its
            // own static state, apart from the first copy's.
            GameIO.DeviceLocalUserGameDataDir = dataFolder;
            Assembly copy = new AssemblyLoadContext("fresh" + Guid.NewGuid()).LoadFromAssemblyPath(typeof(ZombieCamMod).Assembly.Location);
            copy.GetType("ZombieCam.ZombieCamResolutionSettings").GetMethod("InitializeClient").Invoke(null, null);
            GameIO.DeviceLocalUserGameDataDir = DataFolder;
            return copy;
        }

        /// <summary>
        /// Only root objects are destroyed, since Destroy takes components and children with them.
        /// A child listed after its root still points at the destroyed parent, which compares equal
        /// to null, so Destroy is called on it again and returns at once because the child already
        /// counts as null.
        /// </summary>
        public static World NewWorld(bool remote = false)
        {
            foreach (GameObject gameObject in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (gameObject.transform.parent == null)
                    UnityEngine.Object.Destroy(gameObject);
            }
            // Resets the resolution settings, so one test's changes do not reach the next world.
            ZombieCamResolutionSettings.Apply(ZombieCamResolutionProfile.Default);
            ZombieCamResolutionSettings.ApplyCrt(new ZombieCamCrtResolutionDefinition(384, 216));
            return new World { Remote = remote };
        }

        /// <summary>
        /// The tile entity is put into the world before the block's activation hook runs, so it is
        /// in place at that position by then. The power item and tile entity point at each other.
        /// </summary>
        public static Screen PlaceScreen(World world, Vector3i position, string blockName = "zombiecamTV", GameObject model = null)
        {
            model = model ?? TvModel("tvLargeWall");
            PowerItem powerItem = new PowerItem { Position = position };
            Screen screen = new Screen
            {
                Position = position,
                TileEntity = new TileEntityPowered { PowerItem = powerItem, BlockTransform = model.transform },
                Model = model,
                Renderer = model.transform.GetComponentInChildren<Renderer>(true)
            };
            powerItem.TileEntity = screen.TileEntity;
            world.TileEntities[position] = screen.TileEntity;
            Blocks[blockName].OnBlockEntityTransformAfterActivated(world, position, 0, default(BlockValue), new BlockEntityData { transform = model.transform });
            return screen;
        }

        /// <summary>
        /// A screen at (0, 1, 0) wired below a new motion sensor at (0, 2, 0).
        /// </summary>
        public static Screen PlaceBelowSensor(World world, out TileEntityPoweredTrigger sensor, string blockName = "zombiecamTV", GameObject model = null)
        {
            // The sensor is placed before the screen, and the two are wired only after both exist.
            sensor = PlaceSensor(world, new Vector3i(0, 2, 0));
            Screen screen = PlaceScreen(world, new Vector3i(0, 1, 0), blockName, model);
            Wire(sensor, screen.TileEntity);
            return screen;
        }

        /// <summary>
        /// Builds a root with a "ScreenLargeWall" child that renders the plain "ScreenFlicker"
        /// material, so Shows gives "original" until the mod swaps it, and a "MainLight" child at
        /// intensity 2.
        /// </summary>
        public static GameObject TvModel(string rootName)
        {
            GameObject root = new GameObject(rootName);
            Child(root, "ScreenLargeWall").AddComponent<Renderer>().sharedMaterial = new Material(ScreenShader) { name = "ScreenFlicker" };
            Child(root, "MainLight").AddComponent<Light>().intensity = 2f;
            return root;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>
        /// Hierarchy motionSensor &gt; panel (with the MotionSensorController) &gt; camera. The
        /// trigger starts powered, and nothing is wired to it here.
        /// </summary>
        public static TileEntityPoweredTrigger PlaceSensor(World world, Vector3i position)
        {
            GameObject model = new GameObject("motionSensor");
            GameObject panel = Child(model, "panel");
            panel.AddComponent<MotionSensorController>();
            Child(panel, "camera");
            PowerTrigger powerItem = new PowerTrigger { Position = position, IsPowered = true };
            TileEntityPoweredTrigger sensor = new TileEntityPoweredTrigger { PowerItem = powerItem, BlockTransform = model.transform };
            powerItem.TileEntity = sensor;
            world.TileEntities[position] = sensor;
            return sensor;
        }

        /// <summary>
        /// The controller sits on the root and starts on; its fire controller sits on the "fire"
        /// child. The turret's power item starts powered.
        /// </summary>
        public static AutoTurretController PlaceTurret(World world, Vector3i position, out TileEntityPoweredRangedTrap turret)
        {
            GameObject model = new GameObject("autoTurret");
            AutoTurretController controller = model.AddComponent<AutoTurretController>();
            controller.IsOn = true;
            controller.FireController = Child(model, "fire").AddComponent<AutoTurretFireController>();
            Child(model, "camera");
            PowerItem powerItem = new PowerItem { Position = position, IsPowered = true };
            turret = new TileEntityPoweredRangedTrap { PowerItem = powerItem, BlockTransform = model.transform };
            powerItem.TileEntity = turret;
            world.TileEntities[position] = turret;
            return controller;
        }

        /// <summary>
        /// Links both ways; wiring the same pair twice adds the child to Children twice.
        /// </summary>
        public static void Wire(TileEntityPowered parent, TileEntityPowered child)
        {
            child.PowerItem.Parent = parent.PowerItem;
            parent.PowerItem.Children.Add(child.PowerItem);
        }

        /// <summary>
        /// Steps quarter-second frames; the screens check their cable once a second.
        /// </summary>
        public static void Step(float seconds)
        {
            // Runs whole quarter-second frames until the total reaches seconds. For 1 second it
            // runs frames at elapsed 0, 0.25, 0.5 and 0.75, four frames; for 0.1 it still runs one
            // 0.25 frame; for 0 it runs none.
            for (float elapsed = 0f; elapsed < seconds; elapsed += 0.25f)
                Frame.Step(0.25f);
        }

        /// <summary>
        /// Each call loads the mod's XUi windows from Config into a new window manager, so players
        /// share no UI state.
        /// </summary>
        public static EntityPlayerLocal NewPlayer()
        {
            GUIWindowManager windowManager = new GUIWindowManager();
            XUiFromXml.Load(Path.Combine(ModFolder, "Config"), windowManager);
            return new EntityPlayerLocal { PlayerUI = new LocalPlayerUI { windowManager = windowManager } };
        }

        /// <summary>
        /// Returns whatever the block's OnBlockActivated returns for the command, calling it with
        /// cluster index 0 and a default BlockValue.
        /// </summary>
        public static bool Activate(World world, Screen screen, string command, EntityPlayerLocal player, string blockName = "zombiecamTV")
        {
            return Blocks[blockName].OnBlockActivated(command, world, 0, screen.Position, default(BlockValue), player);
        }
    }
}
