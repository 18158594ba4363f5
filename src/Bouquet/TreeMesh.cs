using System;
using System.Drawing;
using Rhino.Geometry;

namespace Bouquet;

/// <summary>The sampled plant geometry: positions and indexed faces in the tree's own coordinates</summary>
public sealed record TreeMesh
{
    double[] vertices = Array.Empty<double>();
    int[] faces = Array.Empty<int>();
    byte[] colors = Array.Empty<byte>();

    /// <summary>Vertex coordinates as [x, y, z] per vertex</summary>
    public double[] Vertices { get => vertices; init => vertices = value; }

    /// <summary>Face indices as [a, b, c, d] per face - a quad whose third and fourth indices are
    /// equal is a triangle</summary>
    public int[] Faces { get => faces; init => faces = value; }

    /// <summary>Vertex colours as RGBA bytes, [r, g, b, a] per vertex</summary>
    public byte[] Colors { get => colors; init => colors = value; }

    /// <summary>The mesh as Rhino geometry, scaled and then placed on the given plane</summary>
    public Mesh ToRhinoMesh(Plane plane, double scale)
    {
        var mesh = new Mesh();
        // A trailing partial triple throws once p + 2 runs past the end.
        for (int p = 0; p < Vertices.Length; p += 3)
        {
            mesh.Vertices.Add(Vertices[p], Vertices[p + 1], Vertices[p + 2]);
        }
        for (int p = 0; p < Colors.Length; p += 4)
        {
            // FromArgb takes alpha first, so each group's fourth byte goes in front.
            mesh.VertexColors.Add(Color.FromArgb(
                Colors[p + 3], Colors[p], Colors[p + 1], Colors[p + 2]));
        }
        for (int p = 0; p < Faces.Length; p += 4)
        {
            if (Faces[p + 2] == Faces[p + 3])
            {
                mesh.Faces.AddFace(Faces[p], Faces[p + 1], Faces[p + 2]);
            }
            else
            {
                mesh.Faces.AddFace(Faces[p], Faces[p + 1], Faces[p + 2], Faces[p + 3]);
            }
        }
        mesh.Normals.ComputeNormals();
        // The product applies right to left: scale about the origin first, then move onto the
        // plane. The reverse order would also scale the plane's offset from the world origin.
        mesh.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane)
            * Transform.Scale(Point3d.Origin, scale));
        return mesh;
    }
}
