/*
 * Plays the game's part for ZombieCam, and no more: loads the mod (finds its IModApi class and
 * calls InitMod) and its Config/, builds a world with a motion sensor wired above a TV block from
 * Config/blocks.xml, spawns both models as the game would, steps frames while the sensor triggers
 * and idles, and prints what the screen shows at each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

string modFolder = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(modFolder, "ModInfo.xml")))
    modFolder = Path.GetDirectoryName(modFolder.TrimEnd(Path.DirectorySeparatorChar));
GameIO.DeviceLocalUserGameDataDir = Path.Combine(Path.GetTempPath(), "ZombieCamExample");

// The game loads the mod's assembly and calls its IModApi class, then reads the mod's Config/.
Type modApi = Assembly.Load("ZombieCam").GetTypes().First(type => typeof(IModApi).IsAssignableFrom(type));
((IModApi)Activator.CreateInstance(modApi)).InitMod(new Mod());
Localization.LoadFile(Path.Combine(modFolder, "Config", "Localization.txt"));
Dictionary<string, Block> blocks = Block.LoadBlocks(Path.Combine(modFolder, "Config", "blocks.xml"));

// The game's screen shader and its loaded no-signal material.
Shader screenShader = new Shader("GameScreenFlicker", "_MainTex", "_EmissionColor");
Material noSignal = new Material(screenShader) { name = "ScreenFlickerNoSignalBlue" };
noSignal.SetColor("_EmissionColor", new Color(0.2f, 0.4f, 1f, 1f));

World world = new World();
Vector3i sensorPosition = new Vector3i(0, 2, 0);
Vector3i tvPosition = new Vector3i(0, 1, 0);

GameObject sensorModel = new GameObject("motionSensor");
GameObject panel = new GameObject("panel");
panel.transform.SetParent(sensorModel.transform);
panel.AddComponent<MotionSensorController>();
new GameObject("camera").transform.SetParent(panel.transform);
PowerTrigger sensorItem = new PowerTrigger { Position = sensorPosition, IsPowered = true };
TileEntityPoweredTrigger sensor = new TileEntityPoweredTrigger { PowerItem = sensorItem, BlockTransform = sensorModel.transform };
sensorItem.TileEntity = sensor;
world.TileEntities[sensorPosition] = sensor;

GameObject tvModel = new GameObject("tvLargeWall");
GameObject screenObject = new GameObject("ScreenLargeWall");
screenObject.transform.SetParent(tvModel.transform);
Renderer screen = screenObject.AddComponent<Renderer>();
screen.sharedMaterial = new Material(screenShader) { name = "ScreenFlicker" };
PowerItem tvItem = new PowerItem { Position = tvPosition };
TileEntityPowered tv = new TileEntityPowered { PowerItem = tvItem, BlockTransform = tvModel.transform };
tvItem.TileEntity = tv;
world.TileEntities[tvPosition] = tv;
blocks["zombiecamTV"].OnBlockEntityTransformAfterActivated(world, tvPosition, 0, default(BlockValue), new BlockEntityData { transform = tvModel.transform });
Show("TV placed, no cable");

tvItem.Parent = sensorItem;
sensorItem.Children.Add(tvItem);
sensor.IsTriggered = true;
tv.IsPowered = true;
Show("wired below the sensor, sensor triggers");

sensor.IsTriggered = false;
tv.IsPowered = false;
Show("sensor idles");

void Show(string step)
{
    for (int frame = 0; frame < 8; frame++)
        Frame.Step(0.25f);
    Material material = screen.sharedMaterial;
    Texture feed = material.mainTexture;
    string shown = material.name.StartsWith("ZombieCam_NoSignal") ? "no-signal"
        : material.name.StartsWith("ZombieCam_Black") ? "black"
        : material.name.StartsWith("ZombieCam_Screen") && feed != null ? "feed " + feed.width + "x" + feed.height + ", " + feed.updateCount + " frames rendered"
        : "the model's own material";
    Console.WriteLine(step.PadRight(44) + "screen: " + shown);
}
