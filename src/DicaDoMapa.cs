/*
 * Draws a single tooltip panel on the large map, built on first use under the map's large root and
 * reused afterwards. Atualizar shows the cluster under the cursor while the large map is open,
 * unless the point menu is open or the cursor is over the group bar. The group bar instead calls
 * MostrarDaBarra and EsconderDaBarra, and the daBarra flag stops Atualizar from replacing or
 * hiding that tip in the meantime. Montar turns a cluster into a title and body lines, and Mostrar
 * sizes the box to that text and places it inside the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo
{
    // Uma dica própria sobre o mapa grande, para os aglomerados de marcadores e para os itens da barra de grupos.
    internal static class DicaDoMapa
    {
        /// <summary>
        /// The width limits include the padding on both sides; Recuo is that padding and the top
        /// and bottom margin.
        /// </summary>
        private const float LarguraMaxima = 340f;
        private const float LarguraMinima = 150;
        private const float Recuo = 9f;
        private const float AlturaDoTitulo = 20f;
        /// <summary>
        /// The horizontal offset of the box from the cursor; the vertical offset is a fixed 8.
        /// </summary>
        private const float DistanciaDoCursor = 16f;

        private static readonly Color Fundo = new Color(0.047f, 0.039f, 0.031f, 0.93f);
        private static readonly Color Borda = new Color(1f, 0.64f, 0.24f, 0.50f);
        private static readonly Color CorDoTitulo = new Color(1f, 0.70f, 0.27f, 1f);
        private static readonly Color CorDoCorpo = new Color(0.78f, 0.74f, 0.66f, 1f);

        /// <summary>
        /// The map the panel was built under; if Minimap.instance changes, Mostrar builds a new
        /// panel.
        /// </summary>
        private static Minimap mapaDaDica;
        private static RectTransform raiz;
        private static Text titulo;
        private static Text corpo;
        private static bool daBarra;

        // O aglomerado sob o cursor, enquanto o mapa grande está aberto.
        internal static void Atualizar()
        {
            Minimap mapa = Minimap.instance;
            if (mapa == null || mapa.m_mode != Minimap.MapMode.Large)
            {
                // Leaving the large map also clears the bar flag, so a bar tip cannot block
                // cluster tips later.
                daBarra = false;
                Esconder();
                return;
            }
            // Enquanto a barra mostra a dica de um item seu, ela não é trocada aqui.
            if (daBarra)
            {
                return;
            }
            // No cluster is looked up while the point menu is open or the cursor is over the bar.
            Agrupamento.Aglomerado sob = MenuDoPonto.Aberto || BarraDeGrupos.CursorEmCima() ? null : Agrupamento.SobOCursor(mapa);
            if (sob == null)
            {
                Esconder();
                return;
            }
            Montar(sob, out string texto, out List<string> linhas);
            Mostrar(mapa, texto, linhas, null);
        }

        // A dica de um item da barra, posta acima dele.
        internal static void MostrarDaBarra(string texto, List<string> linhas, RectTransform acimaDe)
        {
            Minimap mapa = Minimap.instance;
            if (mapa == null)
            {
                return;
            }
            daBarra = true;
            Mostrar(mapa, texto, linhas, acimaDe);
        }

        internal static void EsconderDaBarra()
        {
            daBarra = false;
            Esconder();
        }

        internal static void Esconder()
        {
            if (raiz != null && raiz.gameObject.activeSelf)
            {
                raiz.gameObject.SetActive(false);
            }
        }

        private static void Montar(Agrupamento.Aglomerado aglomerado, out string texto, out List<string> linhas)
        {
            Localization traducao = Localization.instance;
            linhas = new List<string>();
            int quantos = aglomerado.Itens.Count;

            // Portais são listados pelo nome de cada um.
            if (aglomerado.Tipo == Catalogo.Portal)
            {
                // Example: three portals give the localized count text with "{0}" replaced by "3",
                // and one body line with their names joined by commas.
                texto = quantos > 1
                    ? traducao.Localize("$vc_ui_tip_portals").Replace("{0}", quantos.ToString())
                    : NomeDoPortal(aglomerado.Itens[0]);
                if (quantos > 1)
                {
                    linhas.Add(string.Join(", ", aglomerado.Itens.Select(NomeDoPortal)));
                }
            }
            else
            {
                GrupoDaBarra grupoDoTipo = GruposDaBarra.De(aglomerado.Tipo);
                // Example: four items of one type give the filter name followed by " ×4"; a single
                // item has no suffix.
                texto = traducao.Localize(aglomerado.Tipo.NomeNoFiltro) + (quantos > 1 ? " ×" + quantos : "");
                linhas.Add(traducao.Localize(grupoDoTipo.Titulo));
                // The centering hint is left out for groups marked Fixo.
                if (quantos > 1 && !grupoDoTipo.Fixo)
                {
                    linhas.Add(traducao.Localize("$vc_ui_tip_center").Replace("{0}", quantos.ToString()));
                }
            }

            if (aglomerado.NaoCouberam.Count > 0)
            {
                // Os que não couberam, contados por tipo na ordem do catálogo.
                IEnumerable<string> nomes = aglomerado.NaoCouberam
                    .GroupBy(item => item.Tipo)
                    .OrderBy(doTipo => Catalogo.Lista.IndexOf(doTipo.Key))
                    .Select(doTipo => NomeCurto(doTipo.Key) + (doTipo.Count() > 1 ? " ×" + doTipo.Count() : ""));
                linhas.Add(traducao.Localize("$vc_ui_tip_waiting") + " " + string.Join(", ", nomes));
            }

            if (quantos > 1)
            {
                linhas.Add(traducao.Localize("$vc_ui_tip_zoom"));
            }
        }

        // O nome de um portal, ou o nome genérico quando ele não tem um.
        private static string NomeDoPortal(Agrupamento.Item item)
        {
            // A portal with a null or empty name falls back to the generic portal name.
            if (!string.IsNullOrEmpty(item.Nome))
            {
                return item.Nome;
            }
            return Localization.instance.Localize("$piece_portal");
        }

        // O nome com que o tipo aparece no filtro do mapa.
        private static string NomeCurto(Tipo tipo)
        {
            return Localization.instance.Localize(tipo == Catalogo.Portal ? "$piece_portal" : tipo.NomeNoFiltro);
        }

        // A caixa é medida pelo texto: a largura pelo título e pelas linhas sem quebra, a altura pelas linhas já quebradas nessa largura.
        private static void Mostrar(Minimap mapa, string texto, List<string> linhas, RectTransform acimaDe)
        {
            if (raiz == null || mapaDaDica != mapa)
            {
                Criar(mapa);
            }
            titulo.text = texto;
            corpo.text = string.Join("\n", linhas);

            // Sem quebra, a largura preferida é a da linha mais longa.
            corpo.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Example: a title of 100 and a longest line of 400 give 418, clamped to 340; a
            // 60-wide title with no lines gives 78, raised to 150.
            float largura = Mathf.Clamp(Mathf.Ceil(Mathf.Max(titulo.preferredWidth, linhas.Count > 0 ? corpo.preferredWidth : 0f)) + 2 * Recuo, LarguraMinima, LarguraMaxima);
            corpo.horizontalOverflow = HorizontalWrapMode.Wrap;
            float miolo = largura - 2 * Recuo;
            titulo.rectTransform.sizeDelta = new Vector2(miolo, AlturaDoTitulo);
            // The body width is set before preferredHeight is read, because the wrapped height
            // depends on it.
            corpo.rectTransform.sizeDelta = new Vector2(miolo, 0f);
            float alturaDoCorpo = linhas.Count > 0 ? Mathf.Ceil(corpo.preferredHeight) : 0f;
            corpo.rectTransform.sizeDelta = new Vector2(miolo, alturaDoCorpo);

            // Example: a body of 40 gives 9 + 20 + 2 + 40 + 9 = 80; with no lines the box is 38
            // high.
            float alturaDaCaixa = Recuo + AlturaDoTitulo + (alturaDoCorpo > 0f ? 2f + alturaDoCorpo : 0f) + Recuo;
            raiz.sizeDelta = new Vector2(largura, alturaDaCaixa);

            // Acima do que se apontou, ou junto do cursor, sempre dentro do mapa.
            RectTransform mapaRaiz = (RectTransform)mapa.m_largeRoot.transform;
            Rect cena = mapaRaiz.rect;
            Vector2 onde;
            if (acimaDe != null)
            {
                Vector3[] cantos = new Vector3[4];
                acimaDe.GetWorldCorners(cantos);
                // GetWorldCorners returns the corners starting at bottom-left, so index 1 is the
                // top-left of the bar item; the box starts 10 left of it and 10 above it.
                Vector3 cimaEsq = mapaRaiz.InverseTransformPoint(cantos[1]);
                onde = new Vector2(cimaEsq.x - 10f, cimaEsq.y + 10f);
            }
            else
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(mapaRaiz, ZInput.pointerPosition, null, out Vector2 porOCursor);
                onde = new Vector2(porOCursor.x + DistanciaDoCursor, porOCursor.y + 8f);
            }
            // Keeps an 8-unit margin. The Max makes the lower bound win when the box is wider than
            // the map, pinning it to the left or bottom edge.
            onde.x = Mathf.Clamp(onde.x, cena.xMin + 8f, Mathf.Max(cena.xMin + 8f, cena.xMax - largura - 8f));
            onde.y = Mathf.Clamp(onde.y, cena.yMin + 8f, Mathf.Max(cena.yMin + 8f, cena.yMax - alturaDaCaixa - 8f));
            raiz.anchoredPosition = onde;
            // Drawn after its siblings, so it sits above the other map elements.
            raiz.SetAsLastSibling();

            if (!raiz.gameObject.activeSelf)
            {
                raiz.gameObject.SetActive(true);
            }
        }

        // Fundo escuro com borda, um título e um corpo.
        private static void Criar(Minimap mapa)
        {
            mapaDaDica = mapa;
            GameObject no = new GameObject("SharedMap_Dica", typeof(RectTransform));
            raiz = (RectTransform)no.transform;
            raiz.SetParent(mapa.m_largeRoot.transform, false);
            raiz.anchorMin = new Vector2(0.5f, 0.5f);
            raiz.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot is at the lower-left, so anchoredPosition places the box's lower-left
            // corner.
            raiz.pivot = Vector2.zero;

            Image fundo = no.AddComponent<Image>();
            fundo.color = Fundo;
            // The panel does not take pointer raycasts, so it cannot block the map or the hover
            // under it.
            fundo.raycastTarget = false;
            Outline borda = no.AddComponent<Outline>();
            borda.effectColor = Borda;
            borda.effectDistance = new Vector2(1f, -1f);

            titulo = Interface.Texto(raiz, "", Recuo, Recuo, 0f, AlturaDoTitulo, 15, CorDoTitulo, true);
            titulo.resizeTextForBestFit = false;
            titulo.horizontalOverflow = HorizontalWrapMode.Overflow;
            corpo = Interface.Texto(raiz, "", Recuo, Recuo + AlturaDoTitulo + 2f, 0f, 0f, 13, CorDoCorpo, false);
            corpo.resizeTextForBestFit = false;
            corpo.alignment = TextAnchor.UpperLeft;
            // The body grows downward freely; its real height is set in Mostrar.
            corpo.verticalOverflow = VerticalWrapMode.Overflow;
            corpo.lineSpacing = 1.05f;
        }
    }
}
