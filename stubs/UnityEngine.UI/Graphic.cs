// Stand-in for Unity's UnityEngine.UI graphics (Graphic, Image, RawImage, Text, Shadow/Outline, RectMask2D): only what Cartografo calls.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        // Every Graphic ever made, in creation order; the EventSystem raycasts through it (destroyed ones are pruned).
        internal static readonly List<Graphic> Todos = new List<Graphic>();
        protected Graphic() { Todos.Add(this); }

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        // True when the screen point lies inside this graphic's rect (overlay: world units are pixels).
        internal bool Contem(Vector2 ponto)
        {
            RectTransform rt = rectTransform;
            if (rt == null) return false;
            Vector3 local = rt.InverseTransformPoint(new Vector3(ponto.x, ponto.y, 0f));
            return rt.rect.Contains(new Vector2(local.x, local.y));
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        private string conteudo = "";
        public string text { get => conteudo; set => conteudo = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1f;

        // Measured plainly: each character is half the font size wide, each line 1.15 × size × lineSpacing high.
        // As in Unity, best fit with no extents measures at the smallest size, and the width never wraps.
        private float Tamanho => resizeTextForBestFit ? resizeTextMinSize : fontSize;
        private float LarguraDoCaractere => Tamanho * 0.5f;

        public float preferredWidth
        {
            get
            {
                int maior = 0;
                foreach (string linha in conteudo.Split('\n')) if (linha.Length > maior) maior = linha.Length;
                return maior * LarguraDoCaractere;
            }
        }

        // Lines wrap at the rect's width when horizontalOverflow is Wrap.
        public float preferredHeight
        {
            get
            {
                if (conteudo.Length == 0) return 0f;
                float largura = horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null
                                    ? rectTransform.rect.width : float.PositiveInfinity;
                int porLinha = float.IsInfinity(largura) ? int.MaxValue : System.Math.Max(1, (int)(largura / LarguraDoCaractere));
                int linhas = 0;
                foreach (string paragrafo in conteudo.Split('\n')) linhas += Quebrar(paragrafo, porLinha);
                return linhas * Tamanho * lineSpacing * 1.15f;
            }
        }

        // Greedy word wrap; a word longer than a line is broken by characters.
        private static int Quebrar(string paragrafo, int porLinha)
        {
            int linhas = 1, coluna = 0;
            foreach (string palavra in paragrafo.Split(' '))
            {
                int n = palavra.Length;
                if (coluna > 0)
                {
                    if (coluna + 1 + n <= porLinha) { coluna += 1 + n; continue; }
                    linhas++;
                }
                while (n > porLinha) { linhas++; n -= porLinha; }
                coluna = n;
            }
            return linhas;
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    // Clips raycasts of the graphics under it to its own rect.
    public class RectMask2D : UIBehaviour
    {
        internal bool Contem(Vector2 ponto)
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null) return true;
            Vector3 local = rt.InverseTransformPoint(new Vector3(ponto.x, ponto.y, 0f));
            return rt.rect.Contains(new Vector2(local.x, local.y));
        }
    }
}
