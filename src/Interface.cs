/*
 * Builds the map's Unity UI elements. Retangulo creates each RectTransform anchored and pivoted at
 * its parent's top-left corner. Imagem and Texto add an Image or a Text on top of that rectangle
 * with raycasts turned off, so only rectangles passed to Clicavel receive clicks. Clicavel gives a
 * rectangle a near-transparent Image as the Button's graphic, tints it while hovered or pressed,
 * and clears the EventSystem selection after every click.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Cartografo
{
    /// <summary>
    /// Monta e controla os componentes do mapa e do minimapa.
    /// </summary>
    internal static class Interface
    {
        internal static readonly Color CorDoTexto = new Color(0.90f, 0.82f, 0.68f);

        // O jogo acende a opção clicada tingindo-a. Invisível de propósito, para não atrapalhar os painéis e as bordas em volta.
        internal static readonly Color SemDestaque = new Color(1f, 1f, 1f, 0.01f);
        /// <summary>
        /// Tint used on hover and press; alpha 0.22 keeps whatever lies under the strip visible.
        /// </summary>
        internal static readonly Color ComDestaque = new Color(1f, 0.75f, 0.40f, 0.22f);

        internal static RectTransform Retangulo(string nome, Transform pai, float x, float y,
                                                float largura, float altura)
        {
            RectTransform rect = new GameObject(nome, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(pai, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Y is negated because Unity's Y axis points up from the top-left anchor, so y = 10
            // places the rectangle 10 units below the parent's top edge.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(largura, altura);
            return rect;
        }

        internal static Image Imagem(string nome, Transform pai, float x, float y, float lado,
                                     Sprite sprite = null, Color? cor = null)
        {
            // Square shortcut: width and height are both lado, and a null colour becomes white so
            // the sprite shows untinted.
            return Imagem(nome, pai, x, y, lado, lado, sprite, cor ?? Color.white);
        }

        internal static Image Imagem(string nome, Transform pai, float x, float y, float largura,
                                     float altura, Sprite sprite, Color cor)
        {
            Image imagem = Retangulo(nome, pai, x, y, largura, altura).gameObject.AddComponent<Image>();
            imagem.sprite = sprite;
            imagem.color = cor;
            // Raycasts are off so the image never swallows clicks meant for a clickable strip
            // underneath.
            imagem.raycastTarget = false;
            return imagem;
        }

        internal static Text Texto(Transform pai, string conteudo, float x, float y, float largura,
                                   float altura, int tamanho, Color cor, bool negrito = false)
        {
            Text texto = Retangulo("Texto", pai, x, y, largura, altura).gameObject.AddComponent<Text>();
            texto.font = negrito ? GUIManager.Instance.AveriaSerifBold
                                 : GUIManager.Instance.AveriaSerif;
            texto.fontSize = tamanho;
            texto.color = cor;
            texto.alignment = TextAnchor.MiddleLeft;
            texto.supportRichText = false;
            texto.raycastTarget = false;
            // Best fit shrinks the font between 10 and tamanho until the content fits the
            // rectangle.
            texto.resizeTextForBestFit = true;
            texto.resizeTextMinSize = 10;
            texto.resizeTextMaxSize = tamanho;
            texto.text = conteudo;
            return texto;
        }

        /// <summary>
        /// Torna clicavel o retangulo completo de uma faixa da lateral, com a cor de destaque do jogo, para
        /// nao comparar a opcao ligada de um grupo com a desligada dos outros.
        /// </summary>
        internal static void Clicavel(RectTransform rect, Action acao)
        {
            Image fundo = rect.gameObject.AddComponent<Image>();

            ColorBlock cores = ColorBlock.defaultColorBlock;
            cores.normalColor = SemDestaque;
            // Selected matches normal so a clicked strip does not stay lit; Desselecionar also
            // drops the selection.
            cores.selectedColor = SemDestaque;
            cores.highlightedColor = ComDestaque;
            cores.pressedColor = ComDestaque;
            // Zero fade switches tints instantly instead of animating.
            cores.fadeDuration = 0f;

            Button botao = rect.gameObject.AddComponent<Button>();
            // With navigation off, keyboard or gamepad movement cannot land on the strip.
            botao.navigation = new Navigation { mode = Navigation.Mode.None };
            botao.colors = cores;
            botao.targetGraphic = fundo;
            // Applies the transparent tint right away so the strip starts invisible before any
            // state change.
            fundo.canvasRenderer.SetColor(SemDestaque);

            // If acao throws, the listener stops before Desselecionar runs.
            botao.onClick.AddListener(() => { acao(); Desselecionar(); });
        }

        internal static void Desselecionar()
        {
            // With no active EventSystem there is no selection to clear.
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
    }
}
