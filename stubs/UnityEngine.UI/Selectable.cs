// Stand-in for Unity's UnityEngine.UI selectables (Selectable, Button, Scrollbar, ScrollRect, ColorBlock, Navigation): only what Cartografo calls.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    // Tints its target graphic's CanvasRenderer from the ColorBlock as the pointer enters or leaves
    // and as it is selected (instantly, no fade).
    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        private ColorBlock cores = ColorBlock.defaultColorBlock;
        private Graphic alvo;
        private bool ativo = true;
        private bool dentro, selecionado;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get => cores; set { cores = value; Tingir(); } }
        public Graphic targetGraphic { get => alvo; set { alvo = value; Tingir(); } }
        public bool interactable { get => ativo; set { ativo = value; Tingir(); } }

        /// <summary>
        /// Only the interactable flag counts here; Unity's Selectable also returns false inside a
        /// CanvasGroup that is not interactable.
        /// </summary>
        public virtual bool IsInteractable() => ativo;

        public virtual void OnPointerEnter(PointerEventData eventData) { dentro = true; Tingir(); }
        public virtual void OnPointerExit(PointerEventData eventData) { dentro = false; Tingir(); }

        // Called by EventSystem.SetSelectedGameObject.
        internal virtual void SelecaoMudou(bool agora) { selecionado = agora; Tingir(); }

        private void Tingir()
        {
            if (transition != Transition.ColorTint || alvo == null) return;
            // The stub never uses pressedColor, and it puts the pointer ahead of selection. A
            // selected control under the pointer shows highlightedColor here, while Unity shows
            // selectedColor; Unity also shows pressedColor while the pointer is held down.
            Color cor = !IsInteractable() ? cores.disabledColor
                      : dentro ? cores.highlightedColor
                      : selecionado ? cores.selectedColor : cores.normalColor;
            alvo.canvasRenderer.SetColor(cor * cores.colorMultiplier);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    // A left click flips isOn; a change of isOn raises onValueChanged.
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        private bool ligado;
        public bool isOn
        {
            get => ligado;
            // Changing isOn here notifies no ToggleGroup and updates no checkmark graphic, which
            // Unity's Toggle does.
            set { if (ligado == value) return; ligado = value; onValueChanged.Invoke(value); }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    // The handle's anchors follow value and size along the direction.
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        private RectTransform alca;
        private Direction direcao;
        private float valor, tamanho = 0.2f;

        public RectTransform handleRect { get => alca; set { alca = value; Desenhar(); } }
        public Direction direction { get => direcao; set { direcao = value; Desenhar(); } }
        /// <summary>
        /// Setting value raises no event, unlike Unity's Scrollbar.onValueChanged, so moving the
        /// scrollbar never scrolls a ScrollRect; only ScrollRect.LateUpdate writes value.
        /// </summary>
        public float value { get => valor; set { valor = Mathf.Clamp01(value); Desenhar(); } }
        public float size { get => tamanho; set { tamanho = Mathf.Clamp01(value); Desenhar(); } }

        private void Desenhar()
        {
            if (alca == null) return;
            bool emPe = direcao == Direction.BottomToTop || direcao == Direction.TopToBottom;
            bool inverso = direcao == Direction.RightToLeft || direcao == Direction.TopToBottom;
            float andado = valor * (1f - tamanho);
            float de = inverso ? 1f - andado - tamanho : andado, ate = de + tamanho;
            alca.anchorMin = emPe ? new Vector2(0f, de) : new Vector2(de, 0f);
            alca.anchorMax = emPe ? new Vector2(1f, ate) : new Vector2(ate, 1f);
        }
    }

    // The wheel moves the content by scrollDelta × scrollSensitivity (wheel up shows the top); Clamped
    // keeps the content covering the viewport. LateUpdate keeps the vertical scrollbar in step.
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        private RectTransform Vista => viewport != null ? viewport : transform as RectTransform;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Vector2 posicao = content.anchoredPosition + delta * scrollSensitivity;
            // Only Clamped content is pulled back. Elastic content stays wherever the wheel leaves
            // it, while Unity springs it back inside the viewport.
            if (movementType == MovementType.Clamped) posicao += Desvio(posicao - content.anchoredPosition);
            content.anchoredPosition = posicao;
        }

        protected virtual void LateUpdate()
        {
            // verticalScrollbarVisibility is never read, so the scrollbar is never hidden or the
            // viewport widened, as Unity's AutoHide modes do.
            if (content == null || verticalScrollbar == null) return;
            Limites(out Rect vista, out Rect conteudo);
            float desvio = Desvio(Vector2.zero).y;
            verticalScrollbar.size = conteudo.height > 0f ? Mathf.Clamp01((vista.height - Mathf.Abs(desvio)) / conteudo.height) : 1f;
            verticalScrollbar.value = conteudo.height <= vista.height + 0.001f
                ? (vista.yMin > conteudo.yMin ? 1f : 0f)
                : (vista.yMin - conteudo.yMin) / (conteudo.height - vista.height);
        }

        // The viewport rect and the content's bounds in viewport space, the content grown to at least the
        // viewport's size about its pivot.
        private void Limites(out Rect vista, out Rect conteudo)
        {
            RectTransform v = Vista;
            vista = v.rect;
            Vector3[] cantos = new Vector3[4];
            content.GetWorldCorners(cantos);
            Vector3 a = v.InverseTransformPoint(cantos[0]), b = v.InverseTransformPoint(cantos[2]);
            float xMin = Mathf.Min(a.x, b.x), xMax = Mathf.Max(a.x, b.x), yMin = Mathf.Min(a.y, b.y), yMax = Mathf.Max(a.y, b.y);
            float sobraX = vista.width - (xMax - xMin), sobraY = vista.height - (yMax - yMin);
            if (sobraX > 0f) { xMin -= sobraX * content.pivot.x; xMax += sobraX * (1f - content.pivot.x); }
            if (sobraY > 0f) { yMin -= sobraY * content.pivot.y; yMax += sobraY * (1f - content.pivot.y); }
            conteudo = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        // How far the content, moved by delta, must shift back to cover the viewport.
        private Vector2 Desvio(Vector2 delta)
        {
            Vector2 desvio = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return desvio;
            Limites(out Rect vista, out Rect c);
            if (horizontal)
            {
                float aEsquerda = vista.xMin - (c.xMin + delta.x), aDireita = vista.xMax - (c.xMax + delta.x);
                if (aEsquerda < -0.001f) desvio.x = aEsquerda; else if (aDireita > 0.001f) desvio.x = aDireita;
            }
            if (vertical)
            {
                float emCima = vista.yMax - (c.yMax + delta.y), embaixo = vista.yMin - (c.yMin + delta.y);
                if (emCima > 0.001f) desvio.y = emCima; else if (embaixo < -0.001f) desvio.y = embaixo;
            }
            return desvio;
        }
    }
}
