using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo
{
    // Clique direito em um ponto. Só os próprios oferecem ações: os pinos de exploração,
    // morte, perigo e adicionados na hora só aceitam excluir, que o jogo já cuida.
    internal static class MenuDoPonto
    {
        private static readonly Color CorDoFundo = new Color(0.13f, 0.10f, 0.07f, 0.97f);
        private static readonly Color CorDaBorda = new Color(0.50f, 0.38f, 0.22f, 1f);
        private const float AlturaDaLinha = 30f;
        private const float MargemDoTexto = 14f;
        private const float LarguraMinima = 170f;
        private const int TamanhoDoTexto = 16;

        private const int BotaoEsquerdo = 0;
        private const int BotaoDireito = 1;
        private const int BotaoDoMeio = 2;
        private const int NenhumBotao = -1;

        private static RectTransform raiz;
        // No frame em que o menu fechou de propósito, o clique que o fechou chega depois, no
        // Minimap, e os outros vários métodos de clique do mapa o tratariam igual a um clique
        // no mapa; este campo diz em qual botão o clique já foi tratado, para ignorá-lo.
        private static int botaoQueFechou = NenhumBotao;

        internal static bool Aberto => raiz != null;

        internal static void Fechar()
        {
            if (raiz != null)
            {
                Object.Destroy(raiz.gameObject);
            }
            raiz = null;
        }

        internal static void Atualizar()
        {
            // If the closing click never reached a patched handler, the mark is dropped once that
            // button is neither held nor just released. It then cannot swallow a later, unrelated
            // click.
            if (botaoQueFechou != NenhumBotao && !ZInput.GetMouseButton(botaoQueFechou)
                && !ZInput.GetMouseButtonUp(botaoQueFechou))
            {
                botaoQueFechou = NenhumBotao;
            }

            if (raiz == null)
            {
                return;
            }
            // The menu lives in the large map frame, so with the map closed or in minimap mode it
            // is removed instead of left waiting.
            if (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large)
            {
                Fechar();
                return;
            }
            bool foraDoMenu = !RectTransformUtility.RectangleContainsScreenPoint(
                raiz, ZInput.pointerPosition, null);
            // Only one button per frame is recorded. When several go down together, the order
            // left, right, middle decides.
            if (foraDoMenu && ZInput.GetMouseButtonDown(BotaoEsquerdo))
            {
                botaoQueFechou = BotaoEsquerdo;
                Fechar();
            }
            else if (foraDoMenu && ZInput.GetMouseButtonDown(BotaoDireito))
            {
                botaoQueFechou = BotaoDireito;
                Fechar();
            }
            else if (foraDoMenu && ZInput.GetMouseButtonDown(BotaoDoMeio))
            {
                // No handler consumes the middle button, so it is not recorded and the click still
                // reaches the map.
                Fechar();
            }
        }

        // Consome o fechamento feito no frame do clique em vez do jogo, voltando verdadeiro
        // uma única vez, logo depois de um clique que fechou o menu no mesmo botão.
        private static bool Consumir(int botao)
        {
            bool consumido = botaoQueFechou == botao;
            if (consumido)
            {
                botaoQueFechou = NenhumBotao;
            }
            return consumido;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
        private static class CliqueDireito
        {
            private static bool Prefix(Minimap __instance)
            {
                // Com um menu aberto, o clique direito só o fecha, sem também apagar os pinos
                // sob o cursor.
                bool jaTratado = Consumir(BotaoDireito);
                // Sem menu, o clique direito sobre um agrupamento o desfaz em vez de apagar o
                // pino.
                if (!jaTratado && !ZInput.IsTouchActive()
                    && Agrupamento.AproximarSobOCursor(__instance))
                {
                    Fechar();
                    __instance.HidePinTextInput(false);
                    return false;
                }
                // With touch there is no marker menu, and the game's own removal runs.
                Marcadores.Ponto sob = ZInput.IsTouchActive() ? null : Marcadores.SobOCursor();
                // O mais próximo do cursor vence entre o marcador de dono e um pino do jogo.
                Minimap.PinData pinoProprio = __instance.GetClosestPinToCursor();
                if (sob != null && pinoProprio != null)
                {
                    Vector3 cursor = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                    // The comparison is strict, so at equal distance the marker keeps the click
                    // and opens the menu.
                    if (Utils.DistanceXZ(cursor, pinoProprio.m_pos) < Utils.DistanceXZ(cursor, sob.Pos))
                    {
                        sob = null;
                    }
                }
                if (sob == null)
                {
                    Fechar();
                    // This is false when the click only closed a menu, so the game deletes
                    // nothing. Otherwise the game's removal runs as usual.
                    return !jaTratado;
                }
                __instance.HidePinTextInput(false);
                Abrir(__instance, sob);
                return false;
            }
        }

        // O clique esquerdo que fechou o menu não chega ao mapa.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class CliqueEsquerdo
        {
            private static bool Prefix() => !Consumir(BotaoEsquerdo);
        }

        // Ao lado do cursor, sem sair do quadro do mapa grande; fecha no próximo clique fora dele.
        private static void Abrir(Minimap mapa, Marcadores.Ponto ponto)
        {
            // Only one menu exists at a time, so the previous one is destroyed first.
            Fechar();
            RectTransform quadro = (RectTransform)mapa.m_largeRoot.transform;
            raiz = Interface.Retangulo("SharedMap_Menu", quadro, 0f, 0f, 0f, 0f);
            raiz.gameObject.AddComponent<Image>().color = CorDoFundo;
            raiz.gameObject.AddComponent<Outline>().effectColor = CorDaBorda;

            // State is read when the menu opens, so each line switches to the opposite of what its
            // label shows.
            int idDoPonto = ponto.Id;
            bool mostrarX = !ponto.ComX;
            bool excluir = !ponto.Excluido;
            Text[] linhas =
            {
                Linha(0f, ponto.ComX ? "$vc_ui_uncross" : "$vc_ui_cross", () =>
                    Rede.MudarX(idDoPonto, mostrarX)),
                Linha(AlturaDaLinha, ponto.Excluido ? "$vc_ui_restore" : "$vc_ui_hide", () =>
                    { Marcadores.MudarExclusao(idDoPonto, excluir); Rede.MudarExclusao(idDoPonto, excluir); })
            };
            // Todas largas como a mais larga, para a caixa não ter linhas de larguras diferentes.
            float largura = LarguraMinima;
            foreach (Text linha in linhas)
            {
                // Example: a preferredWidth of 183.4 gives 184 + 2·14 = 212, above the 170
                // minimum.
                largura = Mathf.Max(largura, Mathf.Ceil(linha.preferredWidth) + 2f * MargemDoTexto);
            }
            foreach (Text linha in linhas)
            {
                linha.rectTransform.sizeDelta = new Vector2(largura - 2f * MargemDoTexto, AlturaDaLinha);
                ((RectTransform)linha.transform.parent).sizeDelta = new Vector2(largura, AlturaDaLinha);
            }
            // Two lines of 30 give a box 60 high.
            float altura = AlturaDaLinha * linhas.Length;
            raiz.sizeDelta = new Vector2(largura, altura);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                quadro, ZInput.pointerPosition, null, out Vector2 cursor);
            Rect area = quadro.rect;
            // Offsets are measured from the frame's top-left corner and clamped so the box stays
            // inside. With a 1000×600 frame, a 212×60 box and the cursor 950 right and 580 down, x
            // becomes 788 and y becomes −540. A frame narrower than the box pins it at 0.
            raiz.anchoredPosition = new Vector2(
                Mathf.Clamp(cursor.x - area.xMin, 0f, Mathf.Max(0f, area.width - largura)),
                Mathf.Clamp(cursor.y - area.yMax, Mathf.Min(0f, altura - area.height), 0f));
        }

        private static Text Linha(float y, string token, System.Action acao)
        {
            RectTransform linha = Interface.Retangulo("Linha", raiz, 0f, y, 0f, AlturaDaLinha);
            Interface.Clicavel(linha, () =>
                {
                    // The action runs before Fechar destroys the menu, this line included.
                    acao();
                    Fechar();
                });
            Text texto = Interface.Texto(linha, Localization.instance.Localize(token),
                MargemDoTexto, 0f, 0f, AlturaDaLinha, TamanhoDoTexto, Interface.CorDoTexto, false);
            // Tamanho fixo: a caixa cresce para caber o texto, em vez de o texto encolher.
            texto.resizeTextForBestFit = false;
            return texto;
        }
    }
}
