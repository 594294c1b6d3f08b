/*
 * Decides when the local player has really discovered a catalogued place and reports it through
 * Rede.Achei, at most once per instance key per session. Atualizar runs at most every quarter
 * second. It first reports any crosshair-type object being aimed at, then refreshes the lists of
 * loaded spawners, beds and remains once a second. It then sends each location, spawner and
 * comfortable bed through Avaliar, which reports when the player enters the area, or after enough
 * look time with a large enough on-screen size. Every five seconds, marked bases near the player
 * are checked, and each one with no comfortable bed left is reported lost through Rede.Acabou.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cartografo
{
    // Marca os lugares que o jogador viu de fato. Ele precisa olhar de perto e por um tempo, e o objeto precisa ocupar
    // espaço bastante na tela. Entrar na área do lugar também conta.
    internal static class Detector
    {
        /// <summary>
        /// Avaliar adds this much to a key's look time on each pass that sees it, so with
        /// TempoOlhando at 1 a key reaches 0.25, 0.5, 0.75 and then 1.0 and is reported on the
        /// fourth consecutive pass.
        /// </summary>
        private const float Passo = 0.25f;                      // um segundo de olhar vale quatro passos
        /// <summary>
        /// Bases skips beds farther than this on the XZ plane; ConferirBases does not use it.
        /// </summary>
        private const float DistanciaDasCamas = 200f;
        private const float RaioDaCasa = 12f;                   // raio das peças que formam a silhueta da base

        /// <summary>
        /// Accumulated look time per instance key. At the end of each pass, keys missing from
        /// VistosAgora are removed, so the look must be continuous to count.
        /// </summary>
        private static readonly Dictionary<int, float> Olhando = new Dictionary<int, float>();
        /// <summary>
        /// Keys that passed the size test on the current pass.
        /// </summary>
        private static readonly HashSet<int> VistosAgora = new HashSet<int>();
        /// <summary>
        /// Scratch list that collects keys before removal, because a dictionary cannot be changed
        /// while its keys are enumerated.
        /// </summary>
        private static readonly List<int> Esquecer = new List<int>();

        /// <summary>
        /// Keys are Unity instance IDs; any key in here makes Mira, Avaliar and Bases return early
        /// until Reiniciar.
        /// </summary>
        private static readonly HashSet<int> Enviados = new HashSet<int>();     // já reportados nesta sessão
        private static readonly HashSet<int> BasesPerdidas = new HashSet<int>();// marcadas e depois caídas, já anotadas como tal
        /// <summary>
        /// Keyed by marker Id; an entry is dropped whenever the player is beyond 40 m or the area
        /// is not ready, which restarts the ten-second wait.
        /// </summary>
        private static readonly Dictionary<int, float> PertoDesde = new Dictionary<int, float>(); // quando o jogador chegou perto

        /// <summary>
        /// These three lists are rebuilt together by ListarObjetos once a second; destroyed views
        /// then read as null until the next rebuild.
        /// </summary>
        private static readonly List<(ZNetView view, Tipo tipo)> Spawns = new List<(ZNetView, Tipo)>();
        private static readonly List<ZNetView> CamasCarregadas = new List<ZNetView>();
        private static readonly List<(ZNetView view, int prefab)> RestosCarregados = new List<(ZNetView, int)>();

        /// <summary>
        /// Cached screen shape per key, with its root transform so entries whose object was
        /// destroyed can be pruned every 30 seconds.
        /// </summary>
        private static readonly Dictionary<int, (Geometria forma, Transform raiz)> Formas = new Dictionary<int, (Geometria, Transform)>();
        /// <summary>
        /// Last comfort read per bed key and the Time.time it was taken.
        /// </summary>
        private static readonly Dictionary<int, (float quando, int valor)> Confortos = new Dictionary<int, (float, int)>();

        private static readonly List<Vector3> PontosVistos = new List<Vector3>();   // onde cada ponto bateu na tela agora
        /// <summary>
        /// Scratch list for the piece query in the bed shape builder.
        /// </summary>
        private static readonly List<Piece> Pecas = new List<Piece>();

        /// <summary>
        /// The text of the last size and contrast measurement, overwritten by every Avaliar call
        /// that passes Visao.Testar and appended to the "seen" report.
        /// </summary>
        internal static string Ultima = "";

        /// <summary>
        /// Due times, in Time.time seconds, for the main pass, the list refresh (1 s), shape
        /// pruning (30 s) and the base check (5 s).
        /// </summary>
        private static float proximo;
        private static float proximaLista;
        private static float proximaLimpeza;
        private static float proximaConferencia;

        /// <summary>
        /// Drops the session's reports, lost bases, look times, caches and the remains known to
        /// Catalogo, so everything can be discovered again.
        /// </summary>
        internal static void Reiniciar()
        {
            Olhando.Clear();
            Enviados.Clear();
            BasesPerdidas.Clear();
            PertoDesde.Clear();
            Spawns.Clear();
            CamasCarregadas.Clear();
            RestosCarregados.Clear();
            Formas.Clear();
            Confortos.Clear();
            Catalogo.EsquecerRestos();
        }

        internal static void Atualizar()
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null || !Rede.Pronto || Time.time < proximo)
            {
                return;
            }
            // The timer only advances once the player and network are ready.
            proximo = Time.time + Passo;

            // Runs before the camera and menu checks below, so crosshair reports do not depend on
            // them.
            Mira(jogador);

            Camera camera = Utils.GetMainCamera();
            if (camera == null || MenuAberto() || jogador.IsDead() || jogador.IsTeleporting() || jogador.InCutscene() || Character.InInterior(jogador.transform.position))
            {
                // Any open menu, death, teleport, cutscene or indoor position resets all partial
                // look time to zero.
                Olhando.Clear();
                return;
            }

            if (Time.time >= proximaLista)
            {
                proximaLista = Time.time + 1f;
                ListarObjetos();
            }

            VistosAgora.Clear();

            Vector3 aqui = jogador.transform.position;
            foreach (Location local in Location.s_allLocations)
            {
                // Locations whose prefab name is not in the catalogue are ignored.
                if (local == null || !Catalogo.PorLocal.TryGetValue(Utils.GetPrefabName(local.gameObject), out Tipo tipoDoLocal))
                {
                    continue;
                }
                // Um local que depende de restos só conta enquanto algum deles segue vivo por perto.
                if (!TemResto(tipoDoLocal, local.transform.position))
                {
                    continue;
                }
                // A location counts as entered when IsInside holds with a zero margin, and its
                // shape comes from Visao.DeLocal.
                Avaliar(local.GetInstanceID(), tipoDoLocal, local.transform.position, local.transform, local.IsInside(aqui, 0f), camera, () => Visao.DeLocal(local));
            }

            foreach ((ZNetView view, Tipo tipo) in Spawns)
            {
                if (view == null)
                {
                    continue;
                }
                Vector3 onde = view.transform.position;
                // With no builder passed, Forma builds the shape from the transform once and keeps
                // it.
                Avaliar(view.GetInstanceID(), tipo, onde, view.transform, Utils.DistanceXZ(aqui, onde) <= Plugin.DistanciaDeSpawn.Value, camera);
            }

            Bases(aqui, camera);

            Esquecer.Clear();
            // Drops the look time of every key that did not pass the size test on this pass.
            foreach (int chave in Olhando.Keys)
            {
                if (!VistosAgora.Contains(chave))
                {
                    Esquecer.Add(chave);
                }
            }
            Esquecer.ForEach(chave => Olhando.Remove(chave));

            if (Time.time >= proximaLimpeza)
            {
                proximaLimpeza = Time.time + 30f;
                Esquecer.Clear();
                foreach (KeyValuePair<int, (Geometria forma, Transform raiz)> no in Formas)
                {
                    // A destroyed transform compares equal to null in Unity, which marks the shape
                    // as stale.
                    if (no.Value.raiz == null)
                    {
                        Esquecer.Add(no.Key);
                    }
                }
                Esquecer.ForEach(chave => Formas.Remove(chave));
            }

            if (Time.time >= proximaConferencia)
            {
                proximaConferencia = Time.time + 5f;
                ConferirBases(aqui);
            }
        }

        // Com uma dessas janelas na frente, nada é dado por visto.
        private static bool MenuAberto() =>
            InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible() ||
            TextInput.IsVisible() || Console.IsVisible() || Hud.IsPieceSelectionVisible() ||
            (Chat.instance != null && Chat.instance.HasFocus());

        // O que o jogador mira é reportado na hora.
        private static void Mira(Player jogador)
        {
            // The nearest ZNetView above the hovered object identifies the networked object and
            // its prefab.
            GameObject foco = jogador.GetHoverObject();
            ZNetView view = foco != null ? foco.GetComponentInParent<ZNetView>() : null;
            // Only Mira types (ores, sap) are reported by the crosshair, and they need no look time
            // or screen size. Spawners (Visao) are judged by sight in Avaliar.
            if (view == null || !view.IsValid() || !Catalogo.PorObjeto.TryGetValue(view.GetZDO().GetPrefab(), out Tipo tipoOlhado) || tipoOlhado.Gatilho != Gatilho.Mira)
            {
                return;
            }
            Vector3 onde = view.transform.position;
            int chave = view.GetInstanceID();
            string como = "crosshair";

            // Mirar uma parte de gigante reporta o tecido mole mais próximo dela.
            if (Catalogo.PartesDeGigante.Contains(view.GetZDO().GetPrefab()) && CerebroPerto(onde, out ZNetView cerebro))
            {
                tipoOlhado = Catalogo.Tecido;
                onde = cerebro.transform.position;
                chave = cerebro.GetInstanceID();
                como = "crosshair on a giant with soft tissue";
            }

            // Already reported keys, indoor positions and points that Marcadores already knows are
            // not reported again.
            if (Character.InInterior(onde) || Enviados.Contains(chave) || Marcadores.Conhecido(tipoOlhado, onde))
            {
                return;
            }
            Reportar(tipoOlhado, onde, chave, como);
        }

        // O tecido mole carregado mais perto da posição, até 25 m.
        private static bool CerebroPerto(Vector3 onde, out ZNetView cerebro)
        {
            cerebro = null;
            HashSet<int> cerebros = Catalogo.Restos(Catalogo.Tecido);
            if (cerebros == null)
            {
                return false;
            }
            // The bound starts at DistanciaDoCerebro and shrinks with each hit. With tissue at 10
            // m and then 6 m, the first sets it to 10 and the second to 6, so the 6 m one is
            // returned. With equal distances, the later one wins.
            float menor = Catalogo.DistanciaDoCerebro;
            // Only remains found in the last ListarObjetos refresh are considered.
            foreach ((ZNetView view, int prefab) in RestosCarregados)
            {
                if (view == null || !view.IsValid() || !cerebros.Contains(prefab))
                {
                    continue;
                }
                float dist = Utils.DistanceXZ(view.transform.position, onde);
                if (dist <= menor)
                {
                    menor = dist;
                    cerebro = view;
                }
            }
            return cerebro != null;
        }

        // Sem restos cadastrados o tipo sempre conta; com eles, só se algum ainda vivo estiver no raio.
        private static bool TemResto(Tipo tipo, Vector3 onde)
        {
            HashSet<int> restos = Catalogo.Restos(tipo);
            if (restos == null)
            {
                return true;
            }
            // A remains object may sit slightly outside the type's own radius by the catalogue's
            // slack.
            float raio = tipo.Raio + Catalogo.FolgaDosRestos;
            foreach ((ZNetView view, int prefab) in RestosCarregados)
            {
                // Being loaded and near is not enough; Catalogo.Vivo must also accept the object's
                // ZDO.
                if (view != null && view.IsValid() && restos.Contains(prefab) && Utils.DistanceXZ(view.transform.position, onde) <= raio && Catalogo.Vivo(tipo, view.GetZDO()))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Reportar(Tipo tipo, Vector3 onde, int chave, string como)
        {
            // The key is marked first, so every later check on it returns early.
            Enviados.Add(chave);
            Rede.Achei(tipo, onde);
            if (Plugin.LogDeDescobertas.Value && Player.m_localPlayer != null)
            {
                // A full 3D distance, used only in the log line.
                float dist = Vector3.Distance(Player.m_localPlayer.transform.position, onde);
                Plugin.Log.LogInfo($"Descoberta {tipo.Id} a {dist:0} m ({como})");
            }
        }

        // Lista os objetos carregados, separando o que se vigia pela vista, as camas e os restos.
        private static void ListarObjetos()
        {
            Spawns.Clear();
            CamasCarregadas.Clear();
            RestosCarregados.Clear();
            if (ZNetScene.instance == null)
            {
                return;
            }
            // The hash sets are read once per refresh and not once per object.
            HashSet<int> camas = Camas.Hashes;
            HashSet<int> restos = Catalogo.RestosDeLocais();
            foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
            {
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                int prefab = view.GetZDO().GetPrefab();
                // This is checked separately from the type check below, so one object can be both
                // a remains and a spawner.
                if (restos.Contains(prefab))
                {
                    RestosCarregados.Add((view, prefab));
                }
                // A sight-triggered type takes precedence, so a prefab that is also a bed is only
                // treated as a spawner.
                if (Catalogo.PorObjeto.TryGetValue(prefab, out Tipo tipo) && tipo.Gatilho == Gatilho.Visao)
                {
                    Spawns.Add((view, tipo));
                }
                else if (camas.Contains(prefab))
                {
                    CamasCarregadas.Add(view);
                }
            }
        }

        // O caminho comum a tudo que é avaliado pela vista.
        private static void Avaliar(int chave, Tipo tipo, Vector3 onde, Transform raiz, bool dentro, Camera camera, Func<Geometria> criarForma = null)
        {
            // Cheap exits come first, before any shape or screen work.
            if (Enviados.Contains(chave) || Character.InInterior(onde) || Marcadores.Conhecido(tipo, onde))
            {
                return;
            }
            if (dentro)
            {
                // Entering the area reports at once, with no look time or size test.
                Reportar(tipo, onde, chave, "entered the area");
                return;
            }
            // Testar fills PontosVistos with the sampled points that landed on screen and returns
            // their bounding box and screen fraction.
            if (!Visao.Testar(Forma(chave, raiz, criarForma), camera, PontosVistos, out Rect caixa, out float tela))
            {
                return;
            }
            Captura.Pedir(camera);
            float contraste = Visao.Contraste(camera, caixa, PontosVistos);
            // The required screen fraction depends on the measured contrast; a negative contrast
            // is shown as "n/a".
            float limite = Visao.Limite(contraste);
            Ultima = $"{tipo.Id}: size {tela * 100f:0.0}% / needs {limite * 100f:0.0}% (contrast {(contraste < 0f ? "n/a" : contraste.ToString("0"))}, " +
                     $"parts seen {Visao.UltimasVistas}/{Visao.UltimasAmostras})";
            // A too-small object is not added to VistosAgora, so its look time is dropped at the
            // end of the pass.
            if (tela < limite)
            {
                return;
            }
            VistosAgora.Add(chave);
            // Example: a previous total of 0.5 gives 0.75, which is stored if TempoOlhando is 1
            // and reported once it reaches 1.0.
            float acumulado = (Olhando.TryGetValue(chave, out float anterior) ? anterior : 0f) + Passo;
            if (acumulado >= Plugin.TempoOlhando.Value)
            {
                Olhando.Remove(chave);
                Reportar(tipo, onde, chave, "seen: " + Ultima);
            }
            else
            {
                Olhando[chave] = acumulado;
            }
        }

        // A forma de cada objeto é levantada uma vez e dali em diante serve a cada passo.
        private static Geometria Forma(int chave, Transform raiz, Func<Geometria> criarForma)
        {
            // A shape without a builder stays cached until its root is destroyed; one with a
            // builder is rebuilt after ten seconds, measured from the shape's Criada time.
            if (Formas.TryGetValue(chave, out var guardado))
            {
                // Uma forma com construtor próprio é refeita a cada dez segundos.
                if (criarForma == null || Time.time - guardado.forma.Criada < 10f)
                {
                    return guardado.forma;
                }
            }
            Geometria forma = criarForma != null ? criarForma() : Visao.DeRaiz(raiz);
            Formas[chave] = (forma, raiz);
            return forma;
        }

        // O conforto de uma cama é relido no máximo a cada dois segundos.
        private static int Conforto(ZNetView cama)
        {
            int chave = cama.GetInstanceID();
            // Example: a value read at 100.0 s is reused up to 102.0 s and reread on the first
            // call after that.
            if (!Confortos.TryGetValue(chave, out var lido) || Time.time - lido.quando > 2f)
            {
                lido = (Time.time, Camas.Conforto(cama.transform.position));
                Confortos[chave] = lido;
            }
            return lido.valor;
        }

        // Uma cama com conforto bastante marca uma base.
        private static void Bases(Vector3 aqui, Camera camera)
        {
            foreach (ZNetView cama in CamasCarregadas)
            {
                if (cama == null)
                {
                    continue;
                }
                Vector3 onde = cama.transform.position;
                float dist = Utils.DistanceXZ(onde, aqui);
                // Distance, report and marker checks run before Conforto, and only beds with
                // comfort 4 or more go on.
                if (dist > DistanciaDasCamas || Enviados.Contains(cama.GetInstanceID()) || Marcadores.Conhecido(Catalogo.Base, onde) || Conforto(cama) < 4)
                {
                    continue;
                }
                // A bed counts as entered within DistanciaDeSpawn, and its shape is built from the
                // building pieces within RaioDaCasa around it.
                Avaliar(cama.GetInstanceID(), Catalogo.Base, onde, cama.transform, dist <= Plugin.DistanciaDeSpawn.Value, camera, () =>
                {
                    Pecas.Clear();
                    Piece.GetAllPiecesInRadius(onde, RaioDaCasa, Pecas);
                    return Visao.DePecas(Pecas);
                });
            }
        }

        // Uma base marcada cujo lugar está carregado há dez segundos sem cama confortável por perto é dada por perdida.
        private static void ConferirBases(Vector3 aqui)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            foreach (Marcadores.Ponto ponto in Marcadores.Pontos.Values)
            {
                // Each lost base is handled once; it stays in BasesPerdidas until Reiniciar.
                if (ponto.Tipo != Catalogo.Base || BasesPerdidas.Contains(ponto.Id))
                {
                    continue;
                }
                // The check only runs while the player is within 40 m and the marker's area is
                // loaded, so an unloaded bed is not mistaken for a missing one.
                if (Utils.DistanceXZ(ponto.Pos, aqui) > 40f || !ZNetScene.instance.IsAreaReady(ponto.Pos))
                {
                    PertoDesde.Remove(ponto.Id);
                    continue;
                }
                if (!PertoDesde.TryGetValue(ponto.Id, out float quando))
                {
                    // The first qualifying check only records the time; judging starts ten seconds
                    // later.
                    PertoDesde[ponto.Id] = Time.time;
                    continue;
                }
                if (Time.time - quando < 10f)
                {
                    continue;
                }
                bool tem = false;
                foreach (ZNetView cama in CamasCarregadas)
                {
                    // A bed keeps the base if it lies within Base.Raio of the marker and has
                    // comfort 4 or more.
                    if (cama != null && Utils.DistanceXZ(cama.transform.position, ponto.Pos) <= Catalogo.Base.Raio && Conforto(cama) >= 4)
                    {
                        tem = true;
                        break;
                    }
                }
                if (!tem)
                {
                    BasesPerdidas.Add(ponto.Id);
                    Rede.Acabou(ponto.Id);
                }
            }
        }
    }
}
