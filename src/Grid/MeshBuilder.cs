using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;

namespace MiroRo.Grid
{
    /// <summary>
    /// Produces the small meshes that make up the visualization. Flat panes lie in
    /// the z = 0 plane with normals pointing along -z (Vector3.back).
    /// </summary>
    public static class MeshBuilder
    {
        /// <summary>
        /// This is the default perimeter resolution for discs and circle rings when the caller
        /// passes none.
        /// </summary>
        private const int CircleSegments = 32;

        // Curved connector parameters
        public const int ConnectorCurveSegments = 12;
        /// <summary>
        /// ConnectorCurve also multiplies by this value, on top of its own strength argument.
        /// </summary>
        public const float ConnectorCurveStrength = 0.3f;
        
        /// <summary>
        /// Flat rectangular card of the given size, centered on the origin, with UVs
        /// covering the whole card.
        /// </summary>
        public static Mesh CreateFlatCardMesh(float width, float height)
        {
            float hw = width / 2f, hh = height / 2f;
            
            Mesh mesh = new Mesh();
            mesh.vertices = new Vector3[]
            {
                new Vector3(-hw, -hh, +0.0f),
                new Vector3( hw, -hh, +0.0f),
                new Vector3( hw,  hh, +0.0f),
                new Vector3(-hw,  hh, +0.0f)
            };
            // Both triangles run clockwise in the xy plane, so they face -z and agree with the
            // Vector3.back normals. Every other builder here keeps this same winding.
            mesh.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
            mesh.normals = new Vector3[]
            {
                Vector3.back, Vector3.back, Vector3.back, Vector3.back
            };
            mesh.uv = new Vector2[]
            {
                new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(1, 1), new Vector2(0, 1)
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat filled ring (frame outline) around the card. The hole matches the card
        /// footprint exactly; the ring extends outward by borderWidth on every side.
        /// </summary>
        public static Mesh CreateFlatCardBorder(float width, float height, float borderWidth)
        {
            return CreateFlatCardBorder(width, height, borderWidth, borderWidth);
        }

        /// <summary>
        /// Overload with independent left/right (x) and top/bottom (y) border widths.
        /// </summary>
        public static Mesh CreateFlatCardBorder(float width, float height, float sideBorder, float topBottomBorder)
        {
            float hw = width / 2f, hh = height / 2f;
            // A ring's corners join straight to the inner rect's corners, so each side's quad is a
            // trapezoid. With width 2 and border 0.1, the outer half-width is 1.1.
            float ow = hw + sideBorder;  // outer half-width  (x uses sideBorder)
            float oh = hh + topBottomBorder; // outer half-height (y uses topBottomBorder)

            Mesh mesh = new Mesh();
            // 0: outer bottom-left, 1: outer bottom-right, 2: outer top-right, 3: outer top-left.
            // 4: inner bottom-left, 5: inner bottom-right, 6: inner top-right, 7: inner top-left.
            mesh.vertices = new Vector3[]
            {
                new Vector3(-ow, -oh, 0f), new Vector3(ow, -oh, 0f), new Vector3(ow, oh, 0f), new Vector3(-ow, oh, 0f),
                new Vector3(-hw, -hh, 0f), new Vector3(hw, -hh, 0f), new Vector3(hw, hh, 0f), new Vector3(-hw, hh, 0f)
            };
            // Each pair of triangles fills one side between the outer and inner rectangles, going
            // around bottom, right, top and left.
            mesh.triangles = new int[]
            {
                0, 5, 1,  0, 4, 5,
                1, 6, 2,  1, 5, 6,
                2, 7, 3,  2, 6, 7,
                3, 4, 0,  3, 7, 4
            };
            Vector3[] normals = new Vector3[8];
            for (int i = 0; i < 8; i++) normals[i] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat dashed outline around the card: each edge is made of solid dash bars
        /// separated by open gaps.
        /// </summary>
        public static Mesh CreateFlatCardDashedBorder(float width, float height, float lineWidth, float dashLength, float gapLength)
        {
            float hw = width / 2f, hh = height / 2f;
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();

            Vector2 bl = new Vector2(-hw, -hh);
            Vector2 br = new Vector2( hw, -hh);
            Vector2 tr = new Vector2( hw,  hh);
            Vector2 tl = new Vector2(-hw,  hh);

            AppendLocalDashedEdge(verts, tris, bl, br, lineWidth, dashLength, gapLength);
            AppendLocalDashedEdge(verts, tris, br, tr, lineWidth, dashLength, gapLength);
            AppendLocalDashedEdge(verts, tris, tr, tl, lineWidth, dashLength, gapLength);
            AppendLocalDashedEdge(verts, tris, tl, bl, lineWidth, dashLength, gapLength);

            Mesh mesh = new Mesh();
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            // A normal is assigned per appended vertex, so the count always matches the dash
            // quads. An edge shorter than 0.0001 contributes none.
            Vector3[] normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AppendLocalDashedEdge(List<Vector3> verts, List<int> tris,
            Vector2 start, Vector2 end, float lineWidth, float dashLength, float gapLength)
        {
            Vector2 delta = end - start;
            float edgeLen = delta.magnitude;
            // A zero-length edge is skipped so the direction divide below never runs on zero.
            if (edgeLen < 0.0001f) return;
            Vector2 dir = delta / edgeLen;
            Vector2 perp = new Vector2(-dir.y, dir.x) * (lineWidth * 0.5f);
            float period = dashLength + gapLength;
            // dashLength + gapLength must be positive, because d advances by the period and would
            // otherwise never reach edgeLen. The 0.0001 margin stops a near-zero sliver dash from
            // being emitted at the very end. For example, edgeLen 10 with dash 3 and gap 1 gives
            // dashes at 0–3, 4–7 and 8–10, and the last one is clipped.
            for (float d = 0f; d < edgeLen - 0.0001f; d += period)
            {
                float e = Mathf.Min(d + dashLength, edgeLen);
                Vector2 p0 = start + dir * d;
                Vector2 p1 = start + dir * e;
                int vi = verts.Count;
                verts.Add(new Vector3(p0.x - perp.x, p0.y - perp.y, 0f));
                verts.Add(new Vector3(p1.x - perp.x, p1.y - perp.y, 0f));
                verts.Add(new Vector3(p1.x + perp.x, p1.y + perp.y, 0f));
                verts.Add(new Vector3(p0.x + perp.x, p0.y + perp.y, 0f));
                tris.Add(vi); tris.Add(vi + 2); tris.Add(vi + 1);
                tris.Add(vi); tris.Add(vi + 3); tris.Add(vi + 2);
            }
        }

        /// <summary>
        /// Flat circular disc mesh — fan of triangles from the center, with back-facing
        /// normals and no UVs.
        /// </summary>
        public static Mesh CreateFlatCircleMesh(float radius, int segments = CircleSegments)
        {
            Mesh mesh = new Mesh();
            
            // One center vertex plus segments + 1 perimeter vertices, because the seam vertex is
            // duplicated.
            Vector3[] vertices = new Vector3[segments + 2];
            Vector3[] normals = new Vector3[segments + 2];
            // This requires segments ≥ 1, since angles are divided by segments.
            int[] triangles = new int[segments * 3];
            
            // Center vertex
            vertices[0] = Vector3.zero;
            normals[0] = Vector3.back;
            
            // Circle perimeter vertices
            for (int i = 0; i <= segments; i++)
            {
                // As with the ring, the last perimeter vertex repeats the first at 2π. This closes
                // the fan with plain i + 2 indexing.
                float angle = (float)i / segments * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * radius;
                float y = Mathf.Sin(angle) * radius;
                vertices[i + 1] = new Vector3(x, y, 0f);
                normals[i + 1] = Vector3.back;
            }
            
            // Build triangles (fan from center)
            for (int i = 0; i < segments; i++)
            {
                triangles[i * 3 + 0] = 0;  // Center
                triangles[i * 3 + 1] = i + 2;  // Next perimeter vertex
                triangles[i * 3 + 2] = i + 1;  // Current perimeter vertex
            }
            
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            
            return mesh;
        }

        /// <summary>
        /// Flat ring around a disc of the given radius, extending outward by borderWidth.
        /// </summary>
        public static Mesh CreateFlatCircleBorder(float radius, float borderWidth, int segments = CircleSegments)
        {
            float outer = radius + borderWidth;
            Mesh mesh = new Mesh();
            // There are two vertices per angle step, one on the disc edge and one at radius +
            // borderWidth.
            int vertCount = (segments + 1) * 2;
            Vector3[] vertices = new Vector3[vertCount];
            Vector3[] normals = new Vector3[vertCount];
            for (int i = 0; i <= segments; i++)
            {
                // The loop runs to i == segments, so the last pair duplicates the first at angle
                // 2π. The strip closes without wrapping indices.
                float angle = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                vertices[i * 2] = new Vector3(cos * radius, sin * radius, 0f);
                vertices[i * 2 + 1] = new Vector3(cos * outer, sin * outer, 0f);
                normals[i * 2] = Vector3.back;
                normals[i * 2 + 1] = Vector3.back;
            }
            // Each of the segments steps forms one quad of two triangles.
            int[] triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                int i0 = i * 2;
                int i1 = i * 2 + 1;
                int i2 = (i + 1) * 2;
                int i3 = (i + 1) * 2 + 1;
                triangles[i * 6] = i0;
                triangles[i * 6 + 1] = i2;
                triangles[i * 6 + 2] = i1;
                triangles[i * 6 + 3] = i2;
                triangles[i * 6 + 4] = i3;
                triangles[i * 6 + 5] = i1;
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat planar arrow pointing up. Triangular head at the top (+y), narrow
        /// rectangular shaft below.
        /// </summary>
        public static Mesh CreateFlatArrowMesh(float width, float height,
            float headHeightFraction = 0.55f, float shaftWidthFraction = 0.35f)
        {
            // The head fraction is clamped to at least 0.5 so that headBottom stays at or below y
            // = 0. The center vertex then sits inside the head, and every fan triangle from it
            // stays within the outline. For example, height 2 with fraction 0.55 gives headHeight
            // 1.1 and headBottom -0.1.
            headHeightFraction = Mathf.Clamp(headHeightFraction, 0.5f, 0.95f);
            shaftWidthFraction = Mathf.Clamp(shaftWidthFraction, 0.1f, 0.95f);

            float halfW = width / 2f;
            float halfH = height / 2f;
            float headHeight = height * headHeightFraction;
            float shaftHalfW = (width * shaftWidthFraction) / 2f;
            float headTop = halfH;
            float headBottom = halfH - headHeight;

            Vector3[] vertices = new Vector3[8];
            // The center vertex is the fan hub. It is not on the outline.
            vertices[0] = Vector3.zero; // Center
            vertices[1] = new Vector3(0f, headTop, 0f);
            vertices[2] = new Vector3(halfW, headBottom, 0f);
            vertices[3] = new Vector3(shaftHalfW, headBottom, 0f);
            vertices[4] = new Vector3(shaftHalfW, -halfH, 0f);
            vertices[5] = new Vector3(-shaftHalfW, -halfH, 0f);
            vertices[6] = new Vector3(-shaftHalfW, headBottom, 0f);
            vertices[7] = new Vector3(-halfW, headBottom, 0f);

            int[] triangles = new int[]
            {
                0, 1, 2,
                0, 2, 3,
                0, 3, 4,
                0, 4, 5,
                0, 5, 6,
                0, 6, 7,
                0, 7, 1
            };

            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;

            Mesh mesh = new Mesh
            {
                vertices = vertices,
                triangles = triangles,
                normals = normals
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat ring (frame outline) around the arrow shape, offset outward by borderWidth.
        /// </summary>
        public static Mesh CreateFlatArrowBorder(float width, float height, float borderWidth,
            float headHeightFraction = 0.55f, float shaftWidthFraction = 0.35f)
        {
            // These clamps must match CreateFlatArrowMesh so that the ring's outline lines up with
            // the filled arrow.
            headHeightFraction = Mathf.Clamp(headHeightFraction, 0.5f, 0.95f);
            shaftWidthFraction = Mathf.Clamp(shaftWidthFraction, 0.1f, 0.95f);

            float halfW = width / 2f;
            float halfH = height / 2f;
            float headHeight = height * headHeightFraction;
            float shaftHalfW = (width * shaftWidthFraction) / 2f;
            float headTop = halfH;
            float headBottom = halfH - headHeight;

            // Outer polygon (the arrow outline)
            Vector3[] outerVerts = new Vector3[]
            {
                new Vector3(0f, headTop, 0f),
                new Vector3(halfW, headBottom, 0f),
                new Vector3(shaftHalfW, headBottom, 0f),
                new Vector3(shaftHalfW, -halfH, 0f),
                new Vector3(-shaftHalfW, -halfH, 0f),
                new Vector3(-shaftHalfW, headBottom, 0f),
                new Vector3(-halfW, headBottom, 0f)
            };

            // Offset polygon (miter at each vertex)
            int n = outerVerts.Length;
            Vector3[] innerVerts = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // The outline is listed clockwise, starting at the tip and moving right. That
                // makes the left-of-travel normal point outward, away from the arrow.
                Vector2 prev = outerVerts[(i - 1 + n) % n];
                Vector2 curr = outerVerts[i];
                Vector2 next = outerVerts[(i + 1) % n];

                Vector2 prevDir = (curr - prev).normalized;
                Vector2 nextDir = (next - curr).normalized;
                // Edge normals, to the left of the travel direction
                Vector2 prevOut = new Vector2(-prevDir.y, prevDir.x);
                Vector2 nextOut = new Vector2(-nextDir.y, nextDir.x);

                Vector2 bisector = prevOut + nextOut;
                // For nearly opposite edge normals, the next edge's normal is used instead of
                // normalizing a near-zero bisector.
                Vector2 dir = bisector.sqrMagnitude > 0.0001f ? bisector.normalized : nextOut;
                // Cap miter length at 5x border width to avoid spikes
                float dot = Mathf.Max(0.2f, Vector2.Dot(dir, prevOut));
                float scale = borderWidth / dot;
                // Despite the array's name, these points are pushed outward from the arrow by
                // about borderWidth. The arrow edge itself stays in outerVerts.
                innerVerts[i] = new Vector3(curr.x + dir.x * scale, curr.y + dir.y * scale, 0f);
            }

            // Build ring mesh: n outer + n inner = 2n vertices, 2n triangles
            Vector3[] vertices = new Vector3[n * 2];
            for (int i = 0; i < n; i++)
            {
                // The two rings are interleaved: even indices lie on the arrow outline and odd
                // indices are the offset points.
                vertices[i * 2] = outerVerts[i];
                vertices[i * 2 + 1] = innerVerts[i];
            }

            int[] triangles = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                int o0 = i * 2;
                int i0 = i * 2 + 1;
                // The modulo wraps the last quad back to vertex 0 to close the ring.
                int o1 = ((i + 1) % n) * 2;
                int i1 = ((i + 1) % n) * 2 + 1;
                // Quad: (o0, i0, i1) and (o0, i1, o1)
                triangles[i * 6] = o0;
                triangles[i * 6 + 1] = i0;
                triangles[i * 6 + 2] = i1;
                triangles[i * 6 + 3] = o0;
                triangles[i * 6 + 4] = i1;
                triangles[i * 6 + 5] = o1;
            }

            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;

            Mesh mesh = new Mesh
            {
                vertices = vertices,
                triangles = triangles,
                normals = normals
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat rounded rectangle. Corners are arcs of radius cornerRadius,
        /// with cornerSegments segments per arc.
        /// </summary>
        public static Mesh CreateFlatRoundedRectMesh(float width, float height, float cornerRadius, int cornerSegments = 6)
        {
            // The radius is clamped to half the smaller side so the corner centers never cross
            // over. For example, a 2×1 rect asked for radius 0.8 uses 0.5.
            cornerRadius = Mathf.Min(cornerRadius, width / 2f, height / 2f);
            float halfW = width / 2f;
            float halfH = height / 2f;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();

            // Center vertex
            verts.Add(Vector3.zero);

            // Build outer boundary CCW starting bottom-left
            // Bottom-left: from angle PI (left) to 1.5*PI (bottom)
            // Bottom-right: from 1.5*PI (bottom) to 2*PI (right)
            // Top-right: from 0 (right) to 0.5*PI (top)
            // Top-left: from 0.5*PI (top) to PI (left)
            // Straight edges come from the gaps between consecutive arcs

            float r = cornerRadius;
            Vector2[] cornerCenters = new Vector2[]
            {
                new Vector2(-halfW + r, -halfH + r), // bottom-left
                new Vector2( halfW - r, -halfH + r), // bottom-right
                new Vector2( halfW - r,  halfH - r), // top-right
                new Vector2(-halfW + r,  halfH - r)  // top-left
            };
            float[] cornerStartAngles = new float[]
            {
                Mathf.PI, // bottom-left
                Mathf.PI * 1.5f, // bottom-right
                0f, // top-right
                Mathf.PI * 0.5f // top-left
            };

            // The center is vertex 0, so the boundary starts at index 1.
            int outerStart = verts.Count;

            for (int c = 0; c < 4; c++)
            {
                // Each arc includes both of its endpoints, so the boundary has 4 * (cornerSegments
                // + 1) vertices. cornerSegments must be at least 1, because t divides by it. With
                // the default 6, that is 28 boundary vertices plus the center, and 28 triangles.
                for (int s = 0; s <= cornerSegments; s++)
                {
                    float t = (float)s / cornerSegments;
                    float angle = cornerStartAngles[c] + t * Mathf.PI * 0.5f;
                    float x = cornerCenters[c].x + Mathf.Cos(angle) * r;
                    float y = cornerCenters[c].y + Mathf.Sin(angle) * r;
                    verts.Add(new Vector3(x, y, 0f));
                }
            }

            int outerCount = verts.Count - outerStart;
            // Fan triangles from center, wrapping from the last boundary vertex
            // back to the first to close the shape
            for (int i = 0; i < outerCount; i++)
            {
                int v0 = outerStart + i;
                // The modulo closes the fan from the last top-left arc point back to the first
                // bottom-left point. The straight bottom edge is the gap between arcs 0 and 1, and
                // the other edges follow the same way.
                int v1 = outerStart + (i + 1) % outerCount;
                tris.Add(0); // center
                tris.Add(v1);
                tris.Add(v0);
            }

            Mesh mesh = new Mesh();
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            Vector3[] normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat rounded-rectangle border (filled quad strip between the rounded rect and
        /// a rounded rect grown outward by borderWidth).
        /// </summary>
        public static Mesh CreateFlatRoundedRectBorder(float width, float height, float borderWidth, float cornerRadius, int cornerSegments = 6)
        {
            cornerRadius = Mathf.Min(cornerRadius, width / 2f, height / 2f);
            // Both the radius and the half-extents grow by borderWidth, so each grown corner
            // shares its center with the original corner. The band is therefore exactly
            // borderWidth wide along the arcs too. For example, with radius 0.2 and border 0.05,
            // the arc radius becomes 0.25 around the same point.
            float innerRadius = cornerRadius + borderWidth;
            float halfW = width / 2f;
            float halfH = height / 2f;
            float innerHalfW = halfW + borderWidth;
            float innerHalfH = halfH + borderWidth;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();

            Vector2[] rectCorners = new Vector2[]
            {
                new Vector2(-halfW + cornerRadius, -halfH + cornerRadius),
                new Vector2( halfW - cornerRadius, -halfH + cornerRadius),
                new Vector2( halfW - cornerRadius,  halfH - cornerRadius),
                new Vector2(-halfW + cornerRadius,  halfH - cornerRadius)
            };
            Vector2[] innerCorners = new Vector2[]
            {
                new Vector2(-innerHalfW + innerRadius, -innerHalfH + innerRadius),
                new Vector2( innerHalfW - innerRadius, -innerHalfH + innerRadius),
                new Vector2( innerHalfW - innerRadius,  innerHalfH - innerRadius),
                new Vector2(-innerHalfW + innerRadius,  innerHalfH - innerRadius)
            };
            float[] cornerStartAngles = new float[]
            {
                Mathf.PI, // bottom-left
                Mathf.PI * 1.5f, // bottom-right
                0f, // top-right
                Mathf.PI * 0.5f // top-left
            };

            // Generate corner arcs (CCW), one vertex pair per arc point
            for (int c = 0; c < 4; c++)
            {
                for (int s = 0; s <= cornerSegments; s++)
                {
                    float t = (float)s / cornerSegments;
                    float angle = cornerStartAngles[c] + t * Mathf.PI * 0.5f;
                    float cosA = Mathf.Cos(angle);
                    float sinA = Mathf.Sin(angle);

                    float ox = rectCorners[c].x + cosA * cornerRadius;
                    float oy = rectCorners[c].y + sinA * cornerRadius;
                    verts.Add(new Vector3(ox, oy, 0f));

                    float ix = innerCorners[c].x + cosA * innerRadius;
                    float iy = innerCorners[c].y + sinA * innerRadius;
                    verts.Add(new Vector3(ix, iy, 0f));
                }
            }

            // Build quad strip: each pair connects to the next pair
            // Quad: (oi, oi1, ii) and (oi1, ii1, ii)
            int totalArcPairs = verts.Count / 2; // 4 corners * (cornerSegments+1)
            for (int q = 0; q < totalArcPairs; q++)
            {
                int oi = q * 2;
                int ii = q * 2 + 1;
                int oi1 = (q + 1) % totalArcPairs * 2;
                int ii1 = (q + 1) % totalArcPairs * 2 + 1;

                tris.Add(oi);
                tris.Add(oi1);
                tris.Add(ii);
                tris.Add(oi1);
                tris.Add(ii1);
                tris.Add(ii);
            }

            Mesh mesh = new Mesh();
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            Vector3[] normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat gear. Radial teeth stand on a circle of innerRadius and reach out to
        /// outerRadius. arcSegments controls the resolution of the arcs between teeth.
        /// </summary>
        public static Mesh CreateFlatGearMesh(float outerRadius, float innerRadius, int teethCount,
            float toothWidthFraction = 0.5f, int arcSegments = 4)
        {
            toothWidthFraction = Mathf.Clamp(toothWidthFraction, 0.05f, 0.95f);
            arcSegments = Mathf.Max(1, arcSegments);

            // teethCount must be positive, because the full circle is divided by it.
            float angularPitch = (2f * Mathf.PI) / teethCount;
            float halfToothAngle = (angularPitch * toothWidthFraction) / 2f;
            // The tooth tips use the chord half-width of the tooth base on the inner circle. This
            // gives each tooth a flat tip as wide as its base opening.
            float chordHalf = innerRadius * Mathf.Sin(halfToothAngle);

            // Fan triangulation from center. Vertices: center + per-tooth points.
            // Each tooth: innerL, outerL, outerR, innerR, then arcSegments-1 intermediate arc points.
            List<Vector3> verts = new List<Vector3>();
            verts.Add(Vector3.zero); // center

            for (int i = 0; i < teethCount; i++)
            {
                // The half-pitch offset puts tooth centers at odd multiples of half a pitch, so no
                // tooth is centered on angle 0.
                float toothCenter = i * angularPitch + angularPitch / 2f;
                float cosC = Mathf.Cos(toothCenter);
                float sinC = Mathf.Sin(toothCenter);
                // (tx, ty) is the unit tangent at the tooth center, perpendicular to the radial
                // direction (cosC, sinC).
                float tx = -sinC;
                float ty = cosC;

                // Inner-left point on circle at angle (toothCenter - halfToothAngle)
                float angleL = toothCenter - halfToothAngle;
                verts.Add(new Vector3(Mathf.Cos(angleL) * innerRadius, Mathf.Sin(angleL) * innerRadius, 0f));

                // Outer-left tooth corner
                verts.Add(new Vector3(outerRadius * cosC - chordHalf * tx, outerRadius * sinC - chordHalf * ty, 0f));

                // Outer-right tooth corner
                verts.Add(new Vector3(outerRadius * cosC + chordHalf * tx, outerRadius * sinC + chordHalf * ty, 0f));

                // Inner-right point on circle at angle (toothCenter + halfToothAngle)
                float angleR = toothCenter + halfToothAngle;
                verts.Add(new Vector3(Mathf.Cos(angleR) * innerRadius, Mathf.Sin(angleR) * innerRadius, 0f));

                // Arc intermediate points: between the inner-right of this tooth
                // and the inner-left of the next tooth, same radius
                float nextAngleL = (i + 1) * angularPitch + angularPitch / 2f - halfToothAngle;
                // With arcSegments = 1 there are no intermediate points, and the valley between
                // teeth is a single straight chord. Each tooth adds 4 + (arcSegments - 1)
                // vertices. For example, 8 teeth with the default 4 give 8 * 7 = 56 outline
                // vertices plus the center.
                for (int s = 1; s < arcSegments; s++)
                {
                    float t = (float)s / arcSegments;
                    float arcAngle = Mathf.Lerp(angleR, nextAngleL, t);
                    verts.Add(new Vector3(Mathf.Cos(arcAngle) * innerRadius, Mathf.Sin(arcAngle) * innerRadius, 0f));
                }
            }

            // Fan triangulation from center, wrapping from the last vertex back to the first
            int lastIdx = verts.Count - 1;
            // lastIdx equals the outline vertex count, so there is one fan triangle per outline
            // vertex. The modulo closes the last triangle onto vertex 1.
            int[] triangles = new int[lastIdx * 3];
            for (int i = 0; i < lastIdx; i++)
            {
                int v1 = 1 + i;
                int v2 = 1 + ((i + 1) % lastIdx);
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = v2;
                triangles[i * 3 + 2] = v1;
            }

            Vector3[] normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;

            Mesh mesh = new Mesh { vertices = verts.ToArray(), normals = normals, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Flat ring (frame outline) around the gear. Uses the same outline points as
        /// CreateFlatGearMesh, each paired with a copy offset outward by borderWidth.
        /// </summary>
        public static Mesh CreateFlatGearBorder(float outerRadius, float innerRadius, int teethCount,
            float borderWidth, float toothWidthFraction = 0.5f, int arcSegments = 4)
        {
            // The clamps and geometry must stay identical to CreateFlatGearMesh. The ring pairs up
            // with that mesh's outline point for point.
            toothWidthFraction = Mathf.Clamp(toothWidthFraction, 0.05f, 0.95f);
            arcSegments = Mathf.Max(1, arcSegments);

            float angularPitch = (2f * Mathf.PI) / teethCount;
            float halfToothAngle = (angularPitch * toothWidthFraction) / 2f;
            float chordHalf = innerRadius * Mathf.Sin(halfToothAngle);

            // Outline vertices and their offset copies
            List<Vector3> outerVerts = new List<Vector3>();
            List<Vector3> innerVerts = new List<Vector3>();

            for (int i = 0; i < teethCount; i++)
            {
                float toothCenter = i * angularPitch + angularPitch / 2f;
                float cosC = Mathf.Cos(toothCenter);
                float sinC = Mathf.Sin(toothCenter);
                float tx = -sinC;
                float ty = cosC;

                // Inner-left point on circle at angle (toothCenter - halfToothAngle)
                float angleL = toothCenter - halfToothAngle;
                Vector3 innerL = new Vector3(
                    Mathf.Cos(angleL) * innerRadius,
                    Mathf.Sin(angleL) * innerRadius,
                    0f
                );
                // The two vectors are the outward normals of the edge arriving at and leaving this
                // point. Here they are the radial direction at the base point and the outward
                // normal of the tooth's left flank.
                AddMiterPair(outerVerts, innerVerts, innerL, borderWidth,
                    new Vector2(Mathf.Cos(angleL), Mathf.Sin(angleL)),
                    new Vector2(sinC, -cosC));

                // Outer-left tooth corner
                Vector3 outerL = new Vector3(
                    outerRadius * cosC - chordHalf * tx,
                    outerRadius * sinC - chordHalf * ty,
                    0f
                );
                AddMiterPair(outerVerts, innerVerts, outerL, borderWidth,
                    new Vector2(sinC, -cosC),
                    new Vector2(cosC, sinC));

                // Outer-right tooth corner
                Vector3 outerR = new Vector3(
                    outerRadius * cosC + chordHalf * tx,
                    outerRadius * sinC + chordHalf * ty,
                    0f
                );
                AddMiterPair(outerVerts, innerVerts, outerR, borderWidth,
                    new Vector2(cosC, sinC),
                    new Vector2(-sinC, cosC));

                // Inner-right point on circle at angle (toothCenter + halfToothAngle)
                float angleR = toothCenter + halfToothAngle;
                Vector3 innerR = new Vector3(
                    Mathf.Cos(angleR) * innerRadius,
                    Mathf.Sin(angleR) * innerRadius,
                    0f
                );
                AddMiterPair(outerVerts, innerVerts, innerR, borderWidth,
                    new Vector2(-sinC, cosC),
                    new Vector2(Mathf.Cos(angleR), Mathf.Sin(angleR)));

                // Arc intermediate points (match fill of CreateFlatGearMesh)
                float nextAngleL = (i + 1) * angularPitch + angularPitch / 2f - halfToothAngle;
                for (int s = 1; s < arcSegments; s++)
                {
                    float t = (float)s / arcSegments;
                    float arcAngle = Mathf.Lerp(angleR, nextAngleL, t);
                    float cosA = Mathf.Cos(arcAngle);
                    float sinA = Mathf.Sin(arcAngle);
                    outerVerts.Add(new Vector3(cosA * innerRadius, sinA * innerRadius, 0f));
                    // Valley points only need a radial push, since the arc's normal there is
                    // radial.
                    innerVerts.Add(new Vector3(cosA * (innerRadius + borderWidth), sinA * (innerRadius + borderWidth), 0f));
                }
            }

            // Each outline point produced exactly one offset copy, so both lists have n entries.
            int n = outerVerts.Count;
            Vector3[] vertices = new Vector3[n * 2];
            for (int i = 0; i < n; i++)
            {
                vertices[i * 2] = outerVerts[i];
                vertices[i * 2 + 1] = innerVerts[i];
            }

            int[] triangles = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                int o0 = i * 2;
                int i0 = i * 2 + 1;
                int o1 = ((i + 1) % n) * 2;
                int i1 = ((i + 1) % n) * 2 + 1;
                triangles[i * 6] = o0;
                triangles[i * 6 + 1] = o1;
                triangles[i * 6 + 2] = i0;
                triangles[i * 6 + 3] = o1;
                triangles[i * 6 + 4] = i1;
                triangles[i * 6 + 5] = i0;
            }

            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.back;

            Mesh mesh = new Mesh { vertices = vertices, normals = normals, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddMiterPair(List<Vector3> inner, List<Vector3> outer,
            Vector3 vertex, float borderWidth,
            Vector2 prevOutward, Vector2 nextOutward)
        {
            // The first list receives the unmoved outline point and the second list receives its
            // offset copy. Callers pass the lists in that order.
            inner.Add(vertex);

            Vector2 bisector = prevOutward + nextOutward;
            // Opposite normals sum to nearly zero, so the bisector falls back to the first normal
            // instead of normalizing a zero vector.
            Vector2 dir = bisector.sqrMagnitude > 0.0001f ? bisector.normalized : prevOutward;
            // The lower bound of 0.2 on the cosine limits the offset to 5 × borderWidth at sharp
            // corners.
            float dot = Mathf.Max(0.2f, Vector2.Dot(dir, prevOutward));
            float scale = borderWidth / dot;
            outer.Add(vertex + new Vector3(dir.x * scale, dir.y * scale, 0f));
        }

        /// <summary>
        /// Flat filled arc band (tapered). Spans the circle arc from startAngleRad to
        /// startAngleRad + sweepAngleRad. Thickness at each arc point follows
        /// sin(t * PI) — zero at the endpoints, maximum at the midpoint.
        /// </summary>
        public static Mesh CreateFlatTaperedArcBorder(float radius, float maxThickness,
            float startAngleRad, float sweepAngleRad, int segments = 24)
        {
            Mesh mesh = new Mesh();
            // Like the ring, this needs segments ≥ 1 and duplicates no seam. The band is open
            // unless the sweep is 2π.
            int vertCount = (segments + 1) * 2;
            Vector3[] vertices = new Vector3[vertCount];
            Vector3[] normals = new Vector3[vertCount];

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float angle = startAngleRad + t * sweepAngleRad;
                // sin(t·π) is 0 at both ends, so the first and last quads taper to a point. Those
                // end triangles have a zero-width side. For example, with segments 24 the full
                // thickness is reached only at i = 12.
                float taper = maxThickness * Mathf.Sin(t * Mathf.PI);
                float outer = radius + taper;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                vertices[i * 2] = new Vector3(cos * radius, sin * radius, 0f);
                vertices[i * 2 + 1] = new Vector3(cos * outer, sin * outer, 0f);
                normals[i * 2] = Vector3.back;
                normals[i * 2 + 1] = Vector3.back;
            }

            int[] triangles = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                int i0 = i * 2;
                int i1 = i * 2 + 1;
                int i2 = (i + 1) * 2;
                int i3 = (i + 1) * 2 + 1;
                triangles[i * 6] = i0;
                triangles[i * 6 + 1] = i2;
                triangles[i * 6 + 2] = i1;
                triangles[i * 6 + 3] = i2;
                triangles[i * 6 + 4] = i3;
                triangles[i * 6 + 5] = i1;
            }

            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
        
        /// <summary>
        /// Appends a ribbon (strip of quads) connecting a list of 2D data-space
        /// points. Each point is converted to world space and becomes two vertices
        /// separated by `width` along the perpendicular to the line direction.
        /// </summary>
        public static void AppendRibbon(List<Vector3> vertices, List<int> triangles,
            List<Vector2> dataPoints, float width, float depth)
        {
            // A ribbon needs at least two points to have a direction. Shorter input appends
            // nothing.
            if (dataPoints.Count < 2) return;

            // Indices are offset by the count already present, so several ribbons can share one
            // vertex list.
            int baseVert = vertices.Count;
            float halfWidth = width / 2f;

            // Convert points to world space
            List<Vector3> ribbonPoints = new List<Vector3>(dataPoints.Count);
            for (int i = 0; i < dataPoints.Count; i++)
                ribbonPoints.Add(CoordinateMapper.DataToWorld(dataPoints[i], depth));

            // Each point becomes a left-right vertex pair; interior points use the
            // direction between their neighbours
            // Vertex layout: for point i, vertices (baseVert + 2*i) and (baseVert + 2*i + 1)
            for (int i = 0; i < ribbonPoints.Count; i++)
            {
                Vector2 line;
                // The end points use a one-sided direction. Interior points use the chord between
                // their neighbours, which smooths the joints. Two identical consecutive points
                // give a zero direction, and their pair of vertices then collapses onto the point.
                if (i == 0)
                    line = ((Vector2)ribbonPoints[1] - (Vector2)ribbonPoints[0]).normalized;
                else if (i == ribbonPoints.Count - 1)
                    line = ((Vector2)ribbonPoints[i] - (Vector2)ribbonPoints[i - 1]).normalized;
                else
                    line = ((Vector2)ribbonPoints[i + 1] - (Vector2)ribbonPoints[i - 1]).normalized;

                // The perpendicular is taken from the mapped world x and y. z comes from the
                // mapped point and is left untouched.
                Vector2 perp = new Vector2(-line.y, line.x); 
                float z = ribbonPoints[i].z;

                vertices.Add(new Vector3(ribbonPoints[i].x + perp.x * halfWidth, ribbonPoints[i].y + perp.y * halfWidth, z));
                vertices.Add(new Vector3(ribbonPoints[i].x - perp.x * halfWidth, ribbonPoints[i].y - perp.y * halfWidth, z));
            }

            // Build triangles from vertex pairs
            for (int i = 0; i < dataPoints.Count - 1; i++)
            {
                int v = baseVert + i * 2;
                // Each consecutive pair of points becomes one quad, giving Count − 1 quads in
                // total.
                triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 1);
                triangles.Add(v + 1); triangles.Add(v + 2); triangles.Add(v + 3);
            }
        }

        /// <summary>
        /// Curved connector between `start` and `end`: linear across x, smoothstep in y,
        /// plus a sine bump so the connector reads as curved rather than a straight
        /// segment. Points stay in raw data space; callers convert to world.
        /// </summary>
        public static List<Vector2> ConnectorCurve(Vector2 start, Vector2 end, int segments = ConnectorCurveSegments, float strength = 0.3f)
        {
            // The start point is added directly, so the result holds segments + 1 points.
            List<Vector2> result = new List<Vector2>(segments + 1);
            result.Add(start);

            // yDiff already includes the strength argument. The bump below scales it again by
            // ConnectorCurveStrength.
            float yDiff = (end - start).y * strength;

            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                float x = Mathf.Lerp(start.x, end.x, t);
                // This is smoothstep 3t² − 2t³: flat at both ends, so the connector leaves and
                // arrives horizontally.
                float smoothT = t * t * (3 - 2 * t);
                float y = Mathf.Lerp(start.y, end.y, smoothT);
                // The bump is 0 at t = 0 and t = 1, so the curve still starts and ends exactly on
                // start and end. For example, start (0,0), end (4,2) and strength 0.3 give a point
                // at t = 0.5 of (2, 1 + 0.6 · 1 · 0.3) = (2, 1.18).
                float bump = Mathf.Sin(t * Mathf.PI);
                y += yDiff * bump * ConnectorCurveStrength;

                result.Add(new Vector2(x, y));
            }

            return result;
        }

        /// <summary>
        /// Appends a dashed rectangle outline centered at `center` with half-extents `extents`.
        /// Generates 4 independent dashed line segments.
        /// dashLength and gapLength are in data-space units; lineWidth is the world-space
        /// thickness of each dash rectangle.
        /// </summary>
        public static void AppendDashedRect(List<Vector3> vertices, List<int> triangles,
            Vector2 center, Vector2 extents, float dashLength, float gapLength,
            float lineWidth, float depth)
        {
            // The edges are walked left, top, right, bottom, so each side starts its dash pattern
            // at its own first corner.
            float minY = center.y - extents.y;
            float maxY = center.y + extents.y;
            float minX = center.x - extents.x;
            float maxX = center.x + extents.x;

            // Left edge (bottom→top)
            AppendDashedLine(vertices, triangles,
                new Vector2(minX, minY), new Vector2(minX, maxY),
                dashLength, gapLength, lineWidth, depth);
            // Top edge (left→right)
            AppendDashedLine(vertices, triangles,
                new Vector2(minX, maxY), new Vector2(maxX, maxY),
                dashLength, gapLength, lineWidth, depth);
            // Right edge (top→bottom)
            AppendDashedLine(vertices, triangles,
                new Vector2(maxX, maxY), new Vector2(maxX, minY),
                dashLength, gapLength, lineWidth, depth);
            // Bottom edge (right→left)
            AppendDashedLine(vertices, triangles,
                new Vector2(maxX, minY), new Vector2(minX, minY),
                dashLength, gapLength, lineWidth, depth);
        }

        // Appends a dashed line segment between two data-space points.
        // Each dash is a rectangle of width lineWidth (perpendicular to the segment).
        // Dash/gap lengths are in data-space units.
        private static void AppendDashedLine(List<Vector3> vertices, List<int> triangles,
            Vector2 dataStart, Vector2 dataEnd,
            float dashLength, float gapLength, float lineWidth, float depth)
        {
            Vector2 delta = dataEnd - dataStart;
            float segLen = delta.magnitude;
            // A segment shorter than 0.001 data units produces no dashes.
            if (segLen < 0.001f) return;

            Vector2 dir = delta / segLen;
            Vector3 wStart = CoordinateMapper.DataToWorld(dataStart, depth);
            Vector3 wEnd = CoordinateMapper.DataToWorld(dataEnd, depth);
            // The perpendicular is computed once in world space from the mapped end points. Every
            // dash on this segment shares it, so lineWidth is a world-space thickness.
            Vector2 worldDir = ((Vector2)(wEnd - wStart)).normalized;
            Vector2 worldPerp = new Vector2(-worldDir.y, worldDir.x);
            float halfWidth = lineWidth / 2f;

            float period = dashLength + gapLength;
            // dashLength + gapLength must be positive or d never advances. Dash positions are
            // measured in data units along the segment and placed by lerping between the two world
            // end points.
            for (float d = 0f; d < segLen; d += period)
            {
                // The last dash on an edge is clipped to the segment end.
                float dataDashEnd = Mathf.Min(d + dashLength, segLen);
                float t0 = d / segLen;
                float t1 = dataDashEnd / segLen;

                Vector3 ws = Vector3.Lerp(wStart, wEnd, t0);
                Vector3 we = Vector3.Lerp(wStart, wEnd, t1);

                int v = vertices.Count;
                vertices.Add(new Vector3(ws.x + worldPerp.x * halfWidth, ws.y + worldPerp.y * halfWidth, ws.z));
                vertices.Add(new Vector3(ws.x - worldPerp.x * halfWidth, ws.y - worldPerp.y * halfWidth, ws.z));
                vertices.Add(new Vector3(we.x + worldPerp.x * halfWidth, we.y + worldPerp.y * halfWidth, we.z));
                vertices.Add(new Vector3(we.x - worldPerp.x * halfWidth, we.y - worldPerp.y * halfWidth, we.z));
                triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 1);
                triangles.Add(v + 1); triangles.Add(v + 2); triangles.Add(v + 3);
            }
        }

        /// <summary>
        /// Filled flat polygon. Vertices are expected in counter-clockwise winding.
        /// The mesh is triangulated via ear-clipping.
        /// </summary>
        public static Mesh CreateFlatPolygonMesh(Vector2[] polygonCCW)
        {
            // n must be at least 3 for anything to be emitted.
            int n = polygonCCW.Length;
            Vector3[] verts = new Vector3[n];
            Vector3[] normals = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(polygonCCW[i].x, polygonCCW[i].y, 0f);
                normals[i] = Vector3.back;
            }

            // Ear-clip triangulation: repeatedly find a convex ear that contains no other
            // live vertex, emit it and remove its tip vertex.
            List<int> indices = new List<int>(n);
            for (int i = 0; i < n; i++) indices.Add(i);

            // For a simple polygon, ear clipping emits exactly n − 2 triangles, which sets this
            // capacity.
            List<int> tris = new List<int>(3 * (n - 2));
            // The guard allows at most n*n passes, which bounds the loop even for degenerate
            // input. When no ear is found, the loop stops and the triangles emitted so far are
            // kept, so the fill can be partial.
            int guard = n * n;
            while (indices.Count > 2 && guard-- > 0)
            {
                bool earFound = false;
                int m = indices.Count;
                for (int idx = 0; idx < m; idx++)
                {
                    // The neighbours come from the live index ring, not the original array, so
                    // they wrap after removals.
                    int a = indices[(idx - 1 + m) % m];
                    int b = indices[idx];
                    int c = indices[(idx + 1) % m];
                    if (PolygonIsEar(polygonCCW, a, b, c, indices))
                    {
                        // Emitted as [a, c, b] so the triangle faces -z.
                        tris.Add(a); tris.Add(c); tris.Add(b);
                        // Removing the tip shrinks the live ring by one. Each pass then rescans
                        // from index 0 with fresh neighbours.
                        indices.RemoveAt(idx);
                        earFound = true;
                        break;
                    }
                }
                if (!earFound) break;
            }

            Mesh mesh = new Mesh
            {
                vertices = verts,
                triangles = tris.ToArray(),
                normals = normals
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Filled flat ring (polygon border). The polygon's vertices form one edge of the
        /// ring; the other edge offsets each vertex outward by borderWidth along the
        /// miter direction at that vertex. Quad strip between the two.
        /// </summary>
        public static Mesh CreateFlatPolygonBorder(Vector2[] polygonCCW, float borderWidth)
        {
            int n = polygonCCW.Length;
            Vector3[] verts = new Vector3[n * 2];
            Vector3[] normals = new Vector3[n * 2];

            for (int i = 0; i < n; i++)
            {
                Vector2 prev = polygonCCW[(i - 1 + n) % n];
                Vector2 curr = polygonCCW[i];
                Vector2 next = polygonCCW[(i + 1) % n];

                Vector2 prevDir = (curr - prev).normalized;
                Vector2 nextDir = (next - curr).normalized;
                // Outward normal for a CCW polygon = right of travel direction = (dir.y, -dir.x).
                Vector2 prevOut = new Vector2(prevDir.y, -prevDir.x);
                Vector2 nextOut = new Vector2(nextDir.y, -nextDir.x);

                Vector2 miter = prevOut + nextOut;
                // The miter vector is normalized and then scaled by borderWidth with no 1/cos
                // correction. At a sharp corner the band is therefore narrower than borderWidth,
                // measured across each edge. A reversal (opposite normals) falls back to the next
                // edge's normal.
                Vector2 miterDir = (miter.sqrMagnitude < 1e-6f ? nextOut : miter).normalized;

                verts[i]        = new Vector3(curr.x,                                  curr.y,                                  0f);
                // The first n vertices are the polygon itself and the next n are the offset
                // copies. The tris below depend on that split layout.
                verts[n + i]    = new Vector3(curr.x + miterDir.x * borderWidth,       curr.y + miterDir.y * borderWidth,       0f);

                normals[i]      = Vector3.back;
                normals[n + i]  = Vector3.back;
            }

            int[] tris = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                int nextI = (i + 1) % n;
                int outerI  = i;
                int outerI1 = nextI;
                int innerI  = n + i;
                int innerI1 = n + nextI;
                // Quad: (outerI, innerI1, innerI) + (outerI, outerI1, innerI1).
                tris[i * 6 + 0] = outerI;  tris[i * 6 + 1] = innerI1; tris[i * 6 + 2] = innerI;
                tris[i * 6 + 3] = outerI;  tris[i * 6 + 4] = outerI1; tris[i * 6 + 5] = innerI1;
            }

            Mesh mesh = new Mesh
            {
                vertices = verts,
                triangles = tris,
                normals = normals
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        // Ear-clip helpers. `poly` is the full polygon; `indices` is the current subpolygon's
        // live index set.
        private static bool PolygonIsEar(Vector2[] poly, int a, int b, int c, List<int> indices)
        {
            Vector2 pa = poly[a];
            Vector2 pb = poly[b];
            Vector2 pc = poly[c];

            // CCW winding test: positive cross product for triangle a→b→c.
            float cross = (pb.x - pa.x) * (pc.y - pb.y) - (pb.y - pa.y) * (pc.x - pb.x);
            // Only a strictly positive cross product passes, so collinear triples and reflex
            // corners are never clipped. This requires the input to be counter-clockwise; a
            // clockwise polygon finds no ear at all.
            if (cross <= 0f) return false;

            // Check no other live vertex lies inside this triangle.
            for (int i = 0; i < indices.Count; i++)
            {
                int idx = indices[i];
                // The triangle's own corners are skipped. Any other live vertex inside rejects the
                // ear.
                if (idx == a || idx == b || idx == c) continue;
                if (PointInTriangle(poly[idx], pa, pb, pc)) return false;
            }
            return true;
        }

        private static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool hasNeg = (d1 < 0f) || (d2 < 0f) || (d3 < 0f);
            bool hasPos = (d1 > 0f) || (d2 > 0f) || (d3 > 0f);
            // A zero d value counts as neither negative nor positive. A vertex lying exactly on
            // the candidate triangle's edge therefore counts as inside and blocks that ear.
            return !(hasNeg && hasPos);
        }
    }
}
