// Stand-in for Unity's Physics, Collider, BoxCollider and RaycastHit: casts against the colliders' world
// axis-aligned boxes, nearest hit first; only what Cartografo calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
        protected Collider() { Physics.Colisores.Add(this); }
        internal bool Ativo => !destroyed && !saindo && enabled && gameObject.activeInHierarchy;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The world box around the 8 transformed corners.
        public override Bounds bounds
        {
            get
            {
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 canto = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(canto, size)));
                }
                return b;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly List<Collider> Colisores = new List<Collider>();

        // Every enabled collider of an active object the ray enters within maxDistance, nearest first.
        // A collider the ray starts inside of is not hit, as in Unity.
        private static List<RaycastHit> Lancar(Vector3 origem, Vector3 direcao, float maximo, int mascara)
        {
            Colisores.RemoveAll(c => c.destroyed);
            Vector3 d = direcao.normalized;
            List<RaycastHit> batidas = new List<RaycastHit>();
            foreach (Collider c in Colisores)
            {
                if (c.Ativo && (mascara & (1 << c.gameObject.layer)) != 0 && c.bounds.Entrada(origem, d, out float t) && t <= maximo)
                {
                    batidas.Add(new RaycastHit { collider = c, point = origem + d * t, distance = t });
                }
            }
            batidas.Sort((a, b) => a.distance.CompareTo(b.distance));
            return batidas;
        }

        private static bool Primeira(List<RaycastHit> batidas, out RaycastHit hitInfo)
        {
            hitInfo = batidas.Count > 0 ? batidas[0] : default;
            return batidas.Count > 0;
        }



        /// <summary>
        /// queryTriggerInteraction is ignored, and colliders here have no trigger flag, so any
        /// enabled collider can be hit. Unity uses this argument to decide whether trigger
        /// colliders count.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Primeira(Lancar(start, end - start, (end - start).magnitude, layerMask), out hitInfo);


    }
}
