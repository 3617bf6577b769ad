// Stand-in for the Rhino host: the few geometry members that Rhino3dm lacks and the plug-in calls.
// Mass properties are computed from a grid mesh of each face's surface domain: exact for untrimmed planar
// faces (boxes), an approximation for curved faces, and trims are not followed.
namespace Rhino.Geometry;

public static class GeometryExtensions
{
    /// <summary>Exact for polylines and lines; other curves are measured by chords, 64 per span.</summary>
    public static double GetLength(this Curve curve)
    {
        var nurbs = curve.ToNurbsCurve();
        if (nurbs.Degree == 1)
        {
            return Enumerable.Range(1, nurbs.Points.Count - 1)
                .Sum(i => nurbs.Points[i - 1].Location.DistanceTo(nurbs.Points[i].Location));
        }

        var samples = 64 * Math.Max(1, curve.SpanCount);
        var domain = curve.Domain;
        var length = 0.0;
        var previous = curve.PointAt(domain.T0);
        for (var i = 1; i <= samples; i++)
        {
            var next = curve.PointAt(domain.ParameterAt(i / (double)samples));
            length += previous.DistanceTo(next);
            previous = next;
        }

        return length;
    }

    public static Brep? ToBrep(this Extrusion extrusion) => extrusion.ToBrep(false);

    public static Brep? ToBrep(this SubD subD, SubDToBrepOptions options)
        => Mesh.CreateFromSubDControlNet(subD) is { } mesh ? Brep.CreateFromMesh(mesh, false) : null;

    /// <summary>Oriented triangles of every face, normals pointing along the face's orientation.</summary>
    internal static IEnumerable<(Point3d A, Point3d B, Point3d C)> Triangles(Brep brep, int divisions = 16)
    {
        foreach (var face in brep.Faces)
        {
            var u = face.Domain(0);
            var v = face.Domain(1);
            for (var i = 0; i < divisions; i++)
            {
                for (var j = 0; j < divisions; j++)
                {
                    var p00 = face.PointAt(u.ParameterAt(i / (double)divisions), v.ParameterAt(j / (double)divisions));
                    var p10 = face.PointAt(u.ParameterAt((i + 1) / (double)divisions), v.ParameterAt(j / (double)divisions));
                    var p11 = face.PointAt(u.ParameterAt((i + 1) / (double)divisions), v.ParameterAt((j + 1) / (double)divisions));
                    var p01 = face.PointAt(u.ParameterAt(i / (double)divisions), v.ParameterAt((j + 1) / (double)divisions));
                    yield return face.OrientationIsReversed ? (p00, p11, p10) : (p00, p10, p11);
                    yield return face.OrientationIsReversed ? (p00, p01, p11) : (p00, p11, p01);
                }
            }
        }
    }
}

public sealed class AreaMassProperties : IDisposable
{
    private AreaMassProperties(double area) => Area = area;

    public double Area { get; }

    public static AreaMassProperties? Compute(Brep brep)
        => new(GeometryExtensions.Triangles(brep).Sum(t => Vector3d.CrossProduct(t.B - t.A, t.C - t.A).Length / 2));

    public void Dispose()
    {
    }
}

public sealed class VolumeMassProperties : IDisposable
{
    private VolumeMassProperties(double volume) => Volume = volume;

    public double Volume { get; }

    /// <summary>Divergence theorem over the oriented face triangles of a closed Brep.</summary>
    public static VolumeMassProperties? Compute(Brep brep)
        => new(Math.Abs(GeometryExtensions.Triangles(brep)
            .Sum(t => new Vector3d(t.A) * Vector3d.CrossProduct(new Vector3d(t.B), new Vector3d(t.C))) / 6));

    public void Dispose()
    {
    }
}
