// Stand-in for the game's ZNetScene, which registers every networked prefab: here it builds a
// small set of them (two banners, a fermenter, a smelter, a charcoal kiln, items and creatures)
// under an inactive holder, so that no prefab wakes or updates.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Transform deposito;

    /// <summary>
    /// The game's ZNetScene takes its prefabs from the game's assets, but this Awake builds only
    /// these in code, so GetPrefab gives null for every other name.
    /// </summary>
    private void Awake()
    {
        instance = this;
        var d = new GameObject("prefabs");
        d.SetActive(false);
        d.transform.SetParent(transform, false);
        deposito = d.transform;

        Estandarte("piece_banner01", "Custom/Piece", false);
        Estandarte("piece_banner02", "Custom/Vegetation", true);

        var fermentador = Prefab("fermenter", "$piece_fermenter").AddComponent<Fermenter>();
        foreach (var (de, a) in new[] { ("MeadBaseHealthMinor", "MeadHealthMinor"), ("MeadBaseStaminaMinor", "MeadStaminaMinor") })
            fermentador.m_conversion.Add(new Fermenter.ItemConversion { m_from = Objeto(de), m_to = Objeto(a), m_producedItems = 6 });
        Prefab("smelter", "$piece_smelter").AddComponent<Smelter>().m_name = "$piece_smelter";
        Prefab("charcoal_kiln", "$piece_charcoalkiln").AddComponent<Smelter>().m_name = "$piece_charcoalkiln";

        foreach (var n in new[] { "Wolf", "Lox", "Boar" }) Criatura<Character>(n);
        foreach (var n in new[] { "Troll", "Greydwarf", "Draugr" }) Criatura<Humanoid>(n);
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    private GameObject Nuevo(string nombre, Transform padre)
    {
        var g = new GameObject(nombre);
        g.transform.SetParent(padre, false);
        return g;
    }

    private GameObject Red(string nombre)
    {
        GameObject g = Nuevo(nombre, deposito);
        g.AddComponent<ZNetView>();
        m_prefabs.Add(g);
        return g;
    }

    private GameObject Prefab(string nombre, string pieza)
    {
        GameObject g = Red(nombre);
        g.AddComponent<Piece>().m_name = pieza;
        return g;
    }

    private ItemDrop Objeto(string nombre)
    {
        GameObject g = Nuevo(nombre, deposito);
        m_prefabs.Add(g);
        return g.AddComponent<ItemDrop>();
    }

    private void Criatura<T>(string nombre) where T : Character
    {
        Red(nombre).AddComponent<T>().m_name = "$enemy_" + nombre.ToLowerInvariant();
    }

    /// <summary>A wooden pole across the top and a cloth of 1.18 x 2.97 m hanging from it: a
    /// readable grid mesh with UVs, and with vertex colours if asked.</summary>
    private void Estandarte(string nombre, string shader, bool colores)
    {
        GameObject g = Prefab(nombre, "$" + nombre);

        GameObject palo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        palo.name = "pole";
        palo.layer = 10;
        palo.transform.SetParent(g.transform, false);
        palo.transform.localPosition = new Vector3(0f, 3f, 0f);
        palo.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        palo.transform.localScale = new Vector3(0.07f, 0.7f, 0.07f);
        palo.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "wood_pole" };

        const int columnas = 8, filas = 12;
        var vs = new Vector3[(columnas + 1) * (filas + 1)];
        var uv = new Vector2[vs.Length];
        var cs = new Color[vs.Length];
        var tris = new List<int>();
        for (int r = 0; r <= filas; r++)
            for (int c = 0; c <= columnas; c++)
            {
                int i = r * (columnas + 1) + c;
                float u = c / (float)columnas, v = 1f - r / (float)filas;
                vs[i] = new Vector3(1.18f * (u - 0.5f), -2.97f * (1f - v), 0f);
                // The second banner's design fills only part of its texture.
                uv[i] = colores ? new Vector2(0.25f + 0.5f * u, 0.5f + 0.5f * v) : new Vector2(u, v);
                cs[i] = new Color(1f - 0.5f * u, 0.2f, 0.2f + 0.6f * v, 1f);
                if (r < filas && c < columnas)
                    tris.AddRange(new[] { i, i + columnas + 1, i + 1, i + 1, i + columnas + 1, i + columnas + 2 });
            }
        var malla = new Mesh { name = nombre + "_cloth", vertices = vs, uv = uv };
        if (colores) malla.colors = cs;
        malla.SetTriangles(tris, 0);
        malla.RecalculateNormals();
        malla.RecalculateBounds();

        GameObject tela = Nuevo("cloth", g.transform);
        tela.layer = 9;
        tela.transform.localPosition = new Vector3(0f, 2.95f, 0f);
        var smr = tela.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = malla;
        smr.sharedMaterial = new Material(Shader.Find(shader)) { name = nombre + "_mat" };
        tela.AddComponent<Cloth>();
    }
}
