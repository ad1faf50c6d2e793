// Stand-in for AutoCAD's geometry types: plain points and vectors, and displacement matrices.
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        [JsonConstructor]
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        [JsonConstructor]
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d AsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    /// <summary>Only displacements are made by the plug-in, so the stand-in keeps the translation alone.</summary>
    public struct Matrix3d
    {
        private Matrix3d(Vector3d translation) { Translation = translation; }
        internal Vector3d Translation { get; }
        public static Matrix3d Displacement(Vector3d vector) => new Matrix3d(vector);
    }
}
