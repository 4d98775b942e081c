// Stand-in for Unity's mesh and rendering types (Mesh, Material, Shader, renderers, colliders,
// Cloth): nothing is drawn and there is no physics, but meshes hold and recalculate real data.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] vertices_ = new Vector3[0];
        private Vector3[] normals_ = new Vector3[0];
        private Vector2[] uv_ = new Vector2[0];
        private Color[] colors_ = new Color[0];
        private readonly List<int[]> submallas = new List<int[]> { new int[0] };

        /// <summary>Meshes made at run time are readable; a model imported without it is not.</summary>
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int subMeshCount { get => submallas.Count; set { while (submallas.Count < value) submallas.Add(new int[0]); } }

        public Vector3[] vertices { get => (Vector3[])vertices_.Clone(); set => vertices_ = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normals_.Clone(); set => normals_ = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uv_.Clone(); set => uv_ = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colors_.Clone(); set => colors_ = (Color[])value.Clone(); }
        public int[] triangles => submallas.SelectMany(s => s).ToArray();

        public uint GetIndexCount(int sub) => (uint)submallas[sub].Length;
        public int[] GetTriangles(int sub) => (int[])submallas[sub].Clone();
        public void SetTriangles(List<int> indices, int sub) => SetTriangles(indices.ToArray(), sub);
        public void SetTriangles(int[] indices, int sub)
        {
            subMeshCount = sub + 1;
            submallas[sub] = (int[])indices.Clone();
        }

        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = new Bounds(); return; }
            Vector3 mn = vertices_[0], mx = vertices_[0];
            foreach (var v in vertices_) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        /// <summary>Each vertex gets the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices_.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = vertices_[t[i]], b = vertices_[t[i + 1]], c = vertices_[t[i + 2]];
                Vector3 cara = Vector3.Cross(b - a, c - a);
                n[t[i]] += cara; n[t[i + 1]] += cara; n[t[i + 2]] += cara;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals_ = n;
        }

        /// <summary>Tangents only serve normal maps, which nothing here draws.</summary>
        public void RecalculateTangents() { }

        /// <summary>A primitive's mesh, as CreatePrimitive makes it: a unit box, or a cylinder
        /// of diameter 1 and height 2 along Y.</summary>
        internal static Mesh Primitiva(PrimitiveType tipo)
        {
            // Only the side walls are built, with no top or bottom faces. Every type but Cylinder
            // gets the cube's four-sided box. Unity's cube and cylinder have caps, and its sphere,
            // capsule, plane and quad each have their own shape.
            var vs = new List<Vector3>();
            var tri = new List<int>();
            int lados = tipo == PrimitiveType.Cylinder ? 12 : 4;
            float alto = tipo == PrimitiveType.Cylinder ? 1f : 0.5f, radio = tipo == PrimitiveType.Cylinder ? 0.5f : 0.7071f;
            for (int i = 0; i < lados; i++)
            {
                float a = (i + 0.5f) * 2f * Mathf.PI / lados;
                float x = radio * (float)System.Math.Cos(a), z = radio * Mathf.Sin(a);
                vs.Add(new Vector3(x, -alto, z));
                vs.Add(new Vector3(x, alto, z));
                int j = (i + 1) % lados;
                tri.AddRange(new[] { 2 * i, 2 * i + 1, 2 * j, 2 * j, 2 * i + 1, 2 * j + 1 });
            }
            var m = new Mesh { name = tipo.ToString(), vertices = vs.ToArray() };
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            m.RecalculateNormals();
            return m;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string nombre) => new Shader { name = nombre };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }

    /// <summary>No simulation: the cloth keeps the shape of its renderer's mesh.</summary>
    public class Cloth : Component
    {
        private ClothSkinningCoefficient[] coeficientes;

        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public float damping { get; set; }
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public float friction { get; set; } = 0.5f;
        public float sleepThreshold { get; set; } = 0.1f;
        public bool useGravity { get; set; } = true;
        public bool useTethers { get; set; } = true;

        /// <summary>The vertices of the sibling SkinnedMeshRenderer's mesh.</summary>
        public Vector3[] vertices
        {
            get
            {
                var smr = GetComponent<SkinnedMeshRenderer>();
                return smr != null && smr.sharedMesh != null ? smr.sharedMesh.vertices : new Vector3[0];
            }
        }

        /// <summary>One per vertex; a new cloth lets every vertex move.</summary>
        public ClothSkinningCoefficient[] coefficients
        {
            get
            {
                int n = vertices.Length;
                if (coeficientes == null || coeficientes.Length != n)
                {
                    coeficientes = new ClothSkinningCoefficient[n];
                    for (int i = 0; i < n; i++) coeficientes[i].maxDistance = float.MaxValue;
                }
                return (ClothSkinningCoefficient[])coeficientes.Clone();
            }
            set
            {
                if (value.Length != vertices.Length) throw new System.ArgumentException("coefficients: one per vertex");
                coeficientes = (ClothSkinningCoefficient[])value.Clone();
            }
        }
    }
}
