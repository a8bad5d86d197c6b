/*
 * Stand-in for the game's window manager and XUi controllers. Window groups are found by name and
 * opened and closed through the window manager, which calls the group controller's OnOpen and
 * OnClose. The power-trigger and ranged-trap window groups hold the tile entity that they show,
 * and their OnClose asks LockManager.UnlockRequestLocal to unlock it, as the game's own windows do.
 * Nothing is drawn: the host reads a controller's GetBindingValue and its view's IsVisible, and
 * presses a button with Pressed. XUiFromXml builds the window groups of a mod's XUi/xui.xml from
 * the windows in its XUi/windows.xml; a controller that the stand-in does not have becomes a plain
 * XUiController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

public class GUIWindow
{
    public string Id;
}

public class XUiWindowGroup : GUIWindow
{
    public XUiController Controller;
}

public class GUIWindowManager
{
    private readonly Dictionary<string, GUIWindow> windows = new Dictionary<string, GUIWindow>();
    private readonly HashSet<string> openWindows = new HashSet<string>();

    public void Add(GUIWindow window)
    {
        windows[window.Id] = window;
    }

    public GUIWindow GetWindow(string name)
    {
        GUIWindow window;
        return windows.TryGetValue(name, out window) ? window : null;
    }

    public bool IsWindowOpen(string name)
    {
        return openWindows.Contains(name);
    }

    public void Open(string name, bool modal)
    {
        XUiWindowGroup group = GetWindow(name) as XUiWindowGroup;
        if (group != null && openWindows.Add(name))
            group.Controller.OnOpen();
    }

    public void Close(string name)
    {
        XUiWindowGroup group = GetWindow(name) as XUiWindowGroup;
        if (group != null && openWindows.Remove(name))
            group.Controller.OnClose();
    }
}

public delegate void XUiEvent_OnPressEventHandler(XUiController sender, int mouseButton);

public class XUiView
{
    public string ID;
    public bool IsVisible { get; set; } = true;
}

public class XUiController
{
    public readonly List<XUiController> Children = new List<XUiController>();
    public XUiView ViewComponent = new XUiView();

    public event XUiEvent_OnPressEventHandler OnPress;

    public virtual void Init()
    {
        foreach (XUiController child in Children)
            child.Init();
    }

    public virtual void OnOpen()
    {
        foreach (XUiController child in Children)
            child.OnOpen();
    }

    public virtual void OnClose()
    {
        foreach (XUiController child in Children)
            child.OnClose();
    }

    public void Pressed(int mouseButton)
    {
        if (OnPress != null)
            OnPress(this, mouseButton);
    }

    public XUiController GetChildById(string id)
    {
        foreach (XUiController child in Children)
        {
            XUiController found = child.ViewComponent.ID == id ? child : child.GetChildById(id);
            if (found != null)
                return found;
        }
        return null;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiController child in Children)
        {
            T found = child as T ?? child.GetChildByType<T>();
            if (found != null)
                return found;
        }
        return null;
    }

    public virtual bool GetBindingValue(ref string value, string bindingName)
    {
        return false;
    }

    /// <summary>
    /// The stand-in draws no views, so there is nothing to refresh; the host reads the bindings.
    /// </summary>
    public void RefreshBindings(bool forceAll = false)
    {
    }
}

public class XUiC_CameraWindow : XUiController
{
}

public class XUiC_PowerTriggerWindowGroup : XUiController
{
    private XUiC_CameraWindow cameraWindowPreview;

    public TileEntityPoweredTrigger TileEntity { get; set; }

    public override void Init()
    {
        base.Init();
        cameraWindowPreview = GetChildByType<XUiC_CameraWindow>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        base.OnClose();
        LockManager.UnlockRequestLocal(TileEntity);
    }
}

public class XUiC_PowerRangedTrapWindowGroup : XUiController
{
    public TileEntityPoweredRangedTrap TileEntity { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        base.OnClose();
        LockManager.UnlockRequestLocal(TileEntity);
    }
}

public static class LockManager
{
    /// <summary>
    /// Every unlock request that ran, in order.
    /// </summary>
    public static readonly List<TileEntity> UnlockRequests = new List<TileEntity>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UnlockRequestLocal(TileEntity tileEntity)
    {
        UnlockRequests.Add(tileEntity);
    }
}

public static class XUiFromXml
{
    public static void Load(string configFolder, GUIWindowManager windowManager)
    {
        Dictionary<string, XElement> windows = XDocument.Load(Path.Combine(configFolder, "XUi", "windows.xml"))
            .Descendants("window").ToDictionary(window => (string)window.Attribute("name"));
        foreach (XElement groupElement in XDocument.Load(Path.Combine(configFolder, "XUi", "xui.xml")).Descendants("window_group"))
        {
            XUiController groupController = CreateController((string)groupElement.Attribute("controller"));
            groupController.ViewComponent.ID = (string)groupElement.Attribute("name");
            foreach (XElement windowReference in groupElement.Elements("window"))
                Build(windows[(string)windowReference.Attribute("name")], groupController);
            groupController.Init();
            windowManager.Add(new XUiWindowGroup { Id = groupController.ViewComponent.ID, Controller = groupController });
        }
    }

    private static void Build(XElement element, XUiController parent)
    {
        XUiController controller = CreateController((string)element.Attribute("controller"));
        controller.ViewComponent.ID = (string)element.Attribute("id") ?? (string)element.Attribute("name");
        parent.Children.Add(controller);
        foreach (XElement child in element.Elements())
            Build(child, controller);
    }

    private static XUiController CreateController(string name)
    {
        Type type = null;
        if (!string.IsNullOrEmpty(name))
        {
            type = name.Contains(",") ? Type.GetType(name, true) : AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("XUiC_" + name)).FirstOrDefault(found => found != null);
        }
        return type != null ? (XUiController)Activator.CreateInstance(type, true) : new XUiController();
    }
}
