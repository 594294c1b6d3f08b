/*
 * Builds a strip of toggle tiles along the bottom of the large map, one per marker group, plus a
 * popup list of one group's types with per-type and per-class toggles. On each call, Atualizar
 * drops references if the minimap is gone and closes the list outside large mode. It rebuilds the
 * strip when the measured layout changes, then recounts and repaints the tiles every half second
 * or after a filter event. Ligar hooks Marcadores.FiltroMudou, which only raises flags for the
 * next Atualizar to consume. Static fields hold at most one strip and one list, and clicks change
 * filters through Marcadores instead of repainting directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo
{
    // A barra que fica embaixo do mapa: um botão por grupo de marcadores (Mercadores, Fazendas,
    // Missões…), cada um com contagem e ícone, mais uma lista com cada tipo para filtrar um por um.
    // Clicar liga/desliga o grupo inteiro; o botão da direita abre a lista.
    internal static class BarraDeGrupos
    {
        /// <summary>
        /// The handler only sets flags for the next Atualizar. It asks for a list rebuild only when
        /// a list is open, so a closed list is never reopened by a filter change.
        /// </summary>
        internal static void Ligar()
        {
            Marcadores.FiltroMudou += () => { repintar = true; refazerLista = lista != null; };
        }

        /// <summary>
        /// The order of steps matters. A rebuild happens before the recount, and Criar sets
        /// repintar, so a freshly built strip is counted and painted in the same call instead of
        /// showing empty badges.
        /// </summary>
        internal static void Atualizar()
        {
            Minimap mapa = Minimap.instance;
            // Esquecer only clears references and does not destroy anything. Because mapaDaBarra
            // becomes null, the next map instance fails the check below and gets a fresh strip.
            if (mapa == null)
            {
                Esquecer();
                return;
            }

            // Only the list is closed here. The strip and its tiles are kept and reused when large
            // mode returns, as long as the measurements still match.
            if (mapa.m_mode != Minimap.MapMode.Large)
            {
                FecharLista();
                return;
            }

            bool mesmaBarra = false;
            // The values are compared exactly, which relies on Medir rounding the width. For
            // example, when the hint row appears, dicas flips and the strip is rebuilt with its
            // bottom moved from 20 to 72.
            if (mapa == mapaDaBarra && barra != null)
            {
                (float largura, float comeco, bool dicas) = Medir(mapa);
                mesmaBarra = largura == medidas.largura && comeco == medidas.comeco && dicas == medidas.dicas;
            }

            if (!mesmaBarra)
            {
                Destruir();
                Criar(mapa);
            }

            // The timed recount every Intervalo seconds catches counts that change without a
            // filter event. proximaContagem starts at 0, so the first call always counts.
            if (repintar || Time.time >= proximaContagem)
            {
                repintar = false;
                proximaContagem = Time.time + Intervalo;
                Contar(mapa);
                foreach (Botao botao in Botoes) Pintar(botao);
            }

            // The list is rebuilt by reopening the same group, so its counts, stars and chip
            // states are redrawn from scratch.
            if (refazerLista && lista != null)
            {
                refazerLista = false;
                AbrirLista(grupoDaLista);
            }

            // Fecha a lista quando se clica fora dela (igual ao VC, que fecha o filtro ao clicar no mapa).
            if (lista != null && (ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1)))
            {
                // Clicks on the strip are left to its own buttons, so a handle click can switch or
                // toggle the list without this code closing it first.
                if (!Contem(lista) && !Contem(barra)) FecharLista();
            }
        }

        /// <summary>
        /// The strip counts only while it is active in the hierarchy. The list counts whenever it
        /// exists.
        /// </summary>
        internal static bool CursorEmCima()
        {
            return (barra != null && barra.gameObject.activeInHierarchy && Contem(barra))
                   || (lista != null && Contem(lista));
        }

        /// <summary>
        /// The strip itself stays in place; only the list and the strip's hover tip go away.
        /// </summary>
        internal static void Fechar()
        {
            FecharLista();
            DicaDoMapa.EsconderDaBarra();
        }

        /// <summary>
        /// No camera is passed to the test, which is the form used for screen-space overlay
        /// canvases.
        /// </summary>
        private static bool Contem(RectTransform rect)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(rect, ZInput.pointerPosition);
        }

        // Largura do mapa, onde o painel da direita começa e se há faixa de dicas embaixo.
        private static (float largura, float comeco, bool dicas) Medir(Minimap mapa)
        {
            // By default the right panel starts TamanhoDoPainelDireita before the right edge. For
            // example, a width of 1600 gives a start of 1245.
            RectTransform raiz = (RectTransform)mapa.m_largeRoot.transform;
            float largura = raiz.rect.width;
            float comeco = largura - TamanhoDoPainelDireita;

            // When the parent of m_publicPosition is a separate rect, its left edge replaces the
            // default. It is accepted only between a third of the width and the full width: with a
            // width of 1600, an edge at 1260 is used and one at 400 is ignored.
            if (mapa.m_publicPosition != null)
            {
                RectTransform rect = mapa.m_publicPosition.transform.parent as RectTransform;
                if (rect != null && rect != raiz)
                {
                    Vector3[] cantos = new Vector3[4];
                    rect.GetWorldCorners(cantos);
                    // cantos[0] is the bottom-left world corner. It is converted into root space
                    // and offset by xMin, so the value is measured from the root's left edge.
                    float esquerda = raiz.InverseTransformPoint(cantos[0]).x - raiz.rect.xMin;
                    if (esquerda > largura / 3f && esquerda < largura) comeco = Mathf.Round(esquerda);
                }
            }

            // Each hint's own activeSelf is checked, not its active state in the hierarchy.
            bool dicas = mapa.m_hints != null && mapa.m_hints.Any(dica => dica != null && dica.activeSelf);
            return (Mathf.Round(largura), comeco, dicas);
        }

        private static void Criar(Minimap mapa)
        {
            mapaDaBarra = mapa;
            medidas = Medir(mapa);

            // fixo adds the two outer margins, one gap per group (the last gap separates the
            // master column) and the master column. With 8 groups, fixo = 12 + 48 + 64 = 124. A
            // start of 1565 gives floor((1565 - 12 - 20 - 124) / 8) = 176, which is clamped to
            // 100. A start of 700 gives 68.
            int quantos = GruposDaBarra.Todos.Length;
            float fixo = Margem * 2f + Espaco * quantos + MestreLargura;
            larguraDoBotao = Mathf.Clamp(Mathf.Floor((medidas.comeco - AntesDoPainel - Esquerda - fixo) / quantos),
                                         BotaoLargura, BotaoLarguraMaxima);
            baixoDaBarra = medidas.dicas ? ComDicas : SemDicas;

            // The strip is anchored and pivoted at the bottom-left of the map root, at (20, 72 or
            // 20). Its height is 80 + 12 = 92.
            GameObject raiz = new GameObject("SharedMap_Barra", typeof(RectTransform));
            barra = (RectTransform)raiz.transform;
            barra.SetParent(mapa.m_largeRoot.transform, false);
            barra.anchorMin = Vector2.zero;
            barra.anchorMax = Vector2.zero;
            barra.pivot = Vector2.zero;
            barra.anchoredPosition = new Vector2(Esquerda, baixoDaBarra);
            barra.sizeDelta = new Vector2(fixo + larguraDoBotao * quantos, BotaoAltura + Margem * 2f);

            Image faixa = raiz.AddComponent<Image>();
            faixa.color = FundoDaBarra;

            Botoes.Clear();
            // Each tile advances x by its width plus one gap, so the master column begins right
            // after the last gap, at 6 + n × (width + 6).
            float x = Margem;
            foreach (GrupoDaBarra grupo in GruposDaBarra.Todos)
            {
                Botoes.Add(CriarBotao(grupo, x));
                x += larguraDoBotao + Espaco;
            }

            RectTransform mestre = Interface.Retangulo("Mestre", barra, x, Margem, MestreLargura, BotaoAltura);
            float meio = (BotaoAltura - Margem) / 2f;   // (80 - 6) / 2 = 37, com 6px entre as metades
            // FiltrarGrupos receives true to show every group and false to hide every group. The
            // second button sits at meio + Margem = 43.
            BotaoDeTexto(mestre, 0f, 0f, MestreLargura, meio, "$vc_ui_all", 14, () =>
                Marcadores.FiltrarGrupos(GruposDaBarra.Todos, true));
            BotaoDeTexto(mestre, 0f, meio + Margem, MestreLargura, meio, "$vc_ui_none", 14, () =>
                Marcadores.FiltrarGrupos(GruposDaBarra.Todos, false));

            repintar = true;
        }

        private static Botao CriarBotao(GrupoDaBarra grupo, float x)
        {
            // Inside a tile of width w, the icon is centred at (w - 36) / 2, which is 32 for w =
            // 100. The list handle sits at w - 27 in the top corner.
            RectTransform raiz = Interface.Retangulo("Grupo_" + grupo.Id, barra, x, Margem, larguraDoBotao, BotaoAltura);
            Botao botao = new Botao { Grupo = grupo, Rect = raiz };

            botao.Fundo = raiz.gameObject.AddComponent<Image>();
            botao.Borda = raiz.gameObject.AddComponent<Outline>();
            botao.Borda.effectDistance = new Vector2(2f, -2f);

            CliqueDaBarra clique = raiz.gameObject.AddComponent<CliqueDaBarra>();
            // The group's current "off" state is passed as the new value, so a left click flips
            // the whole group.
            clique.Esquerdo = () => Marcadores.FiltrarGrupos(new[] { grupo }, Marcadores.GrupoDesligado(grupo));
            clique.Direito = () => AbrirOuFechar(grupo);
            // The hover flag is read by Pintar to choose the highlighted colours. Hover also shows
            // or hides the shared tip under the map.
            clique.Entrou  = () => { botao.ComMouse = true;  Pintar(botao); MostrarDica(botao); };
            clique.Saiu    = () => { botao.ComMouse = false; Pintar(botao); DicaDoMapa.EsconderDaBarra(); };

            botao.Icone = Interface.Imagem("Icone", raiz.transform, (larguraDoBotao - IconeLado) / 2f, 9f,
                                           IconeLado, GruposDaBarra.Icone(grupo), Color.white);
            botao.Icone.preserveAspect = true;

            botao.Nome = Interface.Texto(raiz, Localization.instance.Localize(grupo.Titulo),
                                         4f, 54f, larguraDoBotao - 8f, 20f, 15, NomeDesligado);
            botao.Nome.alignment = TextAnchor.MiddleCenter;

            Image cartao = Interface.Imagem("Quantos", raiz.transform, 4f, 4f, RodapeAltura, 16f, null, FundoDoNumero);
            botao.Quantos = Interface.Texto(cartao.transform, "", 0f, 0f, RodapeAltura, 16f, 12, CorDoNumero, false);
            botao.Quantos.alignment = TextAnchor.MiddleCenter;

            // This dot marks a group that is on but only partly shown. Pintar switches it on and
            // off.
            botao.Parcial = Interface.Imagem("Parcial", raiz.transform, Margem, 65f, 8f, Icones.Figura("circulo"), Laranja);

            RectTransform alca = Interface.Retangulo("Lista", raiz, larguraDoBotao - AlcaLargura - 3f, Margem / 2f,
                                                     AlcaLargura, 20f);
            Image imagem = alca.gameObject.AddComponent<Image>();
            Button botaoDaAlca = alca.gameObject.AddComponent<Button>();
            Cores(botaoDaAlca, imagem, FundoDaAlca, Laranja);
            // A click on the handle and a right-click on the tile both call AbrirOuFechar for this
            // group.
            botaoDaAlca.onClick.AddListener(() => AbrirOuFechar(grupo));
            Interface.Imagem("Seta", alca.transform, 7f, 5f, 10f, 10f, Icones.Figura("seta"), Seta);

            return botao;
        }

        // Mesma lógica das cores do VC: ligado pinta marrom/borda laranja, desligado fica apagado.
        private static void Pintar(Botao botao)
        {
            // The tile's state is read fresh from Marcadores each time, so repainting is always
            // safe after any filter change.
            GrupoDaBarra grupo = botao.Grupo;
            bool ligado = !Marcadores.GrupoDesligado(grupo);

            botao.Fundo.color = ligado ? (botao.ComMouse ? LigadoComMouse : Ligado)
                                       : (botao.ComMouse ? DesligadoComMouse : Desligado);
            botao.Borda.effectColor = ligado ? BordaLigada : BordaDesligada;

            // A sprite that was missing when the tile was built is looked up again here. The icon
            // stays hidden while no sprite exists.
            if (botao.Icone.sprite == null) botao.Icone.sprite = GruposDaBarra.Icone(grupo);
            botao.Icone.enabled = botao.Icone.sprite != null;
            botao.Icone.color = ligado ? Color.white : IconeDesligado;
            botao.Nome.color = ligado ? NomeLigado : NomeDesligado;
            botao.Parcial.enabled = ligado && Parcial(grupo);
            // The badge stays empty until Contar has produced a value for this group.
            botao.Quantos.text = Contagem.TryGetValue(grupo, out int quantos) ? quantos.ToString() : "";
        }

        // Nem todos os tipos do grupo aparecem, ou há filtro por classe de habitante.
        private static bool Parcial(GrupoDaBarra grupo)
        {
            // A group counts as partial if any of its types is filtered out, or, for inhabitant
            // groups, if any class in Habitantes is filtered.
            if (grupo.Tipos.Any(Marcadores.Filtrado)) return true;
            return grupo.Habitantes && Habitantes.Any(h => Marcadores.ClasseFiltrada(h.classe));
        }

        // Com o mouse sobre o grupo mostra o nome e as instruções pequenas embaixo do mapa.
        private static void MostrarDica(Botao botao)
        {
            // Two usage lines are always shown. The partial note is added only when the group is
            // on and partial, matching the orange dot.
            Localization texto = Localization.instance;
            List<string> dicas = new List<string> { texto.Localize("$vc_ui_tile_click"), texto.Localize("$vc_ui_tile_right") };
            if (!Marcadores.GrupoDesligado(botao.Grupo) && Parcial(botao.Grupo))
                dicas.Add(texto.Localize("$vc_ui_tile_partial"));

            DicaDoMapa.MostrarDaBarra(texto.Localize(botao.Grupo.Titulo), dicas, botao.Rect);
        }

        // Mesmas regras do filtro para dizer quantos pontos cada grupo tem.
        private static void Contar(Minimap mapa)
        {
            Contagem.Clear();
            foreach (GrupoDaBarra grupo in GruposDaBarra.Todos) Contagem[grupo] = 0;

            foreach (Marcadores.Ponto ponto in Marcadores.Pontos.Values)
            {
                if (Visivel(ponto)) Contagem[GruposDaBarra.De(ponto.Tipo)]++;
            }

            // Portals, merchants and quest pins are counted from sources outside Pontos. Quantos
            // returns 0 for them while their type is filtered.
            Contagem[GruposDaBarra.Portais] += Quantos(mapa, Catalogo.Portal);
            Contagem[GruposDaBarra.Mercadores] += Quantos(mapa, Catalogo.Comerciante);
            Contagem[GruposDaBarra.Missoes] += Quantos(mapa, Catalogo.PinosDeMissao);
        }

        private static bool Visivel(Marcadores.Ponto ponto)
        {
            // A filtered type is always hidden. Otherwise, points outside inhabitant groups and
            // points with Classe.Nenhuma are shown; any other point is shown only if its class is
            // not filtered.
            if (Marcadores.Filtrado(ponto.Tipo)) return false;
            GrupoDaBarra grupo = GruposDaBarra.De(ponto.Tipo);
            return !grupo.Habitantes || ponto.Classe == Classe.Nenhuma || !Marcadores.ClasseFiltrada(ponto.Classe);
        }

        private static int Quantos(Minimap mapa, Tipo tipo)
        {
            if (Marcadores.Filtrado(tipo)) return 0;
            if (tipo == Catalogo.Portal) return Portais.Lista.Count;
            if (tipo == Catalogo.Comerciante) return IconesDoJogo.ContarMercadores(mapa);
            if (tipo == Catalogo.PinosDeMissao) return IconesDoJogo.ContarPinosDeMissao(mapa);
            return Marcadores.Pontos.Values.Count(ponto => ponto.Tipo == tipo && Visivel(ponto));
        }

        // Na lista cada tipo é contado mesmo quando está filtrado.
        private static int QuantosNaLista(Minimap mapa, Tipo tipo)
        {
            // Unlike Quantos, the type filter is ignored here, so a switched-off row still shows
            // how many markers it would reveal. The class filter still applies to inhabitant
            // groups.
            if (tipo == Catalogo.Portal) return Portais.Lista.Count;
            if (tipo == Catalogo.Comerciante) return IconesDoJogo.ContarMercadores(mapa);
            if (tipo == Catalogo.PinosDeMissao) return IconesDoJogo.ContarPinosDeMissao(mapa);
            bool habitantes = GruposDaBarra.De(tipo).Habitantes;
            return Marcadores.Pontos.Values.Count(ponto => ponto.Tipo == tipo
                && (!habitantes || ponto.Classe == Classe.Nenhuma || !Marcadores.ClasseFiltrada(ponto.Classe)));
        }

        private static void AbrirOuFechar(GrupoDaBarra grupo)
        {
            // Opening the same group again closes the list; a different group replaces it.
            if (lista != null && grupoDaLista == grupo) FecharLista();
            else AbrirLista(grupo);
        }

        private static void FecharLista()
        {
            // Clearing refazerLista stops a pending rebuild from reopening a list that was just
            // closed.
            if (lista != null) UnityEngine.Object.Destroy(lista.gameObject);
            lista = null;
            grupoDaLista = null;
            refazerLista = false;
        }

        private static void AbrirLista(GrupoDaBarra grupo)
        {
            // Closing first keeps a single list. If the strip is not built, the method returns
            // before grupoDaLista is set, leaving nothing open.
            FecharLista();
            Minimap mapa = mapaDaBarra;
            if (mapa == null || barra == null || grupo == null) return;
            Localization texto = Localization.instance;
            grupoDaLista = grupo;

            List<Tipo> tipos = grupo.Tipos;
            // More than 10 types use 3 columns, 2 to 10 types use 2 columns, and a single type
            // uses one wider column. The widths work out to 28 + 300 = 328, 28 + 472 + 14 = 514,
            // or 28 + 708 + 28 = 764.
            int colunas = tipos.Count > 10 ? 3 : (tipos.Count > 1 ? 2 : 1);
            float larguraDaColuna = colunas == 1 ? ColunaUnicaLargura : ColunaLargura;
            float largura = 2f * Lateral + colunas * larguraDaColuna + (colunas - 1) * Entre;

            GameObject raiz = new GameObject("SharedMap_Lista", typeof(RectTransform));
            lista = (RectTransform)raiz.transform;
            lista.SetParent(mapa.m_largeRoot.transform, false);
            lista.anchorMin = Vector2.zero;
            lista.anchorMax = Vector2.zero;
            lista.pivot = Vector2.zero;

            Image fundo = raiz.AddComponent<Image>();
            fundo.color = FundoDaLista;
            Outline borda = raiz.AddComponent<Outline>();
            borda.effectColor = BordaDaLista;
            borda.effectDistance = new Vector2(1f, -1f);

            // y accumulates the height of each section in turn, and its final value becomes the
            // list height.
            float y = Margem * 2f;

            // Cabeçalho: ícone do grupo, nome, quantidade e o botão de fechar.
            Icone(Interface.Imagem("Icone", lista, Lateral, y, IconeLado,
                                   GruposDaBarra.Icone(grupo), Color.white));

            float nomeX = 60f;
            Text nome = Interface.Texto(lista, texto.Localize(grupo.Titulo), nomeX, y, largura - nomeX - 120f,
                                        IconeLado, 22, NomeLigado);
            nome.resizeTextForBestFit = false;
            // The count follows the name's measured width, capped by the space left, plus 10. For
            // a 140px name in a 514-wide list this gives 60 + 140 + 10 = 210.
            float quantosX = nomeX + Mathf.Min(Mathf.Ceil(nome.preferredWidth), largura - nomeX - 120f) + 10f;
            // This is the tile's filtered count. It is 0 if the group has not been counted yet.
            Contagem.TryGetValue(grupo, out int somados);
            Interface.Texto(lista, somados.ToString(), quantosX, y, 60f, IconeLado, 15, Apagado, false);

            BotaoDeTexto(lista, largura - Lateral - RodapeAltura, y + 3f, RodapeAltura, RodapeAltura, "×", 18, FecharLista);
            y += 42f;

            // Dica de uso da lista, conforme os tipos do grupo.
            string dica = "";
            // The general hint appears if any type is not fixed. The small-type hint is appended,
            // separated by a space, if any type is small.
            if (tipos.Any(tipo => !GruposDaBarra.Fixo(tipo))) dica = texto.Localize("$vc_ui_list_hint");
            if (tipos.Any(GruposDaBarra.Pequena)) dica += (dica.Length > 0 ? " " : "") + texto.Localize("$vc_ui_list_hint_small");
            if (dica.Length > 0)
            {
                Text textoDica = Interface.Texto(lista, dica, Lateral, y, largura - 2f * Lateral, 20f, 14, Apagado, false);
                textoDica.resizeTextForBestFit = false;
                textoDica.horizontalOverflow = HorizontalWrapMode.Wrap;
                textoDica.verticalOverflow = VerticalWrapMode.Overflow;
                textoDica.alignment = TextAnchor.UpperLeft;
                // The height is measured after wrapping is enabled, so a hint that wraps to two
                // lines pushes everything below it further down.
                float altura = Mathf.Ceil(textoDica.preferredHeight);
                textoDica.rectTransform.sizeDelta = new Vector2(largura - 2f * Lateral, altura);
                y += altura + 8f;
            }

            if (grupo.Habitantes) y = LinhaDeHabitantes(mapa, grupo, y, largura) + 8f;

            for (int i = 0; i < tipos.Count; i++)
            {
                // Rows are filled across first. With 5 types in 2 columns, index 4 lands in column
                // 0, row 2, and the block adds ceil(5/2) × 34 + 10 = 112.
                int coluna = i % colunas;
                int linha = i / colunas;
                Linha(mapa, tipos[i], Lateral + coluna * (larguraDaColuna + Entre), y + linha * LinhaAltura, larguraDaColuna);
            }
            y += Mathf.Ceil((float)tipos.Count / colunas) * LinhaAltura + 10f;

            // Rodapé da lista: ações rápidas pra este grupo.
            float xBotao = Lateral;
            // A width of 0 makes BotaoDeTexto size the button to its text. The returned width
            // places the next button 8px after it.
            xBotao += BotaoDeTexto(lista, xBotao, y, 0f, RodapeAltura, "$vc_ui_only_group", 14, () => SoOGrupo(grupo)) + 8f;
            if (tipos.Count > 1)
                BotaoDeTexto(lista, xBotao, y, 0f, RodapeAltura, "$vc_ui_all_types", 14,
                             () =>
                             {
                                 // true switches every type in the group on, and for inhabitant
                                 // groups every class too.
                                 Marcadores.Filtrar(tipos, true);
                                 if (grupo.Habitantes) Marcadores.FiltrarClasses(Habitantes.Select(h => h.classe), true);
                             });
            y += 42f;

            lista.sizeDelta = new Vector2(largura, y);

            // The list is centred over its group's tile and clamped to keep 12px from each map
            // edge. Max keeps the upper bound from dropping below the lower one when the list is
            // wider than the map. For a tile at x 218 in a strip at x 20 with 100px tiles, a
            // 514-wide list starts at 20 + 218 + 50 - 257 = 31. It sits 10px above the strip, at
            // 20 + 92 + 10 = 122 without hints.
            Botao botaoDoGrupo = Botoes.FirstOrDefault(b => b.Grupo == grupo);
            float mapaLargura = ((RectTransform)mapa.m_largeRoot.transform).rect.width;
            float posicao = Mathf.Clamp(barra.anchoredPosition.x + (botaoDoGrupo != null ? botaoDoGrupo.Rect.anchoredPosition.x + larguraDoBotao / 2f : barra.sizeDelta.x / 2f) - largura / 2f,
                                        Margem * 2f, Mathf.Max(Margem * 2f, mapaLargura - Margem * 2f - largura));
            lista.anchoredPosition = new Vector2(posicao, baixoDaBarra + barra.sizeDelta.y + 10f);
        }

        // Cada chip liga/desliga uma classe de habitantes.
        private static float LinhaDeHabitantes(Minimap mapa, GrupoDaBarra grupo, float y, float largura)
        {
            // The label is shrunk to its own text width, and the chips follow it on the same
            // single row without wrapping.
            Text rotulo = Interface.Texto(lista, Localization.instance.Localize("$vc_ui_inhabitants") + ":", Lateral, y,
                                          0f, ChipAltura, 15, Interface.CorDoTexto, false);
            rotulo.resizeTextForBestFit = false;
            float x = Lateral + Mathf.Ceil(rotulo.preferredWidth) + 10f;
            rotulo.rectTransform.sizeDelta = new Vector2(Mathf.Ceil(rotulo.preferredWidth), ChipAltura);

            foreach ((string chave, Classe classe) in Habitantes)
            {
                // The count covers this group's points of this class whose type is not filtered.
                // The class filter is ignored, so a switched-off chip still shows what it would
                // reveal.
                int quantos = Marcadores.Pontos.Values.Count(p => GruposDaBarra.De(p.Tipo) == grupo
                                                              && p.Classe == classe && !Marcadores.Filtrado(p.Tipo));
                bool ligado = !Marcadores.ClasseFiltrada(classe);
                string texto = Localization.instance.Localize(chave) + " · " + quantos;

                RectTransform chip = Interface.Retangulo("Habitantes", lista, x, y, 0f, ChipAltura);
                Image fundo = chip.gameObject.AddComponent<Image>();
                Button botao = chip.gameObject.AddComponent<Button>();
                Cores(botao, fundo, ligado ? ChipLigado : ChipDesligado, BotaoComMouse);
                Outline borda = chip.gameObject.AddComponent<Outline>();
                borda.effectColor = ligado ? BordaDoChipLigado : BordaDoChipDesligado;
                borda.effectDistance = new Vector2(1f, -1f);
                // The class's current filtered state is read at click time and passed as the new
                // value, so each click toggles it.
                botao.onClick.AddListener(() => Marcadores.FiltrarClasses(new[] { classe }, Marcadores.ClasseFiltrada(classe)));

                Text chipTexto = Interface.Texto(chip, texto, ChipTextoMargem, 0f, 0f, ChipAltura, 14,
                                                 ligado ? Interface.CorDoTexto : TextoDoChipDesligado, false);
                chipTexto.resizeTextForBestFit = false;
                // A chip is its text width plus 11px padding on each side; a 60px text gives an
                // 82px chip.
                float larguraDoChip = Mathf.Ceil(chipTexto.preferredWidth) + ChipTextoMargem * 2f;
                chipTexto.rectTransform.sizeDelta = new Vector2(larguraDoChip - ChipTextoMargem * 2f, ChipAltura);
                chip.sizeDelta = new Vector2(larguraDoChip, ChipAltura);
                x += larguraDoChip + ChipEntre;
            }
            return y + ChipAltura;
        }

        private static void Linha(Minimap mapa, Tipo tipo, float x, float y, float largura)
        {
            // Each row has a square star slot of LinhaAltura on the left, then a clickable area
            // holding the icon, the name and a right-aligned count in its last 44px.
            RectTransform linha = Interface.Retangulo("Tipo_" + tipo.Id, lista, x, y, largura, LinhaAltura);
            bool desligado = Marcadores.Filtrado(tipo);
            int quantos = QuantosNaLista(mapa, tipo);

            // Estrela de destaque à esquerda, como o butao_fav do VC.
            if (!GruposDaBarra.Fixo(tipo))
            {
                bool destacado = Marcadores.Destacado(tipo);
                RectTransform estrela = Interface.Retangulo("Estrela", linha, 0f, 2f, RodapeAltura, RodapeAltura);
                // The highlight state is read again when clicked rather than captured, so repeated
                // clicks keep toggling even before the list is rebuilt.
                Interface.Clicavel(estrela, () => Marcadores.Destacar(tipo, !Marcadores.Destacado(tipo)));
                Interface.Imagem("Figura", estrela.transform, 5f, 5f, 20f, Icones.Figura("estrela"), destacado ? Ouro : EstrelaApagada);
            }

            // O nome/ícone ligam o tipo, como em cada card do VC.
            RectTransform nome = Interface.Retangulo("Nome", linha, LinhaAltura, 0f, largura - LinhaAltura, LinhaAltura);
            Interface.Clicavel(nome, () => Marcadores.Filtrar(new[] { tipo }, Marcadores.Filtrado(tipo)));

            Image icone = Interface.Imagem("Icone", nome.transform, 2f, 3f, ChipAltura,
                                           Icones.Obter(tipo), desligado ? IconeOculto : Color.white);
            Icone(icone);

            Interface.Texto(nome, Localization.instance.Localize(tipo.NomeNoFiltro),
                            IconeLado, 0f, largura - LinhaAltura - IconeLado - 46f,
                            LinhaAltura, 16, desligado ? NomeOculto : Interface.CorDoTexto, false);

            // For a 236px column, the count box starts at 236 - 34 - 44 = 158 and is 40px wide.
            Text contagem = Interface.Texto(nome, quantos.ToString(), largura - LinhaAltura - 44f, 0f, 40f,
                                            LinhaAltura, 14, Apagado, false);
            contagem.alignment = TextAnchor.MiddleRight;
        }

        private static void Icone(Image imagem)
        {
            // Hiding the image when it has no sprite avoids Unity drawing a plain filled rectangle
            // in its place.
            imagem.preserveAspect = true;
            imagem.enabled = imagem.sprite != null;
        }

        // Desliga todos os grupos e deixa só o clicado.
        private static void SoOGrupo(GrupoDaBarra grupo)
        {
            // The setting receives the Ids of every group except the clicked one, joined by
            // commas. Passing the only group gives an empty string.
            Plugin.GruposOcultos.Value = string.Join(",",
                GruposDaBarra.Todos.Where(g => g != grupo).Select(g => g.Id));
        }

        private static float BotaoDeTexto(RectTransform pai, float x, float y, float largura, float altura,
                                          string token, int tamanho, Action acao)
        {
            // Only tokens starting with "$" are localised; a text like "×" is shown as it is.
            RectTransform raiz = Interface.Retangulo("Botao", pai, x, y, largura, altura);
            Image fundo = raiz.gameObject.AddComponent<Image>();
            Button botao = raiz.gameObject.AddComponent<Button>();
            Cores(botao, fundo, FundoDoBotao, BotaoComMouse);
            Outline borda = raiz.gameObject.AddComponent<Outline>();
            borda.effectColor = BordaDoBotao;
            borda.effectDistance = new Vector2(1f, -1f);
            botao.onClick.AddListener(() => acao());

            string rotulo = token.StartsWith("$") ? Localization.instance.Localize(token) : token;
            Text texto = Interface.Texto(raiz, rotulo, 0f, 0f, largura, altura, tamanho, Interface.CorDoTexto);
            texto.alignment = TextAnchor.MiddleCenter;
            // Auto-sizing uses the text's preferred width plus 24. For example, 60px of text gives
            // an 84px button, and that final width is returned.
            if (largura <= 0f)
            {
                texto.resizeTextForBestFit = false;
                largura = Mathf.Ceil(texto.preferredWidth) + 24f;
                raiz.sizeDelta = new Vector2(largura, altura);
                texto.rectTransform.sizeDelta = new Vector2(largura, altura);
            }
            return largura;
        }

        private static void Cores(Button botao, Image fundo, Color normal, Color comMouse)
        {
            // With a ColorTint transition the Button multiplies the Image colour by the ColorBlock
            // colour, so the Image is set to white and the real colour comes from the block.
            // SetColor applies the normal tint at once, before any transition has run.
            fundo.color = Color.white;
            ColorBlock cores = ColorBlock.defaultColorBlock;
            cores.normalColor = normal;
            cores.selectedColor = normal;
            cores.highlightedColor = comMouse;
            cores.pressedColor = comMouse;
            cores.fadeDuration = 0f;
            botao.colors = cores;
            botao.targetGraphic = fundo;
            // Turning off navigation, making selectedColor equal the normal colour and deselecting
            // on click keep a clicked button from staying highlighted.
            botao.navigation = new Navigation { mode = Navigation.Mode.None };
            fundo.canvasRenderer.SetColor(normal);
            botao.onClick.AddListener(Interface.Desselecionar);
        }

        private static void Destruir()
        {
            // mapaDaBarra and medidas are left as they are, because Criar overwrites both right
            // after.
            FecharLista();
            DicaDoMapa.EsconderDaBarra();
            if (barra != null) UnityEngine.Object.Destroy(barra.gameObject);
            barra = null;
            Botoes.Clear();
        }

        private static void Esquecer()
        {
            barra = null;
            lista = null;
            grupoDaLista = null;
            mapaDaBarra = null;
            Botoes.Clear();
        }

        /* Cores */
        private static readonly Color FundoDaBarra = new Color(0f, 0f, 0f, 0.55f);   // preto, VC: rgba(0,0,0,0.55)

        /// <summary>
        /// Pintar chooses among these four tile backgrounds by the group's on/off state and by
        /// hover.
        /// </summary>
        private static readonly Color Desligado = new Color(0.118f, 0.102f, 0.086f, 0.72f);   // VC: rgba(30, 26, 22, 0.72)
        private static readonly Color DesligadoComMouse = new Color(0.227f, 0.188f, 0.149f, 0.85f);
        private static readonly Color Ligado = new Color(0.188f, 0.141f, 0.086f, 0.82f);   // VC: rgba(48, 36, 22, 0.82)
        private static readonly Color LigadoComMouse = new Color(0.26f, 0.2f, 0.13f, 0.9f);
        private static readonly Color BordaLigada = new Color(1f, 0.64f, 0f, 0.95f);
        private static readonly Color BordaDesligada = new Color(1f, 1f, 1f, 0.07f);
        private static readonly Color NomeLigado = new Color(1f, 0.667f, 0.235f, 1f);   // VC: #ffaa3c
        private static readonly Color NomeDesligado = new Color(0.561f, 0.537f, 0.49f, 1f);   // VC: #8f897d
        private static readonly Color IconeDesligado = new Color(0.55f, 0.55f, 0.55f, 0.45f);

        private static readonly Color Laranja = new Color(1f, 0.64f, 0f, 1f);   // VC: parcial e seta
        private static readonly Color CorDoNumero = new Color(0.81f, 0.78f, 0.71f, 1f);   // VC: #cfc7b5
        private static readonly Color FundoDoNumero = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color FundoDaAlca = new Color(0f, 0f, 0f, 0.5f);   // VC: rgba(0,0,0,0.5)
        private static readonly Color Seta = new Color(0.91f, 0.86f, 0.76f, 1f);   // VC: #e9dcc2

        private static readonly Color FundoDaLista = new Color(0.055f, 0.047f, 0.039f, 0.95f);   // VC: #0e0c0a
        private static readonly Color BordaDaLista = new Color(1f, 0.64f, 0.24f, 0.45f);
        private static readonly Color Apagado = new Color(0.725f, 0.694f, 0.631f, 1f);   // VC: #b9b1a1

        private static readonly Color Ouro = new Color(1f, 0.745f, 0.157f, 1f);   // VC: #ffbe28
        private static readonly Color EstrelaApagada = new Color(0.435f, 0.416f, 0.376f, 1f);   // VC: #6f6a60
        private static readonly Color NomeOculto = new Color(0.49f, 0.467f, 0.424f, 1f);   // VC: #7d776c
        private static readonly Color IconeOculto = new Color(0.6f, 0.6f, 0.6f, 0.4f);

        private static readonly Color FundoDoBotao = new Color(0.118f, 0.102f, 0.086f, 0.85f);   // VC: rgba(30, 26, 22, 0.85)
        private static readonly Color BotaoComMouse = new Color(0.25f, 0.2f, 0.15f, 0.95f);   // VC: rgba(64, 51, 38, 0.95)
        private static readonly Color BordaDoBotao = new Color(1f, 1f, 1f, 0.1f);

        /// <summary>
        /// These are the chip colours for the inhabitant row in LinhaDeHabitantes, chosen by
        /// whether each class is filtered.
        /// </summary>
        private static readonly Color ChipLigado = new Color(1f, 0.64f, 0.24f, 0.18f);   // VC: rgba(255, 163, 60, 0.18)
        private static readonly Color BordaDoChipLigado = new Color(1f, 0.64f, 0.24f, 0.6f);   // VC: rgba(255, 163, 60, 0.6)
        private static readonly Color ChipDesligado = new Color(1f, 1f, 1f, 0.02f);   // VC: rgba(255, 255, 255, 0.02)
        private static readonly Color BordaDoChipDesligado = new Color(1f, 1f, 1f, 0.18f);   // VC: rgba(255, 255, 255, 0.18)
        private static readonly Color TextoDoChipDesligado = new Color(0.55f, 0.525f, 0.475f, 1f);   // VC: #8c8679

        /// <summary>
        /// The order here sets the chip order. The same array drives Parcial and the "all types"
        /// action.
        /// </summary>
        private static readonly (string chave, Classe classe)[] Habitantes = {
            ("$vc_ui_hostile", Classe.Inimigos),
            ("$vc_ui_neutral", Classe.Neutros),
            ("$vc_ui_empty", Classe.Vazio)
        };

        /* Medidas do VC (moveable_menu.py + gui/constants.py): */
        private const float Margem = 6f;                 // distancia_da_barra_e_entre_componentes = 6
        private const float Espaco = 6f;                 // espacamento_entre_itens_da_barra = 6
        private const float BotaoAltura = 80f;           // altura_dos_botoes_do_menu = 80
        /// <summary>
        /// This is the lower clamp for tile width when the map is narrow; the upper clamp is
        /// BotaoLarguraMaxima.
        /// </summary>
        private const float BotaoLargura = 60f;          // largura dos botões de grupo, aperta em janela estreita
        private const float BotaoLarguraMaxima = 100f;   // o tile do VC, 100px de largura por 80px de altura
        private const float MestreLargura = 64f;         // coluna dos botões Todos/Nenhum
        private const float Esquerda = 20f;              // ponto_mapa_pos = 20
        /// <summary>
        /// These are the strip's bottom offsets with and without the hint row.
        /// </summary>
        private const float ComDicas = 72f;
        private const float SemDicas = 20f;
        private const float Intervalo = 0.5f;            // tempo_da_busca_por_mapa_mostra_ocultar = 0.5
        private const float AntesDoPainel = 12f;         // espaco_do_painel_ate_a_barra = 12
        /// <summary>
        /// This width is used only when the public-position panel cannot be measured.
        /// </summary>
        private const float TamanhoDoPainelDireita = 355f;   // vc_ui_toggles.py
        private const float IconeLado = 36f;
        private const float Lateral = 14f;               // vc_ui_list_line.py
        private const float LinhaAltura = 34f;
        private const float ColunaLargura = 236f;
        private const float ColunaUnicaLargura = 300f;
        private const float Entre = 14f;
        private const float ChipAltura = 28f;
        private const float ChipTextoMargem = 11f;
        private const float ChipEntre = 8f;
        /// <summary>
        /// The same 30px is reused as the square size of the close button, the star and the count
        /// badge width.
        /// </summary>
        private const float RodapeAltura = 30f;
        private const float AlcaLargura = 24f;           // o botão de lista do VC, simplificado em retângulo

        /// <summary>
        /// Atualizar compares this map by reference to tell whether the strip belongs to the
        /// current map.
        /// </summary>
        private static Minimap mapaDaBarra;
        private static RectTransform barra;
        private static float larguraDoBotao;
        private static float baixoDaBarra;
        /// <summary>
        /// These are the measurements taken when the strip was built, compared against fresh ones
        /// on each call.
        /// </summary>
        private static (float largura, float comeco, bool dicas) medidas;

        private static RectTransform lista;
        /// <summary>
        /// This is the group whose list is open. It is null whenever lista is null.
        /// </summary>
        private static GrupoDaBarra grupoDaLista;
        private static bool refazerLista;

        private static bool repintar = true;        // no primeiro quadro e depois que mudar o filtro
        /// <summary>
        /// This holds the filtered counts per group from the last Contar, read by the tiles and the
        /// list header.
        /// </summary>
        private static readonly Dictionary<GrupoDaBarra, int> Contagem = new Dictionary<GrupoDaBarra, int>();
        private static float proximaContagem;
        private static readonly List<Botao> Botoes = new List<Botao>();

        /// <summary>
        /// These are per-tile references kept so Pintar can restyle a tile without searching the
        /// hierarchy.
        /// </summary>
        private sealed class Botao
        {
            internal GrupoDaBarra Grupo;
            internal RectTransform Rect;
            internal Image Fundo;
            internal Outline Borda;
            internal Image Icone;
            internal Text Nome;
            internal Text Quantos;
            internal Image Parcial;
            internal bool ComMouse;
        }
    }
}
