// Stand-in for Unity's UnityEngine.EventSystems (UIBehaviour, EventSystem, input module, PointerEventData, handlers): only what Cartografo calls.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        // The legacy pointer's wheel delta is already in notches.
        public virtual Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 scrollDelta) => scrollDelta;
    }

    public class StandaloneInputModule : BaseInputModule { }

    // Each Update (current system only): the topmost raycast-target Graphic under Input.mousePosition gets
    // exit/enter up its parents; a press deselects what the pointer is not over and selects a navigable
    // Selectable (left button); a release over the same click handler it was pressed on clicks it; the wheel scrolls.
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> sistemas = new List<EventSystem>();
        public EventSystem() { sistemas.Add(this); }

        // The last enabled one.
        public static EventSystem current
        {
            get
            {
                sistemas.RemoveAll(s => s == null);
                for (int i = sistemas.Count - 1; i >= 0; i--)
                    if (sistemas[i].isActiveAndEnabled) return sistemas[i];
                return null;
            }
            set { sistemas.Remove(value); sistemas.Add(value); }
        }

        private GameObject selecionado;
        private List<GameObject> sobre = new List<GameObject>();
        private readonly GameObject[] apertado = new GameObject[3];

        public GameObject currentSelectedGameObject => selecionado;

        public BaseInputModule currentInputModule
        {
            get
            {
                BaseInputModule m = GetComponent<BaseInputModule>();
                return m != null && m.isActiveAndEnabled ? m : null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecionado == selected) return;
            GameObject antigo = selecionado;
            selecionado = selected;
            if (antigo != null) foreach (Selectable s in Tratadores<Selectable>(antigo)) s.SelecaoMudou(false);
            if (selected != null) foreach (Selectable s in Tratadores<Selectable>(selected)) s.SelecaoMudou(true);
        }

        protected virtual void Update()
        {
            if (current != this) return;
            Vector3 mouse = Input.mousePosition;
            Vector2 ponto = new Vector2(mouse.x, mouse.y);
            GameObject alvo = Raycast(ponto);
            PointerEventData dados = new PointerEventData(this) { position = ponto, pointerEnter = alvo };

            List<GameObject> cadeia = new List<GameObject>();
            for (Transform t = alvo == null ? null : alvo.transform; t != null; t = t.parent) cadeia.Add(t.gameObject);
            List<GameObject> antigos = sobre;
            sobre = cadeia;
            foreach (GameObject go in antigos)
                if (go != null && !cadeia.Contains(go)) Executar<IPointerExitHandler>(go, h => h.OnPointerExit(dados));
            foreach (GameObject go in cadeia)
                if (!antigos.Contains(go)) Executar<IPointerEnterHandler>(go, h => h.OnPointerEnter(dados));

            for (int b = 0; b < 3; b++)
            {
                dados.button = (PointerEventData.InputButton)b;
                if (Input.GetMouseButtonDown(b))
                {
                    GameObject comSelecao = PrimeiroAcima<Selectable>(alvo);
                    if (comSelecao != selecionado) SetSelectedGameObject(null);
                    Selectable s = comSelecao != null ? Tratadores<Selectable>(comSelecao)[0] : null;
                    if (b == 0 && s != null && s.IsInteractable() && s.navigation.mode != Navigation.Mode.None)
                        SetSelectedGameObject(comSelecao);
                    apertado[b] = PrimeiroAcima<IPointerClickHandler>(alvo);
                }
                if (Input.GetMouseButtonUp(b))
                {
                    GameObject clicado = PrimeiroAcima<IPointerClickHandler>(alvo);
                    dados.pointerPress = apertado[b];
                    if (clicado != null && clicado == apertado[b])
                        Executar<IPointerClickHandler>(clicado, h => h.OnPointerClick(dados));
                    apertado[b] = null;
                }
            }

            Vector2 roda = Input.mouseScrollDelta;
            if (roda.x != 0f || roda.y != 0f)
            {
                dados.scrollDelta = roda;
                GameObject rolado = PrimeiroAcima<IScrollHandler>(alvo);
                if (rolado != null) Executar<IScrollHandler>(rolado, h => h.OnScroll(dados));
            }
        }

        // Topmost active, enabled raycast-target Graphic containing the point and not clipped by a RectMask2D
        // above it. Later in hierarchy order (later sibling, or deeper) is on top.
        internal static GameObject Raycast(Vector2 ponto)
        {
            Graphic.Todos.RemoveAll(g => g == null);
            Graphic melhor = null;
            List<int> caminhoDoMelhor = null;
            foreach (Graphic g in Graphic.Todos)
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || !g.Contem(ponto) || Recortado(g.transform, ponto)) continue;
                List<int> caminho = Caminho(g.transform);
                if (melhor == null || Comparar(caminho, caminhoDoMelhor) >= 0) { melhor = g; caminhoDoMelhor = caminho; }
            }
            return melhor == null ? null : melhor.gameObject;
        }

        private static bool Recortado(Transform t, Vector2 ponto)
        {
            for (; t != null; t = t.parent)
                foreach (RectMask2D m in t.GetComponents<RectMask2D>())
                    if (m.isActiveAndEnabled && !m.Contem(ponto)) return true;
            return false;
        }

        // Sibling indices from the root down, after the root's canvas sortingOrder and creation order
        // (roots have no siblings here: a higher sortingOrder, then a later root, is on top).
        private static List<int> Caminho(Transform t)
        {
            List<int> caminho = new List<int>();
            for (; t.parent != null; t = t.parent) caminho.Insert(0, t.GetSiblingIndex());
            Canvas canvas = t.GetComponent<Canvas>();
            caminho.Insert(0, t.GetInstanceID());
            caminho.Insert(0, canvas != null ? canvas.sortingOrder : 0);
            return caminho;
        }

        private static int Comparar(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }

        // The active, enabled components of go that implement T.
        private static List<T> Tratadores<T>(GameObject go) where T : class
        {
            List<T> lista = new List<T>();
            foreach (Component c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) lista.Add(h);
            return lista;
        }

        // The first object from go up its parents with a handler of type T.
        private static GameObject PrimeiroAcima<T>(GameObject go) where T : class
        {
            for (Transform t = go == null ? null : go.transform; t != null; t = t.parent)
                if (Tratadores<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        // As Unity does, a handler that throws is logged and the others still run.
        private static void Executar<T>(GameObject go, System.Action<T> acao) where T : class
        {
            foreach (T h in Tratadores<T>(go))
            {
                try { acao(h); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
