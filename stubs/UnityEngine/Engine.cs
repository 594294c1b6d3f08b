// Stand-in for Unity's player loop (Engine, host-driven), Time, Input, Screen and Debug: only what Cartografo calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Host control: the host ticks frames and quits; MonoBehaviour messages are called from here.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Todos = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Metodos = new Dictionary<(Type, string), MethodInfo>();

        // Advances Time, calls Start (first time) and Update on every active, enabled MonoBehaviour in creation
        // order, then LateUpdate, then clears the per-frame input edges.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Avancar(dt);
            Todos.RemoveAll(m => m.destroyed);
            MonoBehaviour[] agora = Todos.ToArray();
            foreach (MonoBehaviour m in agora)
            {
                if (!m.isActiveAndEnabled || !m.habilitado) continue;
                if (!m.iniciado)
                {
                    m.iniciado = true;
                    Chamar(m, "Start");
                }
                if (m.isActiveAndEnabled) Chamar(m, "Update");
            }
            foreach (MonoBehaviour m in agora)
            {
                if (m.isActiveAndEnabled && m.iniciado) Chamar(m, "LateUpdate");
            }
            Input.FimDoQuadro();
        }

        // Calls OnApplicationQuit on every MonoBehaviour still alive.
        public static void Quit()
        {
            foreach (MonoBehaviour m in Todos.ToArray())
            {
                if (!m.destroyed) Chamar(m, "OnApplicationQuit");
            }
        }

        internal static void Registrar(MonoBehaviour m) => Todos.Add(m);

        // Brings a behaviour's Awake/OnEnable/OnDisable up to date with its active and enabled state.
        internal static void Sincronizar(MonoBehaviour m)
        {
            if (m.destroyed) return;
            if (!m.acordado && m.gameObject.activeInHierarchy && !m.saindo)
            {
                m.acordado = true;
                Chamar(m, "Awake");
            }
            bool agora = m.acordado && m.isActiveAndEnabled;
            if (agora == m.habilitado) return;
            m.habilitado = agora;
            Chamar(m, agora ? "OnEnable" : "OnDisable");
        }

        internal static void Sincronizar(GameObject go)
        {
            foreach (Component c in go.componentes.ToArray())
            {
                if (c is MonoBehaviour m) Sincronizar(m);
            }
            foreach (Transform filho in go.transform.filhos.ToArray()) Sincronizar(filho.gameObject);
        }

        // OnDestroy for every awoken behaviour under go, then everything there is destroyed.
        internal static void Finalizar(GameObject go)
        {
            foreach (Component c in go.componentes.ToArray())
            {
                if (c is MonoBehaviour m && m.acordado && !m.destroyed) Chamar(m, "OnDestroy");
                c.destroyed = true;
            }
            foreach (Transform filho in go.transform.filhos.ToArray()) Finalizar(filho.gameObject);
            go.destroyed = true;
        }

        // A message is a parameterless method of that name, private ones in base classes included.
        internal static void Chamar(MonoBehaviour m, string nome)
        {
            Type tipo = m.GetType();
            if (!Metodos.TryGetValue((tipo, nome), out MethodInfo metodo))
            {
                for (Type t = tipo; metodo == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    metodo = t.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Metodos[(tipo, nome)] = metodo;
            }
            if (metodo == null) return;
            try
            {
                metodo.Invoke(m, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in a message is logged and the loop goes on.
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Avancar(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    // Host control: mousePosition, mouseScrollDelta and SetMouseButton are set by the host. Down/Up (and the
    // scroll delta) last until the end of the next Engine.Frame.
    public static class Input
    {
        private static readonly bool[] Preso = new bool[7], Desceu = new bool[7], Subiu = new bool[7];

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static void SetMouseButton(int button, bool down)
        {
            if (Preso[button] == down) return;
            Preso[button] = down;
            (down ? Desceu : Subiu)[button] = true;
        }

        public static bool GetMouseButton(int button) => Preso[button];
        public static bool GetMouseButtonDown(int button) => Desceu[button];
        public static bool GetMouseButtonUp(int button) => Subiu[button];

        internal static void FimDoQuadro()
        {
            Array.Clear(Desceu);
            Array.Clear(Subiu);
            mouseScrollDelta = Vector2.zero;
        }
    }

    // Host control: width/height are settable; Pixels is the screen (row 0 at the bottom), resized when the size changes.
    public static class Screen
    {
        private static Color32[] pixels;
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        public static Color32[] Pixels
        {
            get
            {
                if (pixels == null || pixels.Length != width * height) pixels = new Color32[width * height];
                return pixels;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }
}
