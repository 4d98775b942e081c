// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): the engine is not to be had here. A destroyed object equals null, Instantiate
// deep-copies a hierarchy and runs Awake on the copy, Destroy waits for the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destruido;
        private string nombre = "";

        public virtual string name { get => nombre; set => nombre = value; }

        private static bool EsNulo(Object o) => ReferenceEquals(o, null) || o.destruido;
        public static implicit operator bool(Object o) => !EsNulo(o);
        public static bool operator ==(Object a, Object b) => EsNulo(a) ? EsNulo(b) : !EsNulo(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives only the name, while Unity's ToString also adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object o) { if (!EsNulo(o)) Bucle.pendientes.Add(o); }
        public static void DestroyImmediate(Object o) { if (!EsNulo(o)) o.Destruir(); }
        internal virtual void Destruir() { destruido = true; }

        /// <summary>The live, active components of a type in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Bucle.vivos.OfType<T>().Where(c => !c.destruido && c.gameObject.activeInHierarchy).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Copia.Instanciar(original);
        internal Object Clonar() => (Object)MemberwiseClone();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> componentes = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Unir(this);
            componentes.Add(transform);
        }

        /// <summary>Activating an object whose components never woke runs their Awake.</summary>
        public void SetActive(bool valor)
        {
            bool antes = activeInHierarchy;
            activeSelf = valor;
            // Activation sends only Awake. Unity would also send OnEnable, and nothing in this
            // file sends OnEnable, OnDisable or Start.
            if (!antes && activeInHierarchy) Bucle.Despertar(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type tipo)
        {
            var c = (Component)Activator.CreateInstance(tipo);
            c.Unir(this);
            componentes.Add(c);
            if (activeInHierarchy) Bucle.LlamarAwake(c);
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type tipo) => componentes.FirstOrDefault(c => !c.destruido && tipo.IsInstanceOfType(c));
        public T[] GetComponents<T>() => componentes.Where(c => !c.destruido).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var lista = new List<T>();
            Recorrer(this, includeInactive, lista);
            return lista.ToArray();
        }

        private static void Recorrer<T>(GameObject g, bool inactivos, List<T> lista)
        {
            if (!inactivos && !g.activeInHierarchy) return;
            lista.AddRange(g.GetComponents<T>());
            foreach (var h in g.transform.hijos) Recorrer(h.gameObject, inactivos, lista);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType tipo)
        {
            var g = new GameObject(tipo.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitiva(tipo);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Every type but Cube gets a plain Collider, while Unity adds a sphere, capsule or
            // mesh collider to match the shape.
            if (tipo == PrimitiveType.Cube) g.AddComponent<BoxCollider>(); else g.AddComponent<Collider>();
            return g;
        }

        internal override void Destruir()
        {
            foreach (var h in transform.hijos.ToArray()) h.gameObject.Destruir();
            foreach (var c in componentes.ToArray()) c.Destruir();
            transform.SetParent(null, false);
            destruido = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Unir(GameObject g) { gameObject = g; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Destruir()
        {
            destruido = true;
            gameObject.componentes.Remove(this);
            Bucle.vivos.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        [NonSerialized] internal bool despierto;

        internal override void Unir(GameObject g)
        {
            base.Unir(g);
            Bucle.vivos.Add(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> corrutinas;

        /// <summary>Runs the routine up to its first yield at once, then steps it each frame.</summary>
        public Coroutine StartCoroutine(IEnumerator rutina)
        {
            var c = new Coroutine(rutina);
            (corrutinas ??= new List<Coroutine>()).Add(c);
            c.Avanzar();
            return c;
        }

        public void StopAllCoroutines()
        {
            if (corrutinas == null) return;
            foreach (var c in corrutinas) c.terminada = true;
            corrutinas.Clear();
        }
    }

    public class YieldInstruction { internal virtual bool Lista => true; }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> pila = new Stack<IEnumerator>();
        private object espera;
        private int fotograma;
        internal bool terminada;
        internal override bool Lista => terminada;

        internal Coroutine(IEnumerator rutina) { pila.Push(rutina); }

        internal void Avanzar()
        {
            while (!terminada && pila.Count > 0)
            {
                if (espera != null)
                {
                    if (Time.frameCount <= fotograma) return;
                    if (espera is YieldInstruction y && !y.Lista) return;
                    espera = null;
                }
                IEnumerator arriba = pila.Peek();
                bool sigue;
                try { sigue = arriba.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!sigue) { pila.Pop(); continue; }
                if (arriba.Current is IEnumerator anidada) { pila.Push(anidada); continue; }
                // null and every yield instruction wait at least until the next frame.
                espera = arriba.Current ?? this;
                fotograma = Time.frameCount;
                return;
            }
            terminada = true;
        }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        private readonly float hasta;
        public WaitForSecondsRealtime(float time) { hasta = Time.unscaledTime + time; }
        internal override bool Lista => Time.unscaledTime >= hasta;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        internal override bool Lista => isDone;
    }

    public static class Debug
    {
        /// <summary>
        /// Prints only the exception's type name and message to standard output, without the stack
        /// trace Unity logs.
        /// </summary>
        public static void LogException(Exception e) =>
            Console.WriteLine("[Error:Unity Log] " + e.GetType().Name + ": " + e.Message);
    }

    /// <summary>
    /// The engine's player loop, which the host drives: Update on every active behaviour, then
    /// coroutines, then audio, then the destroys of the frame.
    /// </summary>
    public static class Bucle
    {
        /// <summary>
        /// Only Behaviours join this list, in Behaviour.Unir. So FindObjectsOfType never finds a
        /// Transform, renderer, filter or collider, while Unity finds any component.
        /// </summary>
        internal static readonly List<Component> vivos = new List<Component>();
        internal static readonly List<Object> pendientes = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> mensajes = new Dictionary<(Type, string), MethodInfo>();

        public static void Fotograma(float dt)
        {
            Time.Avanzar(dt);
            var ahora = vivos.ToArray();
            foreach (var c in ahora)
                if (c is MonoBehaviour mb && Activo(mb)) Llamar(mb, "Update");
            foreach (var c in ahora)
                if (c is MonoBehaviour mb && mb.corrutinas != null && Activo(mb))
                {
                    foreach (var r in mb.corrutinas.ToArray()) r.Avanzar();
                    mb.corrutinas.RemoveAll(r => r.terminada);
                }
            foreach (var c in ahora)
                if (c is AudioSource a && !a.destruido && a.gameObject.activeInHierarchy) a.Avanzar(dt);
            FinDeFotograma();
        }

        public static void FinDeFotograma()
        {
            var lista = pendientes.ToArray();
            pendientes.Clear();
            foreach (var o in lista) if (o) o.Destruir();
        }

        /// <summary>Destroys every object and clears the loop, for a new start of the host.</summary>
        public static void Reiniciar()
        {
            foreach (var c in vivos.ToArray()) if (c) c.gameObject.transform.root.gameObject.Destruir();
            vivos.Clear();
            pendientes.Clear();
            Time.Reiniciar();
        }

        private static bool Activo(Behaviour b) => !b.destruido && b.enabled && b.despierto && b.gameObject.activeInHierarchy;

        internal static void Despertar(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.componentes.ToArray()) LlamarAwake(c);
            foreach (var h in g.transform.hijos.ToArray()) Despertar(h.gameObject);
        }

        internal static void LlamarAwake(Component c)
        {
            if (!(c is Behaviour b) || b.despierto || b.destruido) return;
            b.despierto = true;
            Llamar(b, "Awake");
        }

        /// <summary>Calls a message method such as Update by name, logging what it throws.</summary>
        public static void Llamar(Component c, string mensaje)
        {
            var clave = (c.GetType(), mensaje);
            if (!mensajes.TryGetValue(clave, out var m))
            {
                for (Type t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(mensaje, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                mensajes[clave] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    /// <summary>Instantiate: copies a hierarchy and every serialized field of its components.</summary>
    internal static class Copia
    {
        private static readonly MethodInfo clonar = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Instanciar(Object o)
        {
            if (o is Component c) return Instanciar(c.gameObject) is GameObject g ? g.GetComponent(c.GetType()) : null;
            if (!(o is GameObject original))
            {
                Object copia = o.Clonar();
                copia.name = o.name + "(Clone)";
                return copia;
            }
            var mapa = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject nuevo = Crear(original, null, mapa);
            foreach (var par in mapa.ToArray())
                if (par.Key is Component k && !(k is Transform)) CopiarCampos(k, par.Value, mapa);
            nuevo.name = original.name + "(Clone)";
            nuevo.transform.localPosition = original.transform.position;
            nuevo.transform.localRotation = original.transform.rotation;
            Bucle.Despertar(nuevo);
            return nuevo;
        }

        private static GameObject Crear(GameObject g, Transform padre, Dictionary<object, object> mapa)
        {
            var n = new GameObject(g.name) { layer = g.layer, activeSelf = g.activeSelf };
            mapa[g] = n;
            mapa[g.transform] = n.transform;
            if (padre != null) n.transform.SetParent(padre, false);
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            n.transform.localScale = g.transform.localScale;
            foreach (var c in g.componentes)
            {
                if (c is Transform) continue;
                var k = (Component)c.Clonar();
                k.Unir(n);
                n.componentes.Add(k);
                mapa[c] = k;
            }
            foreach (var h in g.transform.hijos) Crear(h.gameObject, n.transform, mapa);
            return n;
        }

        private static void CopiarCampos(object origen, object destino, Dictionary<object, object> mapa)
        {
            // Every instance field declared below Object is copied, including private fields
            // without SerializeField and property backing fields, while Unity copies only
            // serialized fields. A field marked NonSerialized is set to null or zero, so it loses
            // even its initializer.
            for (Type t = origen.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(destino, (f.Attributes & FieldAttributes.NotSerialized) != 0 ? null : Valor(f.GetValue(origen), mapa));
        }

        private static object Valor(object v, Dictionary<object, object> mapa)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType) return v;
            if (mapa.TryGetValue(v, out var ya)) return ya;
            if (v is Object) return v;    // an asset or an object outside the copy stays shared
            if (v is Array a)
            {
                var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Valor(a.GetValue(i), mapa), i);
                return n;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) n.Add(Valor(x, mapa));
                return n;
            }
            object copia = clonar.Invoke(v, null);
            CopiarCampos(v, copia, mapa);
            return copia;
        }
    }
}
