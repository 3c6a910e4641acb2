using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace VoluRen
{
    /// <summary>Slice plane used to build proxy geometry through a bounding box</summary>
    public class Slice
    {

        #region Member Variables
        private SharpDX.Plane _slice;                // Slice plane as defined by SharpDX
        #endregion

        #region Constructors
        public Slice(SharpDX.Vector3 normal, float distance)
        {
            this._slice = new SharpDX.Plane(normal, distance);
        }
        #endregion

        // Normal getter + setter
        public SharpDX.Vector3 Normal
        {
            get { return this._slice.Normal; }
            set { this._slice.Normal = value; }
        }

        // Distance getter + setter
        public float Distance
        {
            get { return this._slice.D; }
            set { this._slice.D = value; }
        }


        /// <summary>Create the slice proxy geometry</summary>
        public List<Vector3> CreateProxyGeometry(BoundingBox bb)
        {
            List<Vector3> pgIntersect = new List<Vector3>();    // The intercepts

            int[] zFaces = { 0, 2, 4, 6 };                      // Z values face u + v
            int[] yFaces = { 0, 1, 4, 5 };                      // Y values face u + v
            int[] xFaces = { 0, 1, 2, 3 };                      // X values face u + v

            float dist;                                         // Hold the value of the intersect

            // Do the Z intercepts
            Vector3 forward = Vector3.Normalize(bb.Vertices[1] - bb.Vertices[0]);
            foreach (var index in zFaces)
            {
                Vector3 Pf = bb.Vertices[index];                // Face U to V, V to U
                Ray Pr = new Ray(Pf, forward);                  // Ray

                // If we intesect then add the point + save the index
                if (Pr.Intersects(ref _slice, out dist) && dist >= 0 && dist <= 2)
                {
                    // A plane through a corner is hit by up to three edges there, so the same
                    // point can be added more than once. Duplicates give zero-area triangles in
                    // the fan.
                    pgIntersect.Add(Pf + forward * dist);
                }
            }

            // Do the Y intercepts
            Vector3 up = Vector3.Normalize(bb.Vertices[2] - bb.Vertices[0]);
            foreach (var index in yFaces)
            {
                Vector3 Pf = bb.Vertices[index];                // Face U to V, V to U
                Ray Pr = new Ray(Pf, up);                       // Ray

                // If we intesect then add the point + save the index
                if (Pr.Intersects(ref _slice, out dist) && dist >= 0 && dist <= 2)
                {
                    pgIntersect.Add(Pf + up * dist);
                }
            }

            // Do the X intercepts
            Vector3 left = Vector3.Normalize(bb.Vertices[4] - bb.Vertices[0]);
            foreach (var index in xFaces)
            {
                Vector3 Pf = bb.Vertices[index];                // Face U to V, V to U
                Ray Pr = new Ray(Pf, left);                     // Ray

                // If we intesect then add the point + save the index
                if (Pr.Intersects(ref _slice, out dist) && dist >= 0 && dist <= 2)
                {
                    pgIntersect.Add(Pf + left * dist);
                }
            }

            // If we have any intercepts do the triangles
            if (pgIntersect.Count > 0)
            {
                return Triangulate(pgIntersect.ToArray());
            }

            // Null, not an empty list, when the plane misses the box, so callers must check for
            // it.
            return null;
        }

        // Triangulate the enclosing vertices
        private List<Vector3> Triangulate(Vector3[] intersections)
        {
            List<Vector3> pgTris = new List<Vector3>();         // Triangle list

            int N = intersections.Length;                       // Num of points
            Vector3 Pc = Vector3.Zero;                          // Center of verts

            // Find the center
            foreach (var p in intersections)
                Pc += p;
            // N is never zero here, because Triangulate is only called with at least one point.
            Pc /= N;

            // Store the angles for each vertex, not from the origin (0,0) of the screen, but from the centroid of the vertices
            // The angles are taken in the slice plane, from u, the first point's direction, towards
            // v, u turned about the normal. The normal is taken facing +Z, so that wherever the XY
            // projection keeps the outline, the order is the same as in that projection.
            Vector3 u = intersections[0] - Pc;
            Vector3 v = Vector3.Cross(_slice.Normal.Z < 0 ? -_slice.Normal : _slice.Normal, u);
            float[] angles = new float[intersections.Count()];
            for (int i = 0; i < N; i++)
            {
                angles[i] = (float)Math.Atan2(Vector3.Dot(intersections[i] - Pc, v), Vector3.Dot(intersections[i] - Pc, u));
            }

            // Sort arrays by angles
            Array.Sort(angles, intersections);

            // Add sorted triangle points clockwise only
            for (int i = 0; i < N; i++)
            {
                // Each triangle is centre, point i, point i+1, so the result holds 3 × N vertices.
                // Four crossings give 12.
                pgTris.Add(Pc);
                pgTris.Add(intersections[i]);
                // The modulo wraps the last point back to the first so the fan closes. For
                // example, with N = 4, i = 3 pairs with index 0.
                pgTris.Add(intersections[(i + 1) % N]);
            }

            return pgTris;
        }
    }
}
