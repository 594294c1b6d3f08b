/*
 * Builds and maintains a wooden drawer under the game's text-entry panel whenever that panel is
 * opened for a portal. The drawer lists every known portal in three sections (unpaired, already
 * paired, and unpaired ones whose name clashes with a pair) and shows up to two map previews while
 * the pointer rests on a row. Harmony postfixes open or close it on each text request and swallow
 * the game's scroll-wheel reading over it. All state lives in static fields shared by every
 * method: Abrir measures, builds the preview frames and the list, then subscribes to Portais.Mudou
 * so Montar rebuilds the list in place; Fechar undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace Cartografo
{
    /// <summary>
    ///     A gaveta que o jogo abre junto com a janela de dar nome a um portal. O jogador escolhe com quem pareá-lo olhando
    ///     cada linha no mapa.
    /// </summary>
    internal static class GavetaDePortais
    {
        /// <summary>
        /// One list row: A is the portal shown first (and the one picked on click), B is its
        /// partner in paired rows and null otherwise, Nome is the filtered display name of A, and
        /// Este marks rows involving the portal being edited.
        /// </summary>
        private sealed class Entrada
        {
            internal Portais.Portal A;
            internal Portais.Portal B;
            internal string Nome;
            internal bool Este;
        }

        /// <summary>
        /// Widgets of one map preview panel, created once by MontarQuadro and refilled by Mostrar
        /// on every hover; Material is a private copy that Fechar destroys.
        /// </summary>
        private sealed class Quadro
        {
            internal GameObject Raiz;
            internal Image Icone;
            internal Text Nome;
            internal Text Tipo;
            internal RawImage Mapa;
            internal Material Material;
            internal Image Pino;
            internal Text Rotulo;
        }

        private const float Largura = 540f;

        private const float EspacoDoPainel = 6f;
        private const float Topo = 12f;
        private const float Base = 14f;
        private const float AlturaDoTitulo = 26f;
        private const float AlturaDaLinha = 29f;
        private const float EspacoEntreSecoes = 6f;
        private const float EspacoDoRodape = 4f;
        private const float AlturaDoRodape = 24f;
        private const float MargemDaLinha = 18f;
        private const float RecuoDoTitulo = 22f;
        private const float LadoDoIcone = 18f;
        private const float XDoIcone = 8f;
        private const float XDoNome = 34f;
        private const float XDoPar = 282f;
        private const float EspacoDoTraco = 24f;
        private const float LarguraDaBarra = 10f;
        private const float EspacoDaBarra = 4f;
        private const float MargemDaTela = 16f;

        /// <summary>
        /// Not read by any code here; the list height comes from AlturaMaximaDaLista and Medir
        /// instead.
        /// </summary>
        private const int LinhasVisiveis = 10;

        /// <summary>
        /// Upper and lower bounds for the scrolling viewport height; Medir clamps the space left
        /// below the panel into this range.
        /// </summary>
        private const float AlturaMaximaDaLista = 380f;

        private const float AlturaMinimaDaLista = 113f;
        /// <summary>
        /// Scroll distance per wheel notch, multiplied in Sensibilidade by the input module's ticks
        /// per unit.
        /// </summary>
        private const float PixelsPorClique = 58f;
        private const float LinhasPorSegundoNoControle = 12f;
        private const float ZonaMortaDoAnalogico = 0.1f;
        /// <summary>
        /// Width of ground, in metres, covered by each map preview; Mostrar turns it into a UV
        /// fraction.
        /// </summary>
        private const float MetrosDoRecorte = 1000f;
        private const float LadoMaximoDoMapa = 300f;
        private const float LadoMinimoDoMapa = 120f;
        private const float EspacoDosMapas = 8f;
        private const float EntreMapas = 6f;
        private const float BordaDaMoldura = 12f;
        private const float TopoDaMoldura = 50f;
        private const float BaseDaMoldura = 14f;
        private const float LadoDoPino = 36f;
        private const int TamanhoDoTitulo = 17;
        private const int TamanhoDoNome = 18;
        private const int TamanhoDaNota = 16;
        private const int TamanhoDaDica = 15;
        private const int TamanhoDoTipo = 15;
        private const int TamanhoDoRotulo = 16;
        private const int MenorFonteDaDica = 13;

        private static readonly Color CorDoTitulo = new Color(1f, 0.63f, 0.24f, 1f);
        private static readonly Color CorDaDivisoria = new Color(1f, 0.63f, 0.24f, 0.55f);
        private static readonly Color CorDaConsulta = new Color(0.804f, 0.753f, 0.659f, 1f);
        private static readonly Color CorDaSobra = new Color(0.941f, 0.769f, 0.282f, 1f);
        private static readonly Color CorDoEste = new Color(0.478f, 0.784f, 0.902f, 1f);
        private static readonly Color CorDaDica = new Color(0.784f, 0.737f, 0.643f, 1f);
        private static readonly Color CorDaLinhaAlternada = new Color(1f, 1f, 1f, 0.04f);
        private static readonly Color CorDaBarra = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Color CorDaBordaDoMapa = new Color(0.078f, 0.055f, 0.035f, 1f);
        private static readonly Color CorDoContorno = new Color(0f, 0f, 0f, 0.85f);

        /// <summary>
        /// Shader property IDs on the minimap material, looked up once so Mostrar can set the
        /// copied material every hover.
        /// </summary>
        private static readonly int Zoom = Shader.PropertyToID("_zoom");
        private static readonly int TamanhoDoPixel = Shader.PropertyToID("_pixelSize");
        private static readonly int CentroDoMapa = Shader.PropertyToID("_mapCenter");
        private static readonly int DadosCompartilhados = Shader.PropertyToID("_SharedFade");

        /// <summary>
        /// Panel the drawer belongs to; Escolher and DevolverOFoco act only while it is still
        /// TextInput.instance and open.
        /// </summary>
        private static TextInput janelaDoJogo;
        private static GameObject gaveta;
        private static RectTransform lista;
        private static RectTransform conteudo;
        /// <summary>
        /// Largest anchored Y the content may take, i.e. content height minus visible height; zero
        /// means nothing to scroll.
        /// </summary>
        private static float rolagemMaxima;
        /// <summary>
        /// Set when a mouse button goes down over the drawer, so the matching release can hand
        /// focus back to the text field.
        /// </summary>
        private static bool apertouNaGaveta;

        private static Quadro[] quadros;
        /// <summary>
        /// Row currently hovered; SairDaLinha compares against it so leaving an old row after
        /// entering a new one does not hide the new previews.
        /// </summary>
        private static Entrada sobOMouse;
        /// <summary>
        /// ZDO id of the portal whose name is being edited, or ZDOID.None when the portal has no
        /// view or ZDO.
        /// </summary>
        private static ZDOID idDoPortal = ZDOID.None;
        /// <summary>
        /// Computed by Medir before any build; Montar subtracts extra hint height from it.
        /// </summary>
        private static float alturaMaximaDaVista;
        private static float ladoDoMapa;

        /// <summary>
        /// Runs after every TextInput.RequestText, so any other text prompt closes a drawer left
        /// over from a portal.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
        private static class AbrirComOPortal
        {
            private static void Postfix(TextInput __instance, TextReceiver sign)
            {
                try
                {
                    // Only portals get the drawer, and not on a dedicated server; every other case
                    // closes it.
                    if (sign is TeleportWorld portal && ZNet.instance != null && !ZNet.instance.IsDedicated())
                        Abrir(__instance, portal);
                    else
                        Fechar();
                }
                catch (Exception e)
                {
                    // A failed build is logged and torn down instead of leaving a half-built
                    // drawer.
                    Plugin.Log.LogError($"Não consegui abrir a lista de portais: {e}");
                    Fechar();
                }
            }
        }

        /// <summary>
        /// Zeroes the game's mouse-wheel value while the pointer is over the drawer, so scrolling
        /// the list does not also reach the game's own wheel handling.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static class RodaNaLista
        {
            private static void Postfix(ref float __result)
            {
                if (__result != 0f && PonteiroNaGaveta())
                    __result = 0f;
            }
        }

        /// <summary>
        /// Undoes everything Abrir set up and is safe to call repeatedly or when nothing is open;
        /// unsubscribing a handler that was never added is a no-op in C#.
        /// </summary>
        internal static void Fechar()
        {
            Portais.Mudou -= AoMudarPortais;

            if (quadros != null)
            {
                // Each preview material is a copy made in MontarQuadro, so it is destroyed here
                // explicitly; the frame GameObjects are children of the drawer and go with it.
                foreach (var quadro in quadros)
                    if (quadro?.Material != null)
                        Object.Destroy(quadro.Material);
                quadros = null;
            }

            if (gaveta != null)
                Object.Destroy(gaveta);
            gaveta = null;
            lista = null;
            conteudo = null;
            apertouNaGaveta = false;
            sobOMouse = null;
            janelaDoJogo = null;
            idDoPortal = ZDOID.None;
        }

        /// <summary>
        /// Closes only when the hidden object is this drawer, so other hidden objects are ignored.
        /// </summary>
        internal static void AoEsconder(GameObject objeto)
        {
            if (objeto == gaveta) Fechar();
        }

        /// <summary>
        /// Handler for Portais.Mudou: rebuilds the list while the drawer exists, or closes it if
        /// the map option has since been turned off.
        /// </summary>
        private static void AoMudarPortais()
        {
            if (gaveta == null) return;
            if (!Plugin.PortaisNoMapa.Value)
            {
                Fechar();
                return;
            }

            try
            {
                Montar();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Não consegui atualizar a lista de portais: {e}");
                Fechar();
            }
        }

        /// <summary>
        /// Fechar comes first so a second request never leaves two drawers or a doubled event
        /// subscription.
        /// </summary>
        private static void Abrir(TextInput janela, TeleportWorld portal)
        {
            Fechar();
            if (!Plugin.PortaisNoMapa.Value || janela.m_panel == null)
                return;

            janelaDoJogo = janela;

            var view = portal.GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            idDoPortal = zdo != null ? zdo.m_uid : ZDOID.None;

            // Anchored to the bottom centre of the game panel with its pivot at the top, so the
            // drawer hangs below the panel by EspacoDoPainel; AlturaMinimaDaLista is only a start
            // height that Montar replaces.
            var ancora = new Vector2(0.5f, 0f);
            gaveta = GUIManager.Instance.CreateWoodpanel(janela.m_panel.transform, ancora, ancora, Vector2.zero,
                                                         Largura, AlturaMinimaDaLista);
            gaveta.name = "SharedMap_ListaDePortais";

            var area = (RectTransform)gaveta.transform;
            area.pivot = new Vector2(0.5f, 1f);
            area.anchoredPosition = new Vector2(0f, -EspacoDoPainel);

            // Order matters: Medir reads the drawer's placed corner, CriarQuadros needs ladoDoMapa
            // from Medir, and Montar needs alturaMaximaDaVista from Medir.
            Medir(janela, area);
            CriarQuadros();
            Montar();

            gaveta.AddComponent<VigiaDaGaveta>();
            Portais.Mudou += AoMudarPortais;
        }

        /// <summary>
        /// Works in the game panel's local space: takes the drawer's top-right corner and measures
        /// the room below it and to its right, each less MargemDaTela.
        /// </summary>
        private static void Medir(TextInput janela, RectTransform rect)
        {
            var raiz = (RectTransform)janela.transform;
            var area = raiz.rect;
            var ponto = raiz.InverseTransformPoint(
                rect.TransformPoint(new Vector3(rect.rect.xMax, rect.rect.yMax, 0f)));

            var abaixo = ponto.y - area.yMin - MargemDaTela;
            var aoLado = area.xMax - ponto.x - EspacoDosMapas - MargemDaTela;

            // Room below less top padding, footer and bottom padding, clamped to 113..380; for 400
            // below this gives 400-12-24-14 = 350.
            alturaMaximaDaVista = Mathf.Clamp(abaixo - Topo - AlturaDoRodape - Base,
                                              AlturaMinimaDaLista, AlturaMaximaDaLista);

            // Map side must fit two framed panels side by side and the frame height below; with
            // 700 beside and 400 below: (700-6)/2-24 = 323, 400-50-14 = 336, min with 300 gives
            // 300, never below 120, floored to whole pixels.
            var ladoPeloEspaco = (aoLado - EntreMapas) / 2f - 2f * BordaDaMoldura;
            var ladoPelaAltura = abaixo - TopoDaMoldura - BaseDaMoldura;
            ladoDoMapa = Mathf.Floor(Mathf.Max(LadoMinimoDoMapa,
                                               Mathf.Min(LadoMaximoDoMapa, ladoPeloEspaco, ladoPelaAltura)));
        }

        /// <summary>
        /// Rebuilds the whole list from Portais; the old list is hidden before Destroy because
        /// Destroy only takes effect at frame end and the stale rows would otherwise still draw and
        /// take pointer events this frame.
        /// </summary>
        private static void Montar()
        {
            // The current scroll offset is kept and re-clamped at the end so a rebuild does not
            // jump back to the top.
            var rolagemAtual = conteudo != null ? conteudo.anchoredPosition.y : 0f;
            if (lista != null)
            {
                lista.gameObject.SetActive(false);
                Object.Destroy(lista.gameObject);
            }

            // Previews point at entries that are about to be discarded, so they are hidden first.
            EsconderMapas();

            var disponiveis = new List<Entrada>();
            var pares = new List<Entrada>();
            var repetidos = new List<Entrada>();
            Separar(disponiveis, pares, repetidos);

            lista = Interface.Retangulo("Lista", gaveta.transform, 0f, 0f, Largura, 0f);
            var dica = CriarDica();
            var alturaDaDica = dica.rectTransform.sizeDelta.y;

            // Three section titles are always drawn, even for empty sections; with 10 rows the
            // content is 10*29 + 3*26 + 2*6 = 380.
            var alturaDoConteudo = AlturaDaLinha * (disponiveis.Count + pares.Count + repetidos.Count) +
                                   3 * AlturaDoTitulo + 2 * EspacoEntreSecoes;
            // A hint that wrapped taller than the standard footer takes its extra height from the
            // viewport, never below the minimum.
            var alturaDaVista = Mathf.Max(AlturaMinimaDaLista, alturaMaximaDaVista - (alturaDaDica - AlturaDoRodape));
            var visivel = Mathf.Min(alturaDoConteudo, alturaDaVista);
            rolagemMaxima = Mathf.Max(0f, alturaDoConteudo - visivel);
            // The half-pixel tolerance keeps float rounding from adding a scrollbar when content
            // and view are equal.
            var precisaRolar = alturaDoConteudo > visivel + 0.5f;
            // With a scrollbar the rows end 14 px sooner: 540-18-14 = 508 instead of 522.
            var fimDaLinha = Largura - MargemDaLinha - (precisaRolar ? LarguraDaBarra + EspacoDaBarra : 0f);

            var alturaDaGaveta = Topo + visivel + alturaDaDica + Base;
            ((RectTransform)gaveta.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, alturaDaGaveta);
            lista.sizeDelta = new Vector2(Largura, alturaDaGaveta);

            dica.rectTransform.anchoredPosition = new Vector2(MargemDaLinha, -(Topo + visivel + EspacoDoRodape));

            var area = Interface.Retangulo("Vista", lista, 0f, Topo, Largura, visivel);
            var fundoDaVista = area.gameObject.AddComponent<Image>();
            fundoDaVista.color = Interface.SemDestaque;
            area.gameObject.AddComponent<RectMask2D>();

            // Clamped vertical ScrollRect; RectMask2D clips rows outside the viewport and the
            // faint Image gives the viewport a raycast target for wheel and drag.
            var scroll = area.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = Sensibilidade();
            scroll.viewport = area;

            conteudo = Interface.Retangulo("Conteudo", area, 0f, 0f, Largura, alturaDoConteudo);
            scroll.content = conteudo;

            // Each section returns the Y after its last row, which places the next section; only
            // the available section has clickable rows.
            var y = Secao("$vc_portal_available", disponiveis, 0f, fimDaLinha, PreencherDisponivel, true);
            y = Secao("$vc_portal_pairs", pares, y + EspacoEntreSecoes, fimDaLinha, PreencherPar, false);
            Secao("$vc_portal_repeated", repetidos, y + EspacoEntreSecoes, fimDaLinha, PreencherSobra, false);

            if (precisaRolar)
            {
                // The scrollbar is a child of lista beside the viewport, not of the scrolled
                // content.
                scroll.verticalScrollbar = CriarBarra(fimDaLinha + EspacoDaBarra, visivel);
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }

            conteudo.anchoredPosition = new Vector2(0f, Mathf.Clamp(rolagemAtual, 0f, rolagemMaxima));
        }

        /// <summary>
        /// Builds the footer hint: one line with best fit when it fits at the smallest font size,
        /// otherwise wrapped and taller.
        /// </summary>
        private static Text CriarDica()
        {
            var fimDaLinha = Largura - 2f * MargemDaLinha;
            var texto = Interface.Texto(lista, Localization.instance.Localize("$vc_portal_hint"),
                                        MargemDaLinha, 0f, fimDaLinha, AlturaDoRodape, TamanhoDaDica,
                                        CorDaDica, false);
            texto.alignment = TextAnchor.MiddleCenter;

            // Width scales with font size, so the full-size width is scaled to size 13; with a 504
            // px line, 560 fits (560*13/15 ≈ 485) but 600 does not (520) and wraps.
            if (Preferida(texto) * MenorFonteDaDica / TamanhoDaDica <= fimDaLinha)
            {
                texto.resizeTextForBestFit = true;
                texto.resizeTextMinSize = MenorFonteDaDica;
            }
            else
            {
                texto.rectTransform.sizeDelta =
                    new Vector2(fimDaLinha, Mathf.Max(AlturaDoRodape, Mathf.Ceil(texto.preferredHeight) + 4f));
            }

            return texto;
        }

        /// <summary>
        /// Sorts every known portal into the three lists: first each paired couple once, then each
        /// remaining portal by whether its name collides with a paired one.
        /// </summary>
        private static void Separar(List<Entrada> disponiveis, List<Entrada> pares, List<Entrada> repetidos)
        {
            var naGaveta = new HashSet<ZDOID>();
            var porNome = new HashSet<string>(StringComparer.Ordinal);

            foreach (var portal in Portais.Lista)
            {
                var par = Portais.ParDe(portal);
                // The id set stops the second portal of a couple from adding the same pair again.
                if (par == null || naGaveta.Contains(portal.Id)) continue;

                naGaveta.Add(portal.Id);
                naGaveta.Add(par.Id);
                porNome.Add(portal.Nome);
                porNome.Add(par.Nome);

                // The edited portal always goes to the left; otherwise the smaller id does, so a
                // pair is shown the same way whichever of its portals came first in the list.
                var aEsquerda = par.Id == idDoPortal || (portal.Id != idDoPortal && par.Id.CompareTo(portal.Id) < 0);
                var origem = aEsquerda ? par : portal;
                var destino = aEsquerda ? portal : par;
                pares.Add(new Entrada
                {
                    A = origem,
                    B = destino,
                    Nome = NomeExibido(origem),
                    Este = origem.Id == idDoPortal || destino.Id == idDoPortal
                });
            }

            foreach (var portal in Portais.Lista)
            {
                if (naGaveta.Contains(portal.Id)) continue;

                // An unpaired portal sharing a name with a paired one is a leftover; the edited
                // portal is listed there but never among the available ones, since it cannot pair
                // with itself.
                if (porNome.Contains(portal.Nome))
                    repetidos.Add(new Entrada { A = portal, Nome = NomeExibido(portal), Este = portal.Id == idDoPortal });
                else if (portal.Id != idDoPortal)
                    disponiveis.Add(new Entrada { A = portal, Nome = NomeExibido(portal) });
            }

            disponiveis.Sort(Comparar);
            pares.Sort(Comparar);
            repetidos.Sort(Comparar);
        }

        /// <summary>
        ///     A ordem do nome ignora maiúsculas; só entre nomes que diferem apenas disso a ordinal desata o empate.
        /// </summary>
        private static int Comparar(Entrada x, Entrada y)
        {
            // Unnamed entries always sort after named ones.
            var semNome = x.Nome.Length == 0;
            var outroSemNome = y.Nome.Length == 0;
            if (semNome != outroSemNome) return semNome ? 1 : -1;

            var porNome = string.Compare(x.Nome, y.Nome, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
            // Ordinal order puts "ABC" before "abc" since 'A' is 65 and 'a' is 97; identical names
            // fall back to the id of A so the order is total.
            if (porNome == 0) porNome = string.CompareOrdinal(x.Nome, y.Nome);
            return porNome == 0 ? x.A.Id.CompareTo(y.A.Id) : porNome;
        }

        /// <summary>
        /// Runs the name through the game's user-content filter with the author's platform id (None
        /// when it does not parse), then through PinosDePortal.NomeLimpo.
        /// </summary>
        private static string NomeExibido(Portais.Portal portal)
        {
            var autor = Splatform.PlatformUserID.TryParse(portal.Autor, out var lido)
                            ? lido
                            : Splatform.PlatformUserID.None;
            return PinosDePortal.NomeLimpo(
                CensorShittyWords.FilterUGC(portal.Nome, UGCType.Pin, autor));
        }

        /// <summary>
        /// Draws a title with its entry count and a divider 3 px above the title's bottom edge,
        /// then one row per entry; returns the Y just below the last row.
        /// </summary>
        private static float Secao(string token, List<Entrada> entradas, float y, float fimDaLinha,
                                   Action<RectTransform, Entrada, float> preencher, bool clicavel)
        {
            Interface.Texto(conteudo, $"{Localization.instance.Localize(token)} ({entradas.Count})",
                            RecuoDoTitulo, y, fimDaLinha - EspacoDaBarra - RecuoDoTitulo, AlturaDoTitulo, TamanhoDoTitulo,
                            CorDoTitulo, true);
            Interface.Imagem("Divisoria", conteudo, RecuoDoTitulo, y + AlturaDoTitulo - 3f,
                             fimDaLinha - EspacoDaBarra - RecuoDoTitulo, 2f, null, CorDaDivisoria);
            y += AlturaDoTitulo;

            for (var i = 0; i < entradas.Count; i++)
            {
                var linha = CriarLinha(entradas[i], y, fimDaLinha, i, clicavel);
                preencher(linha, entradas[i], fimDaLinha - MargemDaLinha);
                y += AlturaDaLinha;
            }

            return y;
        }

        /// <summary>
        /// Rows are AlturaDaLinha-1 tall, leaving a 1 px gap; odd indices get the faint alternate
        /// background.
        /// </summary>
        private static RectTransform CriarLinha(Entrada entrada, float y, float fimDaLinha, int indice,
                                                bool clicavel)
        {
            var linha = Interface.Retangulo("Linha", conteudo, MargemDaLinha, y, fimDaLinha - MargemDaLinha, AlturaDaLinha - 1f);

            var fundo = linha.gameObject.AddComponent<Image>();
            var evento = linha.gameObject.AddComponent<LinhaDaGaveta>();
            evento.Fundo = fundo;
            evento.Normal = indice % 2 == 1 ? CorDaLinhaAlternada : Interface.SemDestaque;
            fundo.color = evento.Normal;
            // Each closure captures its own entry, so hover and click act on the right row after
            // any number of rows are made.
            evento.AoEntrar = () => MostrarMapas(entrada);
            evento.AoSair = () => SairDaLinha(entrada);
            if (clicavel) evento.AoClicar = () => Escolher(entrada.A);

            return linha;
        }

        private static void PreencherDisponivel(RectTransform linha, Entrada entrada, float largura)
        {
            Icone(linha, XDoIcone, IconeDe(entrada.A));
            Nome(linha, entrada, largura - XDoNome - EspacoDoPainel, Interface.CorDoTexto);
        }

        private static void PreencherPar(RectTransform linha, Entrada entrada, float largura)
        {
            // Name is cut at 282-34-8 = 240 px so it stops before the icon column at XDoPar.
            Nome(linha, entrada, XDoPar - XDoNome - 2f * EspacoDaBarra, CorDaConsulta);
            Icone(linha, XDoPar, IconeDe(entrada.A));
            Interface.Texto(linha, "–", XDoPar + LadoDoIcone, 0f, EspacoDoTraco, AlturaDaLinha - 1f, TamanhoDoNome, CorDaConsulta, true)
                   .alignment = TextAnchor.MiddleCenter;
            // Second icon sits after the dash: 282+18+24 = 324; a "this" note follows at 324+18+10
            // = 352.
            var x = XDoPar + LadoDoIcone + EspacoDoTraco;
            Icone(linha, x, IconeDe(entrada.B));
            if (entrada.Este)
                Nota(linha, "$vc_portal_this", x + LadoDoIcone + LarguraDaBarra, largura, CorDoEste);
        }

        private static void PreencherSobra(RectTransform linha, Entrada entrada, float largura)
        {
            Nome(linha, entrada, XDoPar - XDoNome - 2f * EspacoDaBarra, CorDaSobra);
            Icone(linha, XDoPar, IconeDe(entrada.A));
            // Leftover note starts at 282+18+10 = 310, and the "this" note follows 8 px after the
            // leftover note's fitted width.
            var x = XDoPar + LadoDoIcone + LarguraDaBarra;
            x += Nota(linha, "$vc_portal_leftover", x, largura, CorDaSobra) + 8f;
            if (entrada.Este)
                Nota(linha, "$vc_portal_this", x, largura, CorDoEste);
        }

        private static void Nome(RectTransform linha, Entrada entrada, float largura, Color cor)
        {
            // Unnamed portals show a localized placeholder in italic hint colour instead of an
            // empty label.
            var semNome = entrada.Nome.Length == 0;
            var texto = Interface.Texto(linha,
                                        semNome ? Localization.instance.Localize("$vc_portal_noname") : entrada.Nome,
                                        XDoNome, 0f, largura, AlturaDaLinha - 1f, TamanhoDoNome, semNome ? CorDaDica : cor,
                                        !semNome);
            if (semNome) texto.fontStyle = FontStyle.Italic;
        }

        /// <summary>
        /// Places an italic note from x to the limit (zero width if x is already past it) and
        /// returns the width actually used.
        /// </summary>
        private static float Nota(RectTransform linha, string token, float x, float limite, Color cor)
        {
            var disponivel = Mathf.Max(0f, limite - x);
            var texto = Interface.Texto(linha, Localization.instance.Localize(token), x, 0f, disponivel,
                                        AlturaDaLinha - 1f, TamanhoDaNota, cor, false);
            texto.fontStyle = FontStyle.Italic;
            return Encaixar(texto, disponivel);
        }

        /// <summary>
        /// No icon is drawn when no sprite is found.
        /// </summary>
        private static void Icone(RectTransform linha, float x, Sprite sprite)
        {
            if (sprite != null)
                Interface.Imagem("Icone", linha, x, (AlturaDaLinha - 1f - LadoDoIcone) / 2f, LadoDoIcone, sprite);
        }

        /// <summary>
        /// Keeps the text at its natural width when it fits; otherwise clamps to the maximum and
        /// turns on best fit so the font shrinks into it.
        /// </summary>
        private static float Encaixar(Text texto, float maximo)
        {
            var largura = Preferida(texto);
            if (largura > maximo)
            {
                largura = maximo;
                texto.resizeTextForBestFit = true;
            }

            texto.rectTransform.sizeDelta = new Vector2(largura, texto.rectTransform.sizeDelta.y);
            return largura;
        }

        /// <summary>
        /// Best fit is turned off before measuring so a flag left on by an earlier Encaixar on the
        /// same reused Text does not linger into the new layout.
        /// </summary>
        private static float Preferida(Text texto)
        {
            texto.resizeTextForBestFit = false;
            return Mathf.Ceil(texto.preferredWidth);
        }

        /// <summary>
        /// Builds a scrollbar of the given height beside the viewport; BottomToTop matches the
        /// ScrollRect's vertical position, and navigation off keeps gamepad or keyboard focus from
        /// landing on it.
        /// </summary>
        private static UnityEngine.UI.Scrollbar CriarBarra(float x, float altura)
        {
            var barra = Interface.Retangulo("Barra", lista, x, Topo, LarguraDaBarra, altura);
            barra.gameObject.AddComponent<Image>().color = CorDaBarra;

            var area = Esticado("Area", barra);
            var cabo = Esticado("Alca", area).gameObject.AddComponent<Image>();

            var scrollbar = barra.gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
            scrollbar.handleRect = cabo.rectTransform;
            scrollbar.targetGraphic = cabo;
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            scrollbar.transition = Selectable.Transition.ColorTint;
            scrollbar.colors = GUIManager.Instance.ValheimScrollbarHandleColorBlock;
            return scrollbar;
        }

        private static RectTransform Esticado(string nome, Transform pai)
        {
            var rect = Interface.Retangulo(nome, pai, 0f, 0f, 0f, 0f);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Wheel sensitivity is 58 px per notch, scaled by how many ticks the current input module
        /// reports per unit of scroll; when there is no module or the value is zero or infinite,
        /// one tick is assumed.
        /// </summary>
        private static float Sensibilidade()
        {
            var module = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
            var ticks = module != null
                            ? Mathf.Abs(module.ConvertPointerEventScrollDeltaToTicks(Vector2.up).y)
                            : 0f;
            return PixelsPorClique * (ticks > 0f && !float.IsInfinity(ticks) ? ticks : 1f);
        }

        /// <summary>
        /// Writes the portal's stored name, not the filtered display name, into the field and
        /// submits through the panel's own OnEnter, but only while that panel is still the open
        /// one.
        /// </summary>
        private static void Escolher(Portais.Portal portal)
        {
            var janela = janelaDoJogo;
            if (janela == null || janela != TextInput.instance || !janela.m_panel.activeSelf) return;

            janela.m_inputField.text = portal.Nome;
            janela.OnEnter();
        }

        /// <summary>
        /// Per-frame work for the drawer; ignored for any other object.
        /// </summary>
        internal static void AcompanharEntrada(GameObject objeto)
        {
            if (objeto != gaveta) return;
            RolarComOControle();
            DevolverOFoco();
        }

        /// <summary>
        /// Scrolls with the right stick only while a gamepad is the sole input, the list can scroll
        /// and the stick is past the dead zone.
        /// </summary>
        private static void RolarComOControle()
        {
            if (conteudo == null || rolagemMaxima <= 0f || !ZInput.IsExclusiveGamepadActive()) return;

            var stick = ZInput.GetJoyRightStickY();
            if (Mathf.Abs(stick) < ZonaMortaDoAnalogico) return;

            // At full deflection this moves 12*29 = 348 px per second, using unscaled time so it
            // still moves when game time is stopped.
            var y = conteudo.anchoredPosition.y + stick * LinhasPorSegundoNoControle * AlturaDaLinha * Time.unscaledDeltaTime;
            conteudo.anchoredPosition = new Vector2(0f, Mathf.Clamp(y, 0f, rolagemMaxima));
        }

        /// <summary>
        /// After a click that started inside the drawer, re-activates the panel's input field so
        /// typing can continue without clicking back into it.
        /// </summary>
        private static void DevolverOFoco()
        {
            if (ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1) || ZInput.GetMouseButtonDown(2))
                apertouNaGaveta = PonteiroNaGaveta();

            // Acts on the release only when the matching press began over the drawer.
            if (!apertouNaGaveta || !(ZInput.GetMouseButtonUp(0) || ZInput.GetMouseButtonUp(1) || ZInput.GetMouseButtonUp(2)))
                return;

            apertouNaGaveta = false;

            var janela = janelaDoJogo;
            // Skipped for gamepad use, a replaced or closed panel, a field that is missing,
            // inactive or not interactable, and whenever the EventSystem already has something
            // selected.
            if (ZInput.IsGamepadActive() || janela == null || janela != TextInput.instance || !janela.m_panel.activeSelf ||
                janela.m_inputField == null || EventSystem.current == null ||
                EventSystem.current.currentSelectedGameObject != null ||
                janela.m_inputField.textComponent == null || janela.m_inputField.textComponent.font == null ||
                !janela.m_inputField.IsActive() || !janela.m_inputField.IsInteractable())
                return;

            janela.m_inputField.ToggleEventSystemNavigation(false);
            janela.m_inputField.ActivateInputField();
        }

        /// <summary>
        /// Makes the two preview frames (A on the left, B on the right); without the small minimap
        /// image and its material none are made and quadros stays null, which hover code then
        /// skips.
        /// </summary>
        private static void CriarQuadros()
        {
            var mapa = Minimap.instance;
            if (mapa == null || mapa.m_mapImageSmall == null || mapa.m_mapImageSmall.material == null) return;

            quadros = new Quadro[2];
            for (var i = 0; i < quadros.Length; i++)
            {
                quadros[i] = new Quadro();
                MontarQuadro(quadros[i], i, mapa);
            }
        }

        private static void MontarQuadro(Quadro quadro, int indice, Minimap mapa)
        {
            // With a 300 px map the panel is 300+24 = 324 wide and 50+300+14 = 364 tall.
            var larguraDoPainel = ladoDoMapa + 2f * BordaDaMoldura;
            var alturaDoPainel = TopoDaMoldura + ladoDoMapa + BaseDaMoldura;

            // Anchored at the drawer's top-right corner with a top-left pivot, so frames open to
            // the right of the drawer; the second starts at 8+324+6 = 338.
            var quina = new Vector2(1f, 1f);
            var painel = GUIManager.Instance.CreateWoodpanel(gaveta.transform, quina, quina,
                                                             Vector2.zero, larguraDoPainel, alturaDoPainel);
            quadro.Raiz = painel;
            painel.name = "SharedMap_MapaDoPortal" + indice;

            var imagemDoPainel = painel.GetComponent<Image>();
            imagemDoPainel.raycastTarget = false;

            var rect = (RectTransform)painel.transform;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(EspacoDosMapas + indice * (larguraDoPainel + EntreMapas), 0f);

            var recuo = BordaDaMoldura + LadoDoIcone + EspacoDosMapas;
            quadro.Icone = Interface.Imagem("Icone", rect, BordaDaMoldura, MargemDaTela, LadoDoIcone);
            quadro.Nome = Interface.Texto(rect, "", recuo, LarguraDaBarra, 0f, AlturaDoTitulo, TamanhoDoTitulo,
                                          Interface.CorDoTexto, true);
            quadro.Tipo = Interface.Texto(rect, "", recuo, LarguraDaBarra, 0f, AlturaDoTitulo, TamanhoDoTipo, CorDaConsulta,
                                          false);

            Interface.Imagem("Borda", rect, BordaDaMoldura - 2f, TopoDaMoldura - 2f,
                             ladoDoMapa + 4f, ladoDoMapa + 4f, null, CorDaBordaDoMapa);

            quadro.Mapa = Interface.Retangulo("Mapa", rect, BordaDaMoldura, TopoDaMoldura, ladoDoMapa, ladoDoMapa)
                                   .gameObject.AddComponent<RawImage>();
            quadro.Mapa.raycastTarget = false;

            // A private material copy, so setting zoom and centre per preview leaves the minimap's
            // own material untouched.
            quadro.Material = new Material(mapa.m_mapImageSmall.material) { name = "SharedMap_MapaDoPortal" };
            quadro.Mapa.material = quadro.Material;
            quadro.Mapa.texture = mapa.m_mapImageSmall.texture;

            // Pin is centred on the map, which is also where Mostrar centres the portal; for 300
            // px its left is 12+150-18 = 144.
            var metadeDoMapa = Mathf.Floor(ladoDoMapa / 2f);
            quadro.Pino = Interface.Imagem("Pino", rect, BordaDaMoldura + metadeDoMapa - LadoDoPino / 2f,
                                           TopoDaMoldura + metadeDoMapa - LadoDoPino / 2f, LadoDoPino);
            quadro.Rotulo = Interface.Texto(rect, "", BordaDaMoldura, TopoDaMoldura + metadeDoMapa + LadoDoPino / 2f + 1f,
                                            ladoDoMapa, RecuoDoTitulo, TamanhoDoRotulo, Color.white, true);
            quadro.Rotulo.alignment = TextAnchor.MiddleCenter;
            quadro.Rotulo.gameObject.AddComponent<Outline>().effectColor = CorDoContorno;

            // Frames start hidden and appear only while a row is hovered.
            painel.SetActive(false);
        }

        /// <summary>
        /// The hovered entry is recorded even without frames so SairDaLinha can still match it.
        /// </summary>
        private static void MostrarMapas(Entrada entrada)
        {
            sobOMouse = entrada;
            if (quadros == null) return;

            Mostrar(quadros[0], entrada.A, entrada.Nome);
            // Single-portal rows hide the second frame left over from a previous paired row.
            if (entrada.B != null)
                Mostrar(quadros[1], entrada.B, NomeExibido(entrada.B));
            else
                quadros[1].Raiz.SetActive(false);
        }

        private static void SairDaLinha(Entrada entrada)
        {
            if (ReferenceEquals(sobOMouse, entrada))
                EsconderMapas();
        }

        private static void EsconderMapas()
        {
            sobOMouse = null;
            if (quadros == null) return;
            foreach (var quadro in quadros)
                if (quadro?.Raiz != null) quadro.Raiz.SetActive(false);
        }

        /// <summary>
        /// Refills one frame for a portal: icon and pin, name and piece type side by side in the
        /// title, then a map crop centred on the portal.
        /// </summary>
        private static void Mostrar(Quadro quadro, Portais.Portal portal, string nome)
        {
            var mapa = Minimap.instance;
            if (mapa == null || quadro.Material == null)
            {
                quadro.Raiz.SetActive(false);
                return;
            }

            var icone = IconeDe(portal);
            quadro.Icone.sprite = icone;
            quadro.Icone.enabled = icone != null;
            quadro.Pino.sprite = icone;
            quadro.Pino.enabled = icone != null;

            var semNome = nome.Length == 0;
            var texto = semNome ? Localization.instance.Localize("$vc_portal_noname") : nome;
            quadro.Nome.text = texto;
            quadro.Nome.font = semNome ? GUIManager.Instance.AveriaSerif : GUIManager.Instance.AveriaSerifBold;
            quadro.Nome.fontStyle = semNome ? FontStyle.Italic : FontStyle.Normal;
            quadro.Nome.color = semNome ? CorDaDica : Interface.CorDoTexto;
            quadro.Tipo.text = "· " + Localization.instance.Localize(TipoDe(portal));

            var recuo = BordaDaMoldura + LadoDoIcone + EspacoDosMapas;
            var espaco = ladoDoMapa + BordaDaMoldura - recuo;
            var larguraDoNome = Preferida(quadro.Nome);
            var larguraDoTipo = Preferida(quadro.Tipo);
            // When name, gap and type overflow the title width, the name keeps at least half; with
            // 274 px, name 250 and type 60 become 206 and 60, while name 250 and type 200 become
            // 137 and 129.
            if (larguraDoNome + EspacoDosMapas + larguraDoTipo > espaco)
            {
                larguraDoNome = Mathf.Min(larguraDoNome, Mathf.Max(espaco / 2f, espaco - EspacoDosMapas - larguraDoTipo));
                larguraDoTipo = espaco - EspacoDosMapas - larguraDoNome;
            }

            larguraDoNome = Encaixar(quadro.Nome, larguraDoNome);
            Encaixar(quadro.Tipo, larguraDoTipo);
            var rectDoTipo = quadro.Tipo.rectTransform;
            // The type label is moved to follow the name's fitted width.
            rectDoTipo.anchoredPosition = new Vector2(recuo + larguraDoNome + EspacoDosMapas, rectDoTipo.anchoredPosition.y);

            quadro.Rotulo.text = texto;
            quadro.Rotulo.fontStyle = semNome ? FontStyle.Italic : FontStyle.Normal;

            // Fraction of the map texture covering 1000 m; with a 2048 texture at 12 m per pixel
            // that is 1000/24576 ≈ 0.041.
            var lado = MetrosDoRecorte / (mapa.m_textureSize * mapa.m_pixelSize);
            mapa.WorldToMapPoint(portal.Pos, out var uvX, out var uvY);
            // Crop square of that size centred on the portal's map UV, so the portal falls on the
            // centred pin.
            quadro.Mapa.uvRect = new Rect(uvX - lado / 2f, uvY - lado / 2f, lado, lado);
            quadro.Material.SetFloat(Zoom, lado);
            quadro.Material.SetFloat(TamanhoDoPixel, 200f / lado);
            quadro.Material.SetVector(CentroDoMapa, portal.Pos);
            quadro.Material.SetFloat(DadosCompartilhados, mapa.m_sharedMapDataFade);
            quadro.Raiz.SetActive(true);
        }

        /// <summary>
        /// Falls back to the minimap's Icon4 sprite when the prefab has no portal icon; can still
        /// be null without a minimap.
        /// </summary>
        private static Sprite IconeDe(Portais.Portal portal)
        {
            var icone = Icones.DePortal(portal.Prefab);
            if (icone == null && Minimap.instance != null) icone = Minimap.instance.GetSprite(Minimap.PinType.Icon4);
            return icone;
        }

        /// <summary>
        /// Uses the portal prefab's piece name when it has one, otherwise the generic portal token.
        /// </summary>
        private static string TipoDe(Portais.Portal portal)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(portal.Prefab) : null;
            var peca = prefab != null ? prefab.GetComponent<Piece>() : null;
            return peca != null && !string.IsNullOrEmpty(peca.m_name) ? peca.m_name : "$piece_portal";
        }

        /// <summary>
        /// Screen-space hit test on the drawer rectangle only, with no camera; the preview frames
        /// beside it do not count.
        /// </summary>
        private static bool PonteiroNaGaveta()
        {
            return gaveta != null && gaveta.activeInHierarchy &&
                   RectTransformUtility.RectangleContainsScreenPoint((RectTransform)gaveta.transform,
                                                                     ZInput.pointerPosition, null);
        }
    }
}
