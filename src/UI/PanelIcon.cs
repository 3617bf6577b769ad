/*
 * Loads the panel's embedded icon once and caches it, and falls back to the system application
 * icon when the resource is missing.
 */
using System.Drawing;
using System.IO;

namespace RhinoGit.UI;

internal static class PanelIcon
{
    private const string ResourceName =
        "RhinoGit.UI.Resources.RhinoGitPanel.ico";

    private static Icon? _cachedIcon;

    public static Icon Get()
    {
        if (_cachedIcon is not null)
        {
            return _cachedIcon;
        }

        using Stream? stream = typeof(PanelIcon)
            .Assembly
            .GetManifestResourceStream(ResourceName);

        // The fallback is not cached, so every later call looks up the resource again.
        if (stream is null)
        {
            return SystemIcons.Application;
        }

        _cachedIcon = new Icon(stream);
        return _cachedIcon;
    }
}
