/*
 * Stand-in for the game's blocks: a block class with its properties from blocks.xml, the hooks
 * that the game calls (Init once the properties are read, OnBlockEntityTransformAfterActivated
 * when the block's model is shown, the activation commands), and Block.LoadBlocks, which reads a
 * mod's Config/blocks.xml. The "Class" property names the block class as "Namespace.Name, Assembly",
 * and the class is Namespace.BlockName, as the game prefixes block class names with "Block".
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public bool Contains(string name)
    {
        return Values.ContainsKey(name);
    }

    public string GetString(string name)
    {
        string value;
        return Values.TryGetValue(name, out value) ? value : string.Empty;
    }

    public void ParseBool(string name, ref bool value)
    {
        bool parsed;
        if (bool.TryParse(GetString(name), out parsed))
            value = parsed;
    }
}

public struct BlockValue
{
}

public class BlockEntityData
{
    public Transform transform;
}

public struct BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;

    public BlockActivationCommand(string text, string icon, bool enabled)
    {
        this.text = text;
        this.icon = icon;
        this.enabled = enabled;
    }
}

public class Block
{
    public DynamicProperties Properties = new DynamicProperties();

    public virtual void Init()
    {
    }

    public virtual void OnBlockEntityTransformAfterActivated(WorldBase world, Vector3i blockPos, int cIdx, BlockValue blockValue, BlockEntityData ebcd)
    {
    }

    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue blockValue, int clrIdx, Vector3i blockPos, EntityAlive entityFocusing)
    {
        return new BlockActivationCommand[0];
    }

    public virtual bool OnBlockActivated(string commandName, WorldBase world, int cIdx, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player)
    {
        return false;
    }

    public static Dictionary<string, Block> LoadBlocks(string blocksXmlPath)
    {
        Dictionary<string, Block> blocks = new Dictionary<string, Block>();
        foreach (XElement element in XDocument.Load(blocksXmlPath).Descendants("block"))
        {
            DynamicProperties properties = new DynamicProperties();
            foreach (XElement property in element.Elements("property"))
                properties.Values[(string)property.Attribute("name")] = (string)property.Attribute("value");
            Block block = properties.Contains("Class") ? CreateBlock(properties.GetString("Class")) : new Block();
            block.Properties = properties;
            block.Init();
            blocks[(string)element.Attribute("name")] = block;
        }
        return blocks;
    }

    private static Block CreateBlock(string className)
    {
        string[] parts = className.Split(',');
        string typeName = parts[0].Trim();
        int nameStart = typeName.LastIndexOf('.') + 1;
        typeName = typeName.Substring(0, nameStart) + "Block" + typeName.Substring(nameStart);
        return (Block)Activator.CreateInstance(Type.GetType(parts.Length > 1 ? typeName + "," + parts[1] : typeName, true));
    }
}

public class BlockPowered : Block
{
}
