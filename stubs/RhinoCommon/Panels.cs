// Stand-in for the Rhino host: dockable panels. A registered per-document panel is created for the
// active document when it is opened, with its serial-number constructor where it has one.
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType
{
    PerDoc = 0,
    System = 1,
}

public enum ShowPanelReason
{
    Show = 0,
}

public interface IPanel
{
    void PanelShown(uint documentSerialNumber, ShowPanelReason reason);

    void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);

    void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
}

public static class Panels
{
    private static readonly Dictionary<Guid, (Type Type, string Caption, System.Drawing.Icon Icon)> Registered = new();
    private static readonly Dictionary<(Guid PanelId, uint DocumentSerialNumber), object> Open = new();

    public static IReadOnlyCollection<Guid> RegisteredPanelIds => Registered.Keys;

    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon, PanelType panelStyle)
        => Registered[panelType.GUID] = (panelType, caption, icon);

    /// <summary>Creates the panel for the active document and shows it (PanelShown); an open panel stays as it is.</summary>
    public static void OpenPanel(Guid panelId)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null || !Registered.TryGetValue(panelId, out var registration) || Open.ContainsKey((panelId, doc.RuntimeSerialNumber)))
        {
            return;
        }

        var panel = registration.Type.GetConstructor(new[] { typeof(uint) }) is { } constructor
            ? constructor.Invoke(new object[] { doc.RuntimeSerialNumber })
            : Activator.CreateInstance(registration.Type)!;
        Open[(panelId, doc.RuntimeSerialNumber)] = panel;
        (panel as Eto.Forms.Control)?.AttachNative();
        (panel as IPanel)?.PanelShown(doc.RuntimeSerialNumber, ShowPanelReason.Show);
    }

    public static object? GetPanel(Guid panelId, RhinoDoc doc) => Open.GetValueOrDefault((panelId, doc.RuntimeSerialNumber));

    internal static void CloseAll()
    {
        foreach (var ((_, serialNumber), panel) in Open)
        {
            (panel as IPanel)?.PanelClosing(serialNumber, true);
        }

        Open.Clear();
        Registered.Clear();
    }
}
