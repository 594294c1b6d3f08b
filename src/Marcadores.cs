using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo
{
    /// <summary>
    /// Controla os pontos guardados e os seus marcadores no mapa e no minimapa.
    /// </summary>
    internal static class Marcadores
    {
        internal const float TamanhoNoMapa = 36f;
        private  const float TamanhoNoMinimapa = 18f;
        internal const float AlfaExcluido = 0.10f;
        private const float FolgaDoClique = 6f;

        /// <summary>
        /// Ponto do mapa com o mouse sobre ele ou null.
        /// </summary>
        internal static Ponto SobOCursor()
        {
            Minimap mapa = Minimap.instance;
            // Only the large map can be picked from. On the minimap this always returns null.
            if (mapa == null || mapa.m_mode != Minimap.MapMode.Large)
            {
                return null;
            }

            Vector2 mouse = ZInput.pointerPosition;
            // The pick radius follows the pin root's scale: 24 at scale 1, 36 at scale 1.5.
            float raio = 24f * mapa.m_pinRootLarge.lossyScale.x;
            Ponto achado = null;
            foreach (Ponto p in Pontos.Values)
            {
                RectTransform rect = p.Pino?.m_uiElement;
                // Points without a pin, or with an inactive one, cannot be picked.
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    continue;
                }
                float distancia = Vector2.Distance(
                    RectTransformUtility.WorldToScreenPoint(null, rect.position), mouse);
                // Shrinking the radius to each hit keeps the nearest pin. On a tie the first one
                // found stays.
                if (distancia < raio)
                {
                    raio = distancia;
                    achado = p;
                }
            }
            return achado;
        }
        internal static readonly Dictionary<int, Ponto> Pontos = new Dictionary<int, Ponto>();

        internal sealed class Ponto
        {
            internal int Id;
            internal Tipo Tipo;
            internal Vector3 Pos;
            internal Minimap.PinData Pino;
            internal bool ComX;        // opcional: riscado significa que nao vale a pena buscar mais
            internal bool Excluido;    // o icone fica claro
            /// <summary>Classe dos habitantes do ponto, para o filtro de classes.</summary>
            internal Classe Classe;
        }

        /// <summary>
        /// Aplica nos pontos a escolha que o jogador fez no filtro, dentro do jogo, sem precisar sair, deslogar
        /// ou mexer no cfg.
        /// </summary>
        internal static void LigarFiltro()
        {
            // The current values are read before subscribing. Each call adds another set of
            // handlers, so calling it twice would apply every change twice.
            Ler(Plugin.TiposOcultos, Filtrados);
            LerClasses();
            Ler(Plugin.GruposOcultos, GruposDesligados);
            Ler(Plugin.TiposDestacados, Destacados);

            Plugin.TiposOcultos.SettingChanged += (_, __) => { Ler(Plugin.TiposOcultos, Filtrados); AplicarFiltro(); };
            Plugin.ClassesOcultas.SettingChanged += (_, __) => { LerClasses(); AplicarFiltro(); };
            Plugin.GruposOcultos.SettingChanged += (_, __) => { Ler(Plugin.GruposOcultos, GruposDesligados); AplicarFiltro(); };
            // Stars do not hide pins, so only the subscribers are told and no pins change.
            Plugin.TiposDestacados.SettingChanged += (_, __) => { Ler(Plugin.TiposDestacados, Destacados); Avisar(); };
        }

        private static readonly HashSet<string> Filtrados = new HashSet<string>();
        private static readonly Classe[] ClassesDoFiltro = { Classe.Inimigos, Classe.Neutros, Classe.Vazio };
        private static readonly HashSet<Classe> ClassesFiltradas = new HashSet<Classe>();
        private static readonly HashSet<string> GruposDesligados = new HashSet<string>();
        private static readonly HashSet<string> Destacados = new HashSet<string>();

        /// <summary>
        /// Avisa que algum filtro ou destaque mudou.
        /// </summary>
        internal static event Action FiltroMudou;

        private static void Ler(BepInEx.Configuration.ConfigEntry<string> configuracao,
                                HashSet<string> destino)
        {
            // The value is split on commas, then trimmed, and blanks are skipped: " a, ,b" gives
            // {a, b}. An empty setting gives an empty set.
            destino.Clear();
            foreach (string id in configuracao.Value.Split(','))
            {
                if (id.Trim().Length > 0)
                {
                    destino.Add(id.Trim());
                }
            }
        }

        private static void LerClasses()
        {
            ClassesFiltradas.Clear();
            foreach (string nome in Plugin.ClassesOcultas.Value.Split(','))
            {
                foreach (Classe classe in ClassesDoFiltro)
                {
                    // Names are matched against the lower-case enum names, ignoring case. Unknown
                    // names are dropped, and only the classes in ClassesDoFiltro can be hidden.
                    if (string.Equals(nome.Trim(), NomeDaClasse(classe),
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        ClassesFiltradas.Add(classe);
                    }
                }
            }
        }

        private static string NomeDaClasse(Classe classe)
        {
            return classe.ToString().ToLowerInvariant();
        }

        private static void AplicarFiltro()
        {
            foreach (Ponto p in Pontos.Values)
            {
                // PorPino and TirarPino do nothing when the pin is already in the wanted state.
                if (Oculto(p.Tipo, p.Classe))
                {
                    TirarPino(p);
                }
                else
                {
                    PorPino(p);
                }
            }
            Avisar();
        }

        private static void Avisar()
        {
            // Grouping is marked dirty before the subscribers run.
            Agrupamento.Sujo();
            if (FiltroMudou != null)
            {
                // Each subscriber runs on its own, so one that throws is logged and the rest still
                // run.
                foreach (Delegate aviso in FiltroMudou.GetInvocationList())
                {
                    try
                    {
                        ((Action)aviso)();
                    }
                    catch (Exception excecao)
                    {
                        Plugin.Log.LogError("Erro ao aplicar o filtro do mapa: " + excecao);
                    }
                }
            }
        }

        /// <summary>
        /// Se o tipo esta desligado no painel do mapa.
        /// </summary>
        internal static bool Filtrado(Tipo tipo)
        {
            return Filtrados.Contains(tipo.Id);
        }

        /// <summary>
        /// Se a classe de habitantes esta oculta no painel do mapa.
        /// </summary>
        internal static bool ClasseFiltrada(Classe classe)
        {
            return ClassesFiltradas.Contains(classe);
        }

        /// <summary>
        /// Se o grupo todo esta desligado, quem mostra pontos ou desenha no mapa respeita isso e nao conta os
        /// tipos do grupo nas somas.
        /// </summary>
        internal static bool GrupoDesligado(GrupoDaBarra grupo)
        {
            return GruposDesligados.Contains(grupo.Id);
        }

        /// <summary>
        /// Se o tipo entra no filtro da estrela.
        /// </summary>
        internal static bool Destacado(Tipo tipo)
        {
            return Destacados.Contains(tipo.Id);
        }

        /// <summary>
        /// Se alguma coisa manda este ponto sumir do mapa. A cor do grupo e o desenho do mapa respeitam
        /// tanto o grupo inteiro desligado quanto o tipo sozinho desligado.
        /// </summary>
        internal static bool Escondido(Tipo tipo)
        {
            return Filtrado(tipo) || GrupoDesligado(GruposDaBarra.De(tipo));
        }

        /// <summary>
        /// Se o ponto some do mapa, pelo tipo, pelo grupo ou pela classe dos habitantes.
        /// </summary>
        internal static bool Oculto(Tipo tipo, Classe classe)
        {
            // && binds before ||. The class only hides points of a group with inhabitants and with
            // a class other than Nenhuma, while type and group hide regardless.
            return Escondido(tipo)
                || GruposDaBarra.De(tipo).Habitantes && classe != Classe.Nenhuma && ClassesFiltradas.Contains(classe);
        }

        /// <summary>
        /// Liga ou desliga de uma vez os grupos escolhidos, na lista de grupos ocultos.
        /// </summary>
        internal static void FiltrarGrupos(IEnumerable<GrupoDaBarra> grupos, bool visiveis)
        {
            // This works on a copy and only writes the setting. The live set changes when the
            // SettingChanged handler reads the setting back.
            HashSet<string> novos = new HashSet<string>(GruposDesligados);
            foreach (GrupoDaBarra grupo in grupos)
            {
                if (visiveis)
                {
                    novos.Remove(grupo.Id);
                }
                else
                {
                    novos.Add(grupo.Id);
                }
            }
            Plugin.GruposOcultos.Value = string.Join(",", GruposDaBarra.Todos.Where(g => novos.Contains(g.Id)).Select(g => g.Id));
        }

        /// <summary>
        /// Marca ou desmarca o tipo como destacado.
        /// </summary>
        internal static void Destacar(Tipo tipo, bool destacar)
        {
            HashSet<string> novos = new HashSet<string>(Destacados);
            if (destacar)
            {
                novos.Add(tipo.Id);
            }
            else
            {
                novos.Remove(tipo.Id);
            }
            // Types are saved in catalogue order, and ids not in Catalogo.Lista are dropped.
            Plugin.TiposDestacados.Value = string.Join(",", Catalogo.Lista.Where(t => novos.Contains(t.Id)).Select(t => t.Id));
        }

        /// <summary>
        /// Liga ou desliga de uma vez os tipos escolhidos, do filtro lateral.
        /// </summary>
        internal static void Filtrar(IEnumerable<Tipo> tipos, bool visiveis)
        {
            HashSet<string> novos = new HashSet<string>(Filtrados);
            foreach (Tipo tipo in tipos)
            {
                if (visiveis)
                {
                    novos.Remove(tipo.Id);
                }
                else
                {
                    novos.Add(tipo.Id);
                }
            }
            Plugin.TiposOcultos.Value = string.Join(",",
                Catalogo.Lista.Where(tipo => novos.Contains(tipo.Id)).Select(tipo => tipo.Id));
        }

        /// <summary>
        /// Liga ou desliga de uma vez as classes do filtro.
        /// </summary>
        internal static void FiltrarClasses(IEnumerable<Classe> classes, bool visiveis)
        {
            HashSet<Classe> novos = new HashSet<Classe>(ClassesFiltradas);
            foreach (Classe classe in classes)
            {
                if (visiveis)
                {
                    novos.Remove(classe);
                }
                else
                {
                    novos.Add(classe);
                }
            }
            Plugin.ClassesOcultas.Value = string.Join(",",
                ClassesDoFiltro.Where(novos.Contains).Select(NomeDaClasse));
        }

        /// <summary>
        /// Coloca o pino do ponto no mapa e no minimapa, ou nao coloca nada se estiver oculto.
        /// </summary>
        private static void PorPino(Ponto ponto)
        {
            // A point gets only one pin. Without a map, or while hidden, the point waits in Pontos
            // for a later AplicarFiltro.
            if (ponto.Pino == null && Minimap.instance != null && !Oculto(ponto.Tipo, ponto.Classe))
            {
                // The pin uses PinType.None with save false. Its checked flag shows the X.
                ponto.Pino = Minimap.instance.AddPin(ponto.Pos, Minimap.PinType.None, ponto.Tipo.Rotulo,
                                                     false, ponto.ComX);
                // Cada tipo recebe o icone proprio de Icones.cs, e na falta dele um icone do jogo.
                ponto.Pino.m_icon = Icones.Obter(ponto.Tipo) ?? Minimap.instance.GetSprite(Minimap.PinType.Icon3);
                Agrupamento.Sujo();
            }
        }

        private static void TirarPino(Ponto ponto)
        {
            if (ponto.Pino != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(ponto.Pino);
                Agrupamento.Sujo();
            }
            // Pino is cleared even without a map, so PorPino can place the pin again later.
            ponto.Pino = null;
        }

        /// <summary>
        /// Limpa todos os marcadores do mapa e da memoria.
        /// </summary>
        internal static void Limpar()
        {
            foreach (Ponto ponto in Pontos.Values)
            {
                TirarPino(ponto);
            }
            Pontos.Clear();
        }

        /// <summary>
        /// Cria o marcador do ponto na memoria e, se for de um tipo visivel, tambem no mapa.
        /// </summary>
        internal static void Adicionar(int id, string tipoId, Vector3 posicao, bool comX = false, bool excluido = false, Classe classe = Classe.Nenhuma)
        {
            Tipo tipo;
            // A repeated id, or a type not in the catalogue, is ignored without error.
            if (Pontos.ContainsKey(id) || !Catalogo.PorId.TryGetValue(tipoId, out tipo))
            {
                return;
            }
            Ponto ponto = new Ponto { Id = id, Tipo = tipo, Pos = posicao, ComX = comX, Excluido = excluido, Classe = classe };
            // The point is stored even when hidden, so turning the filter off later brings its pin
            // back.
            Pontos[id] = ponto;
            PorPino(ponto);
        }

        internal static void Remover(int id)
        {
            Ponto ponto;
            if (!Pontos.TryGetValue(id, out ponto))
            {
                return;
            }
            Pontos.Remove(id);
            TirarPino(ponto);
        }

        /// <summary>
        /// Marca ou desmarca o X opcional de um marcador ja existente.
        /// </summary>
        internal static void MudarX(int id, bool comX)
        {
            Ponto ponto;
            if (Pontos.TryGetValue(id, out ponto))
            {
                ponto.ComX = comX;
                if (ponto.Pino != null)
                {
                    ponto.Pino.m_checked = comX;
                }
                Redesenhar();
            }
        }

        /// <summary>
        /// Marca ou desmarca o ponto como excluido, deixando o icone claro.
        /// </summary>
        internal static void MudarExclusao(int id, bool excluido)
        {
            Ponto ponto;
            if (Pontos.TryGetValue(id, out ponto))
            {
                ponto.Excluido = excluido;
                // Only the flag changes here. The fade is applied in the UpdatePins postfix.
                Redesenhar();
            }
        }

        private static void Redesenhar()
        {
            if (Minimap.instance != null)
            {
                // Asks the game to refresh its pins.
                Minimap.instance.m_pinUpdateRequired = true;
            }
        }

        /// <summary>
        /// Resumo das contagens dos pontos e dos filtros.
        /// </summary>
        internal static string Resumo()
        {
            int riscados = Pontos.Values.Count(p => p.ComX);
            int excluidos = Pontos.Values.Count(p => p.Excluido);
            // This counts points, while the other filter figures count ids in the settings.
            int ocultos = Pontos.Values.Count(p => Oculto(p.Tipo, p.Classe));
            return "Crossed off: " + riscados + ". Hidden for you: " + excluidos
                 + ". Hidden types: " + Filtrados.Count + ". "
                 + "Hidden inhabitant classes: " + ClassesFiltradas.Count
                 + ". Groups off: " + GruposDesligados.Count
                 + ". Starred types: " + Destacados.Count + ". "
                 + "Points hidden by the filters: " + ocultos + ".";
        }

        /// <summary>
        /// Se ja existe um ponto do mesmo tipo dentro do raio do tipo.
        /// </summary>
        internal static bool Conhecido(Tipo tipo, Vector3 posicao)
        {
            foreach (Ponto ponto in Pontos.Values)
            {
                // Height is ignored, and a point exactly at Raio away does not count as known.
                if (ponto.Tipo == tipo && Utils.DistanceXZ(ponto.Pos, posicao) < tipo.Raio)
                {
                    return true;
                }
            }
            return false;
        }

        internal static float Tamanho(Minimap mapa)
        {
            return mapa.m_mode != Minimap.MapMode.Large ? TamanhoNoMinimapa : TamanhoNoMapa;
        }

        internal static bool MostrarNomes(Minimap mapa)
        {
            return mapa.m_mode == Minimap.MapMode.Large || Plugin.NomesNoMinimapa.Value;
        }

        /// <summary>
        /// Ajusta o tamanho do pino e mostra ou esconde o nome, mexendo so no que estiver diferente.
        /// </summary>
        internal static void Ajustar(Minimap.PinData pino, float tamanho, bool mostrarNome)
        {
            // The half-unit tolerance means the pin is resized only when the map mode changes its
            // size, e.g. 36 to 18, not on every update.
            if (Mathf.Abs(pino.m_uiElement.rect.width - tamanho) > 0.5f)
            {
                pino.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tamanho);
                pino.m_uiElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, tamanho);
            }
            GameObject nome = pino.m_NamePinData?.PinNameGameObject;
            if (nome != null && nome.activeSelf != mostrarNome)
            {
                nome.SetActive(mostrarNome);
            }
        }

        /// <summary>
        /// Depois que o jogo atualiza os pinos, ajusta o tamanho e os nomes dos pontos conforme o modo do
        /// mapa e reaplica a opacidade.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class TamanhoENomes
        {
            private static void Postfix(Minimap __instance)
            {
                bool nomes = MostrarNomes(__instance);
                float tamanho = Tamanho(__instance);
                foreach (Ponto ponto in Pontos.Values)
                {
                    Minimap.PinData pino = ponto.Pino;
                    // Hidden points have no pin and are skipped.
                    if (pino?.m_uiElement == null)
                    {
                        continue;
                    }
                    Ajustar(pino, tamanho, nomes);
                    Opacidade(ponto);
                }
            }

            /// <summary>
            /// Esmaece o icone e o nome dos pontos excluidos e acerta a opacidade do checkmark.
            /// </summary>
            private static void Opacidade(Ponto p)
            {
                Minimap.PinData pino = p.Pino;
                // Only excluded points have their icon and name faded here. The checkmark alpha is
                // set either way.
                if (p.Excluido)
                {
                    pino.m_iconElement.color = new Color(1f, 1f, 1f, AlfaExcluido);
                    if (pino.m_NamePinData?.PinNameText != null)
                    {
                        pino.m_NamePinData.PinNameText.color = new Color(1f, 1f, 1f, AlfaExcluido);
                    }
                }
                Image marcado = pino.m_checked && pino.m_checkedElement != null
                                    ? pino.m_checkedElement.GetComponent<Image>() : null;
                if (marcado != null)
                {
                    Color cor = marcado.color;
                    // The checkmark goes back to full alpha once the point is no longer excluded.
                    cor.a = p.Excluido ? AlfaExcluido : 1f;
                    marcado.color = cor;
                }
            }
        }
    }
}
