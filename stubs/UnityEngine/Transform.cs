// Stand-in for UnityEngine.Transform: parent and children, Find, root, and local and world
// position, rotation and scale with real maths.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform padre;
        internal readonly List<Transform> hijos = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => padre; set => SetParent(value, true); }
        public Transform root => padre == null ? this : padre.root;
        public int childCount => hijos.Count;
        public Transform GetChild(int i) => hijos[i];

        public void SetParent(Transform nuevo, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            padre?.hijos.Remove(this);
            padre = nuevo;
            nuevo?.hijos.Add(this);
            // When worldPositionStays is true this stub restores only the world position and
            // rotation and leaves localScale as it was, while Unity also changes the local scale
            // so that the world scale is kept.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>A name, or a path of names separated by '/', among the children.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string parte in n.Split('/'))
            {
                t = t.hijos.Find(h => h.gameObject && h.name == parte);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => padre == null ? localPosition : padre.TransformPoint(localPosition);
            set => localPosition = padre == null ? value : padre.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => padre == null ? localRotation : padre.rotation * localRotation;
            set => localRotation = padre == null ? value : Quaternion.Inverse(padre.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return padre == null ? q : padre.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = padre == null ? p : padre.InverseTransformPoint(p);
            Vector3 r = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(r.x / localScale.x, r.y / localScale.y, r.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}
