// Stand-in for Unity's Mesh and MeshFilter: vertex and index holders, never drawn. Part of the engine stand-in (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Arrays are copied in and out, as Unity's are, so a caller editing an array it got back
    /// changes nothing until it assigns it again.
    /// </summary>
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => _triangles = value != null ? (int[])value.Clone() : new int[0];
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetVertices(Vector3[] inVertices)
        {
            _vertices = inVertices != null ? (Vector3[])inVertices.Clone() : new Vector3[0];
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            _triangles = inTriangles != null ? inTriangles.ToArray() : new int[0];
        }

        public void SetTriangles(int[] inTriangles, int submesh)
        {
            triangles = inTriangles;
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _triangles = new int[0];
        }

        /// <summary>Nothing reads bounds in the stand-in, so there is nothing to recompute.</summary>
        public void RecalculateBounds()
        {
        }

        /// <summary>A GPU upload hint in Unity; nothing to do here.</summary>
        public void MarkDynamic()
        {
        }

        internal Mesh Copy()
        {
            return new Mesh
            {
                name = name + " Instance",
                _vertices = _vertices,
                _normals = _normals,
                _uv = _uv,
                _triangles = _triangles,
            };
        }
    }

    public class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _owned;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _owned = false;
            }
        }

        /// <summary>
        /// As in Unity, reading mesh gives this filter its own copy of a shared mesh the first
        /// time, so edits to it leave other users of the shared mesh alone.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (!_owned && _mesh != null)
                {
                    _mesh = _mesh.Copy();
                    _owned = true;
                }
                return _mesh;
            }
            set
            {
                _mesh = value;
                _owned = true;
            }
        }
    }
}
