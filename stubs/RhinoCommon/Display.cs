// Stand-in for the Rhino host: display conduits and the pipeline. There is no renderer: each draw call
// becomes one line of the viewport's text screen (ViewTable.Screen).
using System.Drawing;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum PointStyle
{
    Simple = 1,
}

public class DisplayMaterial(Color diffuse)
{
    public Color Diffuse { get; set; } = diffuse;

    public double Transparency { get; set; }

    public Color Emission { get; set; }
}

public abstract class DisplayConduit
{
    private static readonly List<DisplayConduit> EnabledConduits = new();

    public bool Enabled
    {
        get => EnabledConduits.Contains(this);
        set
        {
            EnabledConduits.Remove(this);
            if (value)
            {
                EnabledConduits.Add(this);
            }
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
    }

    protected virtual void ObjectCulling(CullObjectEventArgs e)
    {
    }

    protected virtual void PostDrawObjects(DrawEventArgs e)
    {
    }

    /// <summary>Runs every enabled conduit over the objects and returns the frame as text.</summary>
    internal static string DrawFrame(IEnumerable<RhinoObject> objects)
    {
        var lines = new List<string>();
        var pipeline = new DisplayPipeline(lines);
        foreach (var conduit in EnabledConduits.ToList())
        {
            var bounds = new CalculateBoundingBoxEventArgs();
            conduit.CalculateBoundingBox(bounds);
            foreach (var obj in objects)
            {
                var cull = new CullObjectEventArgs(obj);
                conduit.ObjectCulling(cull);
                if (cull.CullObject)
                {
                    // A culled object only adds this line, since nothing is drawn here; Rhino
                    // instead leaves a culled object out of the frame.
                    lines.Add($"cull {obj.Id} {obj.ObjectType}");
                }
            }

            conduit.PostDrawObjects(new DrawEventArgs(pipeline));
        }

        return string.Join(System.Environment.NewLine, lines);
    }
}

/// <summary>There is no camera to fit to the box, so it is not kept.</summary>
public class CalculateBoundingBoxEventArgs : EventArgs
{
    public void IncludeBoundingBox(BoundingBox box)
    {
    }
}

public class CullObjectEventArgs(RhinoObject rhinoObject) : EventArgs
{
    public RhinoObject RhinoObject { get; } = rhinoObject;

    public bool CullObject { get; set; }
}

public class DrawEventArgs(DisplayPipeline display) : EventArgs
{
    public DisplayPipeline Display { get; } = display;
}

public sealed class DisplayPipeline
{
    private readonly List<string> _lines;

    internal DisplayPipeline(List<string> lines) => _lines = lines;

    public void DrawCurve(Curve curve, Color color) => Write("DrawCurve", curve, color);

    /// <summary>
    /// The point style is ignored here and only the position, radius and colour are written; Rhino
    /// draws the point in the given style.
    /// </summary>
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
        => _lines.Add(FormattableString.Invariant($"DrawPoint {Rgb(color)} at {point.X},{point.Y},{point.Z} radius {radius}"));

    public void DrawBrepWires(Brep brep, Color color) => Write("DrawBrepWires", brep, color);

    public void DrawMeshWires(Mesh mesh, Color color) => Write("DrawMeshWires", mesh, color);

    /// <summary>
    /// Only the material's diffuse colour and transparency are written; Emission is ignored here,
    /// whereas Rhino shades with the whole material.
    /// </summary>
    public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Write("DrawBrepShaded", brep, material.Diffuse, material.Transparency);

    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Write("DrawMeshShaded", mesh, material.Diffuse, material.Transparency);

    private void Write(string call, GeometryBase geometry, Color color, double? transparency = null)
    {
        var box = geometry.GetBoundingBox(true);
        var text = FormattableString.Invariant($"{call} {Rgb(color)} box {box.Min.X},{box.Min.Y},{box.Min.Z} .. {box.Max.X},{box.Max.Y},{box.Max.Z}");
        _lines.Add(transparency is null ? text : text + " transparency " + transparency.Value.ToString(CultureInfo.InvariantCulture));
    }

    private static string Rgb(Color color) => $"rgb({color.R},{color.G},{color.B})";
}
