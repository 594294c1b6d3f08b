// Stand-in for Unity's Transform, RectTransform and RectTransformUtility: only what Cartografo calls.
// UI is a screen-space overlay: world units are screen pixels, (0,0) at the bottom-left.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform pai;
        internal readonly List<Transform> filhos = new List<Transform>();
        private Vector3 posicaoLocal;

        protected Transform() { }

        public virtual Vector3 localPosition { get => posicaoLocal; set => posicaoLocal = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => pai is null ? localPosition : pai.TransformPoint(localPosition);
            set => localPosition = pai is null ? value : pai.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => pai is null ? localRotation : pai.rotation * localRotation;
            set => localRotation = pai is null ? value : Quaternion.Inverse(pai.rotation) * value;
        }

        public Vector3 lossyScale => pai is null ? localScale : Vector3.Scale(pai.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return pai is null ? p : pai.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((pai is null ? position : pai.InverseTransformPoint(position)) - localPosition);
            Vector3 s = localScale;
            return new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
        }

        public Transform parent { get => pai; set => SetParent(value); }
        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, pai)) return;
            Vector3 pos = position, escala = lossyScale;
            Quaternion rot = rotation;
            pai?.filhos.Remove(this);
            pai = p;
            p?.filhos.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                Vector3 s = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(escala.x / s.x, escala.y / s.y, escala.z / s.z);
                position = pos;
            }
            Engine.Sincronizar(gameObject);   // the new parent may change activeInHierarchy
        }

        public IEnumerator GetEnumerator() => filhos.ToArray().GetEnumerator();

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform atual = this;
            foreach (string parte in n.Split('/'))
            {
                atual = atual.filhos.Find(f => f.gameObject.name == parte);
                if (atual is null) return null;
            }
            return atual;
        }

        public int GetSiblingIndex() => pai is null ? 0 : pai.filhos.IndexOf(this);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// A transform without a parent keeps its place in this stub. Unity reorders the scene's
        /// root objects instead, and for roots GetSiblingIndex gives their root index, not 0 as
        /// here.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (pai is null) return;
            pai.filhos.Remove(this);
            pai.filhos.Insert(Mathf.Clamp(index, 0, pai.filhos.Count), this);
        }
    }

    // anchoredPosition is kept; localPosition follows from the parent's rect, the anchors and the pivot.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // A root RectTransform with a Canvas fills the screen.
        private bool Tela => !(pai is RectTransform) && GetComponent<Canvas>() != null;
        private Rect RectDoPai => pai is RectTransform r ? r.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 Tamanho
        {
            get
            {
                if (Tela) return new Vector2(Screen.width / localScale.x, Screen.height / localScale.y);
                return Vector2.Scale(RectDoPai.size, anchorMax - anchorMin) + sizeDelta;
            }
        }

        // The anchor reference point in the parent's space: where the pivot sits when anchoredPosition is zero.
        private Vector2 Ancora
        {
            get
            {
                Rect p = RectDoPai;
                Vector2 a0 = p.min + Vector2.Scale(p.size, anchorMin), a1 = p.min + Vector2.Scale(p.size, anchorMax);
                return a0 + Vector2.Scale(a1 - a0, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 s = Tamanho;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (Tela)
                {
                    Vector3 mundo = new Vector3(pivot.x * Screen.width, pivot.y * Screen.height, 0f);
                    return pai is null ? mundo : pai.InverseTransformPoint(mundo);
                }
                Vector2 p = Ancora + anchoredPosition;
                return new Vector3(p.x, p.y, z);
            }
            set
            {
                if (Tela) return;
                anchoredPosition = (Vector2)value - Ancora;
                z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = sizeDelta;
            s[i] = size - RectDoPai.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    // Overlay canvas: screen points are world points, so the camera is not needed (null in Cartografo).
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>
        /// Always succeeds and ignores cam in this stub. Unity casts a ray from cam through the
        /// point onto the rectangle's plane and returns false when it misses.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
    }
}
