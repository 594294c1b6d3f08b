using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo
{
    // Um pino por portal do servidor, no minimapa e no mapa grande, com o ícone da peça e a
    // tag como nome. A lista é conferida de novo quando os portais ou o filtro mudam.
    internal static class PinosDePortal
    {
        /// <summary>
        /// Keeps the portal the pin was made from, so the next check can tell whether the pin must
        /// be rebuilt.
        /// </summary>
        private sealed class Marcador
        {
            internal Portais.Portal Portal;
            internal Minimap.PinData Pino;
            internal bool SemPar;
        }

        private static readonly Dictionary<ZDOID, Marcador> PorPortal = new Dictionary<ZDOID, Marcador>();
        private static Minimap mapaDosPinos;
        private static bool conferir;

        internal const float AlfaSemPar = 0.5f;
        // Limite de caracteres do nome do pino.
        private const int MaximoDoNome = 20;

        internal static void Ligar()
        {
            Portais.Mudou += () => conferir = true;
            Marcadores.FiltroMudou += () => conferir = true;
        }

        internal static void Atualizar()
        {
            Minimap mapa = Minimap.instance;
            if (mapa != mapaDosPinos)
            {
                // Um mapa novo começa sem os pinos e pede os portais outra vez.
                PorPortal.Clear();
                // The pins of the old map are forgotten, not removed from it.
                mapaDosPinos = mapa;
                conferir = true;
            }
            // conferir stays set until the map has generated, so the check waits for it instead of
            // being lost.
            if (!conferir || mapa == null || !mapa.m_hasGenerated)
            {
                return;
            }
            conferir = false;
            Conferir(mapa);
        }

        private static void Conferir(Minimap mapa)
        {
            HashSet<ZDOID> vistos = new HashSet<ZDOID>();
            // When the portal type is hidden, nothing is seen and every existing pin is removed
            // below.
            if (!Marcadores.Escondido(Catalogo.Portal))
            {
                foreach (Portais.Portal portal in Portais.Lista)
                {
                    vistos.Add(portal.Id);
                    Marcador marcador;
                    // Prefab, posição, tag ou autor mudaram: o pino é recriado.
                    if (PorPortal.TryGetValue(portal.Id, out marcador) && !MesmoPino(marcador.Portal, portal))
                    {
                        mapa.RemovePin(marcador.Pino);
                        marcador = null;
                    }
                    if (marcador == null)
                    {
                        marcador = new Marcador { Pino = Criar(mapa, portal) };
                        PorPortal[portal.Id] = marcador;
                    }
                    marcador.Portal = portal;
                    // This is updated even for kept pins, since a pair can appear or vanish
                    // without the pin itself changing.
                    marcador.SemPar = Portais.ParDe(portal) == null;
                }
            }

            // Keys are gathered first because the dictionary cannot change while it is enumerated.
            List<ZDOID> tirados = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Marcador> entrada in PorPortal)
            {
                if (!vistos.Contains(entrada.Key))
                {
                    tirados.Add(entrada.Key);
                }
            }
            foreach (ZDOID id in tirados)
            {
                mapa.RemovePin(PorPortal[id].Pino);
                PorPortal.Remove(id);
            }

            // Makes the game run UpdatePins, where the size, name and transparency below are
            // applied.
            mapa.m_pinUpdateRequired = true;
            Agrupamento.Sujo();
        }

        private static bool MesmoPino(Portais.Portal a, Portais.Portal b)
        {
            return a.Prefab == b.Prefab && a.Pos == b.Pos && a.Nome == b.Nome && a.Autor == b.Autor;
        }

        // O autor só vai no pino quando o portal tem tag; sem tag, o nome é o da peça.
        private static Minimap.PinData Criar(Minimap mapa, Portais.Portal portal)
        {
            string nome = NomeLimpo(portal.Nome);
            Splatform.PlatformUserID autor = nome.Length > 0
                && Splatform.PlatformUserID.TryParse(portal.Autor, out Splatform.PlatformUserID criado)
                    ? criado : Splatform.PlatformUserID.None;
            Minimap.PinData pino = mapa.AddPin(portal.Pos, Minimap.PinType.None, nome.Length > 0 ? nome : "$piece_portal",
                false, false, 0L, autor);
            // Sem ícone da peça, o ícone comum de pino.
            pino.m_icon = Icones.DePortal(portal.Prefab) ?? mapa.GetSprite(Minimap.PinType.Icon4);
            return pino;
        }

        // Tira da tag o que o texto do jogo leria como token ou markup: $, <, > e caracteres de
        // controle viram espaço, e o nome fica com no máximo 20 caracteres.
        internal static string NomeLimpo(string cru)
        {
            if (string.IsNullOrEmpty(cru))
            {
                return "";
            }
            char[] caracteres = cru.ToCharArray();
            for (int i = 0; i < caracteres.Length; i++)
            {
                char c = caracteres[i];
                if (c == '$' || c == '<' || c == '>' || char.IsControl(c))
                {
                    caracteres[i] = ' ';
                }
            }
            // A tag made only of replaced characters ends up empty, and the pin then takes the
            // portal's default name.
            string nome = new string(caracteres).Trim();
            if (nome.Length > MaximoDoNome)
            {
                // Corta sem partir um par substituto, que ocupa dois lugares.
                int corte = char.IsHighSurrogate(nome[MaximoDoNome - 1]) ? MaximoDoNome - 1 : MaximoDoNome;
                nome = nome.Substring(0, corte).TrimEnd();
            }
            return nome;
        }

        internal static string Resumo()
        {
            int semPar = 0;
            foreach (Portais.Portal portal in Portais.Lista)
            {
                if (Portais.ParDe(portal) == null)
                {
                    semPar++;
                }
            }
            // Counts come from the server list. The pin count stays 0 while portals are hidden.
            return $"Portals from the server: {Portais.Lista.Count} ({semPar} without a pair). Portal pins on the map: {PorPortal.Count}.";
        }

        // O terceiro valor é se o portal não tem par, para o ícone ser pintado em meia
        // transparência.
        internal static IEnumerable<(Minimap.PinData Pino, string Nome, bool SemPar)> Pinos()
        {
            foreach (Marcador marcador in PorPortal.Values)
            {
                yield return (marcador.Pino, NomeLimpo(marcador.Portal.Nome), marcador.SemPar);
            }
        }

        // Depois do jogo: tamanho e nome como nos marcadores, e meia transparência nos portais
        // sem par.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class TamanhoNomeEPar
        {
            private static void Postfix(Minimap __instance)
            {
                // Only the map that holds these pins is touched.
                if (PorPortal.Count == 0 || __instance != mapaDosPinos)
                {
                    return;
                }
                float tamanho = Marcadores.Tamanho(__instance);
                bool mostrarNomes = Marcadores.MostrarNomes(__instance);
                Color meia = new Color(1f, 1f, 1f, AlfaSemPar);
                foreach (Marcador marcador in PorPortal.Values)
                {
                    Minimap.PinData pino = marcador.Pino;
                    // A pin with no UI element yet is skipped.
                    if (pino.m_uiElement == null)
                    {
                        continue;
                    }
                    Marcadores.Ajustar(pino, tamanho, mostrarNomes);
                    if (marcador.SemPar)
                    {
                        // The color is set on each pass. Paired portals keep whatever color the
                        // game gives them.
                        pino.m_iconElement.color = meia;
                        if (pino.m_NamePinData?.PinNameText != null)
                        {
                            pino.m_NamePinData.PinNameText.color = meia;
                        }
                    }
                }
            }
        }
    }
}
