/*
 * Builds and caches the grid mesh used as a banner's cloth. Obtener looks a mesh up by shape id,
 * size index and design name, and calls Crear only on a miss. Crear lays out rows and columns
 * hanging down from y = 0 and bends them by the shape's functions. It maps each point into the
 * design through the Emblema and adds a back face with reversed triangles when the material's
 * shader draws only one side.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EstandartesDelJarl
{
    // Tela procedimental deformada por una forma
    public static class Mallas
    {
        private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        public static Mesh Obtener(Forma fo, int ti, float ancho, float alto, Emblema em)
        {
            // The key leaves out ancho and alto, so a later call with the same shape, size index
            // and design reuses the first mesh, whatever dimensions it passes.
            string k = fo.id + "|" + ti + "|" + (em != null ? em.nombre : "-");
            Mesh m;
            // A destroyed mesh compares equal to null in Unity, so it gets rebuilt.
            if (cache.TryGetValue(k, out m) && m != null) return m;
            m = Crear(fo, ancho, alto, em);
            cache[k] = m;
            return m;
        }

        private static Mesh Crear(Forma f, float ancho, float alto, Emblema em)
        {
            // About five cells per unit of size, clamped, and never fewer columns than the shape
            // asks for. Example: ancho 1.5 and alto 2 give 8 columns and 10 rows, which is 99
            // vertices per face.
            int cols = Mathf.Max(f.columnas, Mathf.Clamp(Mathf.CeilToInt(ancho * 5f), 6, 40));
            int filas = Mathf.Clamp(Mathf.CeilToInt(alto * 5f), 8, 48);
            float anchoMaximo = f.AnchoMaximo();

            // Los shaders de vegetacion y de dos caras se ven por ambos lados; con
            // cualquier otro se duplican los vertices con los triangulos al reves
            string sh = em != null && em.mat != null && em.mat.shader != null ? em.mat.shader.name.ToLowerInvariant() : "custom/vegetation";
            // With no material, the name defaults to one containing vegetation, so only one face
            // is built.
            bool doble = !sh.Contains("vegetation") && !sh.Contains("twosided") && !sh.Contains("double");
            int basicos = (cols + 1) * (filas + 1);
            int n = doble ? basicos * 2 : basicos;
            Vector3[] vs = new Vector3[n];
            Vector2[] uvs = new Vector2[n];
            Color[] colores = em != null && em.col != null ? new Color[n] : null;

            for (int r = 0; r <= filas; r++)
            {
                for (int c = 0; c <= cols; c++)
                {
                    float t = c / (float)cols;                       // 0..1 desde la driza
                    float v = r / (float)filas;                      // 0..1 desde arriba
                    float borde = v * Mathf.Clamp01(f.borde(t));     // estrecha la punta
                    float x = (t - 0.5f) * f.anchura(borde);         // se abre o se cierra
                    // The depth bulge is zero on the first and last columns and where borde is 0
                    // or 1, and largest in the middle.
                    float fondo = f.abombado * ancho * Mathf.Sin(Mathf.PI * t) * Mathf.Sin(Mathf.PI * borde);

                    int idx = r * (cols + 1) + c;
                    // The top row sits at y = 0 and the cloth hangs toward negative y. The pinning
                    // in Estandarte depends on this.
                    vs[idx] = new Vector3(x * ancho, -borde * alto, fondo);
                    // La coordenada del dibujo sale de la posicion del punto en la
                    // anchura maxima de la forma, asi la forma recorta el dibujo
                    float su = x / anchoMaximo + 0.5f;
                    // Example: anchoMaximo 1, a shape width of 0.5 at this row and t = 1 give
                    // x = 0.25 and su = 0.75, so narrower rows show only the middle of the design.
                    // Without a design, v is 1 - borde.
                    Vector2 uv = em != null ? em.UV(su, borde) : new Vector2(su, 1f - borde);
                    uvs[idx] = uv;
                    if (colores != null) colores[idx] = em.Color(su, borde);

                    if (doble)
                    {
                        vs[idx + basicos] = vs[idx];                  // copia para
                        uvs[idx + basicos] = uv;                      // la otra cara
                        if (colores != null) colores[idx + basicos] = colores[idx];
                    }
                }
            }

            List<int> tris = new List<int>(cols * filas * 12);
            for (int r = 0; r < filas; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // a and b are neighbours on row r, and cc and d are the vertices below them.
                    // The back copy uses the same quads with the opposite winding.
                    int a = r * (cols + 1) + c;
                    int b = a + 1, cc = a + (cols + 1), d = cc + 1;
                    tris.Add(a); tris.Add(cc); tris.Add(b);
                    tris.Add(b); tris.Add(cc); tris.Add(d);
                    if (doble)
                    {
                        tris.Add(a + basicos); tris.Add(b + basicos); tris.Add(cc + basicos);
                        tris.Add(b + basicos); tris.Add(d + basicos); tris.Add(cc + basicos);
                    }
                }
            }

            Mesh me = new Mesh();
            me.name = "EJ_" + f.id;
            // More than 65000 vertices need 32-bit indices, because 16-bit indices cannot address
            // them all.
            if (vs.Length > 65000) me.indexFormat = IndexFormat.UInt32;
            me.vertices = vs;
            me.uv = uvs;
            me.SetTriangles(tris, 0);
            if (colores != null) me.colors = colores;
            // The back vertices are separate copies with reversed triangles, so they get the
            // opposite normals.
            me.RecalculateNormals();
            me.RecalculateBounds();
            me.RecalculateTangents();

            return me;
        }
    }
}
