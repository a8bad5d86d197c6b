/*
 * Stand-in for the game's services that the mod calls: GameManager (dedicated-server flag and the
 * player's tooltip), GameIO (the local game data folder, which the host sets), Log (to the
 * console) and Localization (the "english" column of a Localization.txt that the host loads).
 */
using System;
using System.Collections.Generic;
using System.IO;

public class GameManager
{
    public static bool IsDedicatedServer { get; set; }

    public static void ShowTooltip(EntityPlayerLocal player, string text)
    {
        player.LastTooltip = text;
    }
}

public static class GameIO
{
    public static string DeviceLocalUserGameDataDir = Path.Combine(AppContext.BaseDirectory, "UserData");

    public static string GetDeviceLocalUserGameDataDir()
    {
        return DeviceLocalUserGameDataDir;
    }
}

public static class Log
{
    public static void Out(string text)
    {
        Console.WriteLine("INF " + text);
    }

    public static void Warning(string text)
    {
        Console.WriteLine("WRN " + text);
    }
}

public static class Localization
{
    private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

    /// <summary>
    /// Like the game, an unknown key comes back as the key itself.
    /// </summary>
    public static string Get(string key, bool caseInsensitive = false)
    {
        string text;
        return key != null && Texts.TryGetValue(key, out text) ? text : key;
    }

    public static void LoadFile(string path)
    {
        string[] lines = File.ReadAllLines(path);
        int column = Array.FindIndex(lines[0].Split(','), name => string.Equals(name.Trim(), "english", StringComparison.OrdinalIgnoreCase));
        for (int index = 1; index < lines.Length; index++)
        {
            string[] fields = lines[index].Split(',');
            if (fields.Length > column)
                Texts[fields[0].Trim()] = fields[column].Trim();
        }
    }
}

public class EntityAlive
{
}

public class EntityPlayerLocal : EntityAlive
{
    public LocalPlayerUI PlayerUI { get; set; }

    /// <summary>
    /// The last text that GameManager.ShowTooltip showed this player.
    /// </summary>
    public string LastTooltip;
}

public class LocalPlayerUI
{
    public GUIWindowManager windowManager;
}

public interface IModApi
{
    void InitMod(Mod modInstance);
}

public class Mod
{
}
