// Stand-in for Unity's Object, GameObject, Component, Behaviour and MonoBehaviour: only what Cartografo calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int ultimoId;
        private readonly int id = ++ultimoId;
        private string nome = "";
        internal bool destroyed;   // destroyed: compares equal to null
        internal bool saindo;      // being destroyed: OnDisable/OnDestroy are running

        public virtual string name { get => nome; set => nome = value; }
        public int GetInstanceID() => id;

        private static bool Vivo(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Vivo(a) || Vivo(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Vivo(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Takes effect at once: OnDisable, then OnDestroy, then the object (and its children) compares equal to null.
        public static void Destroy(Object obj)
        {
            // Unity puts off the destruction until the end of the current frame. Here it happens
            // during the call, so code after Destroy already sees the object compare equal to
            // null.
            if (Vivo(obj) && !obj.saindo) obj.Destruir();
        }

        internal virtual void Destruir() => destroyed = true;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> componentes = new List<Component>();
        private bool ativo = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        // typeof(RectTransform) among the components makes the transform a RectTransform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Criar(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type tipo in components)
            {
                if (!typeof(Transform).IsAssignableFrom(tipo)) AddComponent(tipo);
            }
        }

        public bool activeSelf => ativo;
        public bool activeInHierarchy => ativo && !saindo && !destroyed && (transform.pai is null || transform.pai.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (ativo == value) return;
            ativo = value;
            Engine.Sincronizar(this);
        }

        private Component Criar(Type tipo)
        {
            Component c = (Component)Activator.CreateInstance(tipo, true);
            c.go = this;
            componentes.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Runs Awake (and OnEnable) at once when the object is active, as Unity does.
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (t != null && GetComponent(t) == null) AddComponent(t);
                }
            }
            if (componentType == typeof(RectTransform))
            {
                return transform as RectTransform ?? TrocarPorRect();
            }
            Component c = Criar(componentType);
            if (c is MonoBehaviour m)
            {
                Engine.Registrar(m);
                Engine.Sincronizar(m);
            }
            return c;
        }

        // Adding a RectTransform replaces the plain Transform, keeping its place in the hierarchy.
        private RectTransform TrocarPorRect()
        {
            Transform velho = transform;
            RectTransform novo = (RectTransform)Criar(typeof(RectTransform));
            componentes.Remove(novo);
            componentes[0] = novo;
            novo.pai = velho.pai;
            if (velho.pai is not null) velho.pai.filhos[velho.pai.filhos.IndexOf(velho)] = novo;
            novo.filhos.AddRange(velho.filhos);
            foreach (Transform f in novo.filhos) f.pai = novo;
            novo.localRotation = velho.localRotation;
            novo.localScale = velho.localScale;
            novo.localPosition = velho.localPosition;
            velho.destroyed = true;
            transform = novo;
            return novo;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => componentes.Find(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => componentes.FindAll(c => !c.destroyed && c is T).ConvertAll(c => (T)(object)c).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] todos = GetComponentsInChildren<T>(includeInactive);
            return todos.Length > 0 ? todos[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> lista = new List<T>();
            Juntar(this, includeInactive, lista);
            return lista.ToArray();
        }

        private static void Juntar<T>(GameObject go, bool inativos, List<T> lista)
        {
            if (!inativos && !go.activeInHierarchy) return;
            lista.AddRange(go.GetComponents<T>());
            foreach (Transform filho in go.transform.filhos) Juntar(filho.gameObject, inativos, lista);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.pai)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void Destruir()
        {
            Marcar(this, true);
            Engine.Sincronizar(this);   // OnDisable
            Engine.Finalizar(this);     // OnDestroy, then everything compares equal to null
            transform.pai?.filhos.Remove(transform);
        }

        internal static void Marcar(GameObject go, bool saindo)
        {
            go.saindo = saindo;
            foreach (Transform filho in go.transform.filhos) Marcar(filho.gameObject, saindo);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal override void Destruir()
        {
            if (this is Transform) return;   // Unity refuses to destroy a Transform
            saindo = true;
            if (this is MonoBehaviour m)
            {
                Engine.Sincronizar(m);
                if (m.acordado) Engine.Chamar(m, "OnDestroy");
            }
            go.componentes.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool ligado = true;
        public bool enabled
        {
            get => ligado;
            set
            {
                if (ligado == value) return;
                ligado = value;
                if (this is MonoBehaviour m) Engine.Sincronizar(m);
            }
        }
        public bool isActiveAndEnabled => ligado && !saindo && !destroyed && go.activeInHierarchy;
    }

    // Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit) are
    // found by name and called by Engine.
    public class MonoBehaviour : Behaviour
    {
        internal bool acordado, habilitado, iniciado;
    }
}
