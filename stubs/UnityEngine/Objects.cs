// Stand-in for the Unity engine's objects: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform and Camera, with the engine's null check and copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Object
    {
        internal bool destroyed;
        string nombre = "";

        public virtual string name { get => nombre; set => nombre = value; }

        // A destroyed object compares equal to null, as in the engine.
        static bool Nulo(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Nulo(a) || Nulo(b) ? Nulo(a) && Nulo(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Nulo(o);
        public override bool Equals(object o) => o is Object x ? this == x : (o == null && Nulo(this));
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the bare name here; Unity's ToString adds the object's type in brackets after the
        /// name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Only a GameObject original can be copied in this stub: any other becomes null in Copiar
        /// and fails on its name. Unity also accepts a component, copies its GameObject and returns
        /// the copied component.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)(Object)Copiar(original as GameObject, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object => Buscar(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Buscar(type).FirstOrDefault();

        static IEnumerable<Object> Buscar(Type tipo)
        {
            foreach (GameObject go in Mundo.Objetos())
            {
                if (tipo.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.componentes.ToArray())
                {
                    if (tipo.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        // A copy of a whole hierarchy, as a scene object: the serialized fields are copied, references
        // inside the copied hierarchy point at the copy, and each behaviour gets its Awake.
        static GameObject Copiar(GameObject original, Vector3 position, Quaternion rotation)
        {
            var mapa = new Dictionary<Object, Object>();
            var nuevos = new List<Component>();
            GameObject copia = CopiarArbol(original, null, mapa, nuevos);
            copia.name = original.name + "(Clone)";
            copia.transform.position = position;
            copia.transform.rotation = rotation;
            foreach (Component c in nuevos)
            {
                if (c is Transform) continue;
                foreach (FieldInfo f in Campos(c.GetType()))
                {
                    if (f.GetValue(c) is Object o && mapa.TryGetValue(o, out Object nuevo)) f.SetValue(c, nuevo);
                }
            }
            foreach (Component c in nuevos)
            {
                if (c is MonoBehaviour mb) Mundo.Despertar(mb);
            }
            return copia;
        }

        static GameObject CopiarArbol(GameObject original, Transform padre, Dictionary<Object, Object> mapa, List<Component> nuevos)
        {
            var go = new GameObject(original.name);
            mapa[original] = go;
            Transform t = go.transform, o = original.transform;
            t.SetParent(padre, false);
            t.localPosition = o.localPosition;
            t.localRotation = o.localRotation;
            t.localScale = o.localScale;
            mapa[o] = t;
            foreach (Component c in original.componentes)
            {
                if (c is Transform) continue;
                var nuevo = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (FieldInfo f in Campos(c.GetType())) f.SetValue(nuevo, f.GetValue(c));
                if (c is Behaviour b) ((Behaviour)nuevo).activo = b.activo;
                nuevo.gameObject = go;
                go.componentes.Add(nuevo);
                mapa[c] = nuevo;
                nuevos.Add(nuevo);
            }
            foreach (Transform hijo in o.hijos) CopiarArbol(hijo.gameObject, t, mapa, nuevos);
            return go;
        }

        // The fields the engine serializes: the engine's own state, and the public fields of
        // scripts; never [NonSerialized] ones.
        static IEnumerable<FieldInfo> Campos(Type tipo)
        {
            for (Type t = tipo; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool motor = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly) continue;
                    // Private script fields marked [SerializeField] are left out here, though
                    // Unity serializes and copies them.
                    if (motor || f.IsPublic) yield return f;
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> componentes = new List<Component>();
        internal Mundo.Escena escena;
        internal bool recurso;

        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            escena = Mundo.EscenaActiva;
            transform = new Transform { gameObject = this };
            componentes.Add(transform);
            Mundo.Nacer(this);
        }

        // An asset: outside every scene, never awake or updated.
        internal static GameObject Recurso(string name)
        {
            var go = new GameObject(name);
            Mundo.Olvidar(go);
            go.recurso = true;
            go.escena = null;
            return go;
        }

        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.escena);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type tipo)
        {
            var c = (Component)Activator.CreateInstance(tipo, true);
            c.gameObject = this;
            componentes.Add(c);
            if (!recurso && c is MonoBehaviour mb) Mundo.Despertar(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type tipo) => componentes.FirstOrDefault(tipo.IsInstanceOfType);
        public T[] GetComponents<T>() => componentes.OfType<T>().ToArray();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// includeInactive is ignored, so every component down the hierarchy is gathered; Unity by
        /// default leaves out components on inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var lista = new List<T>();
            Juntar(transform, lista);
            return lista.ToArray();
        }

        static void Juntar<T>(Transform t, List<T> lista)
        {
            foreach (Component c in t.gameObject.componentes) if (c is T x) lista.Add(x);
            foreach (Transform hijo in t.hijos) Juntar(hijo, lista);
        }

        /// <summary>
        /// Matches the whole name only, so 'a/b' is never read as a path, unlike Unity, which walks
        /// the hierarchy for a name containing '/'.
        /// </summary>
        public static GameObject Find(string name) => Mundo.Objetos().FirstOrDefault(go => go.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        internal bool activo = true;

        public bool enabled
        {
            get => activo;
            // Turning on calls no OnEnable here, while Unity calls it on an active object; only
            // turning off sends OnDisable.
            set
            {
                if (activo == value) return;
                activo = value;
                if (!value && this is MonoBehaviour mb && !gameObject.recurso) Mundo.Llamar(mb, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool empezado;

        public Coroutine StartCoroutine(IEnumerator routine) => Mundo.Empezar(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour dueno;
        internal IEnumerator pasos;
        internal float hasta;
        internal int fotograma;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float segundos;
        public WaitForSeconds(float seconds) { segundos = seconds; }
    }

    public class Transform : Component
    {
        Vector3 posicion = Vector3.zero;
        Quaternion giro = Quaternion.identity;
        Vector3 escala = Vector3.one;
        Transform padre;
        internal readonly List<Transform> hijos = new List<Transform>();

        public Vector3 localPosition { get => posicion; set => posicion = value; }
        public Quaternion localRotation { get => giro; set => giro = value; }
        public Vector3 localScale { get => escala; set => escala = value; }

        public Transform parent { get => padre; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.padre != null) t = t.padre; return t; } }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            padre?.hijos.Remove(this);
            padre = p;
            if (p != null)
            {
                p.hijos.Add(this);
                gameObject.escena = p.root.gameObject.escena;
            }
            // Only world position and rotation are kept here; Unity also adjusts localScale so
            // that the world scale stays.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get => padre == null ? posicion : padre.TransformPoint(posicion);
            set => posicion = padre == null ? value : padre.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => padre == null ? giro : padre.rotation * giro;
            set => giro = padre == null ? value : Quaternion.Inverse(padre.rotation) * value;
        }

        public Vector3 lossyScale => padre == null ? escala : Vector3.Scale(padre.lossyScale, escala);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 propia = Matrix4x4.TRS(posicion, giro, escala);
                return padre == null ? propia : padre.localToWorldMatrix * propia;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Girar(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Girar(Quaternion.AngleAxis(angle, axis), relativeTo);

        void Girar(Quaternion q, Space relativeTo)
        {
            if (relativeTo == Space.Self) giro = giro * q;
            else rotation = q * rotation;
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string parte in n.Split('/'))
            {
                t = t.hijos.FirstOrDefault(h => h.name == parte);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.padre) if (t == p) return true;
            return false;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any camera found counts here; Unity's main is the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }
}
