using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cartografo
{
    // Os pinos do próprio jogo que o filtro esconde: os dos mercadores e os das missões de Hildir.
    internal static class IconesDoJogo
    {
        /// <summary>
        /// DoPseudoTipo also uses this to take the location icon for the merchant type.
        /// </summary>
        internal const string LocalDoHaldor = "Vendor_BlackForest";

        private static bool pinosEscondidos;

        internal static void Ligar()
        {
            Marcadores.FiltroMudou += AoMudarFiltro;
        }

        private static void AoMudarFiltro()
        {
            // Força o jogo a refazer os pinos de locais e a redesenhar os pinos na próxima atualização.
            if (Minimap.instance != null)
            {
                // A zero timer and the pin flag make the next update rebuild the pins, which gives
                // the postfix below a chance to reapply the filter.
                Minimap.instance.m_updateLocationsTimer = 0f;
                Minimap.instance.m_pinUpdateRequired = true;
            }
        }

        // Os locais dos mercadores: Haldor, Hildir e a bruxa do pântano.
        private static readonly string[] Mercadores = { LocalDoHaldor, "Hildir_camp", "BogWitch_Camp" };

        [HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
        private static class EsconderMercadores
        {
            // O cronômetro só sobe quando o jogo acabou de refazer os pinos de locais.
            private static void Prefix(Minimap __instance, out float __state)
            {
                // The timer is read before the game's method runs. AplicarMercadores then runs
                // only on the calls that raised it, not every frame.
                __state = __instance.m_updateLocationsTimer;
            }

            private static void Postfix(Minimap __instance, float __state)
            {
                if (__instance.m_updateLocationsTimer > __state)
                {
                    AplicarMercadores(__instance);
                }
            }
        }

        // Se o ícone do pino é o de um dos mercadores.
        private static bool DeMercador(Minimap mapa, Sprite icone)
        {
            if (icone == null)
            {
                return false;
            }
            foreach (string localizacao in Mercadores)
            {
                // Matching is by sprite reference against each merchant location's icon.
                if (mapa.GetLocationIcon(localizacao) == icone)
                {
                    return true;
                }
            }
            return false;
        }

        internal static int ContarMercadores(Minimap mapa)
        {
            int n = 0;
            foreach (KeyValuePair<Vector3, Minimap.PinData> pino in mapa.m_locationPins)
            {
                if (DeMercador(mapa, pino.Value.m_icon))
                {
                    n++;
                }
            }
            return n;
        }

        // Os pinos das missões de Hildir no mapa.
        internal static int ContarPinosDeMissao(Minimap mapa)
        {
            int n = 0;
            foreach (Minimap.PinData pino in mapa.m_pins)
            {
                // This counts every pin type from Hildir1 to Hildir3 inclusive.
                if (pino.m_type >= Minimap.PinType.Hildir1 && pino.m_type <= Minimap.PinType.Hildir3)
                {
                    n++;
                }
            }
            return n;
        }

        // Com o filtro escondendo, os pinos dos mercadores saem do mapa; sem ele, os que faltam
        // saem da lista de locais, para o jogo os pôr de novo.
        private static void AplicarMercadores(Minimap mapa)
        {
            bool esconder = Marcadores.Escondido(Catalogo.Comerciante);
            List<Vector3> perdidos = null;
            foreach (KeyValuePair<Vector3, Minimap.PinData> pino in mapa.m_locationPins)
            {
                if (!DeMercador(mapa, pino.Value.m_icon))
                {
                    continue;
                }
                // RemovePin takes the pin off m_pins but leaves it in m_locationPins, which is how
                // a later pass finds it again as not on the map.
                bool noMapa = mapa.m_pins.Contains(pino.Value);
                if (esconder && noMapa)
                {
                    mapa.RemovePin(pino.Value);
                }
                else if (!esconder && !noMapa)
                {
                    (perdidos ?? (perdidos = new List<Vector3>())).Add(pino.Key);
                }
            }
            // Positions are collected first because m_locationPins cannot be changed while it is
            // being enumerated.
            if (perdidos != null)
            {
                foreach (Vector3 posicao in perdidos)
                {
                    mapa.m_locationPins.Remove(posicao);
                }
                // This asks for the rebuild that puts the dropped locations back.
                mapa.m_updateLocationsTimer = 0f;
            }
        }

        // Esconde, ou volta a mostrar, os pinos das missões de Hildir.
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class EsconderPinosDeMissao
        {
            private static void Postfix(Minimap __instance)
            {
                bool esconder = Marcadores.Escondido(Catalogo.PinosDeMissao);
                // When nothing is hidden and nothing needs hiding, the walk over every pin is
                // skipped. pinosEscondidos allows one more pass to restore the pins after the
                // filter is cleared.
                if (!esconder && !pinosEscondidos)
                {
                    return;
                }
                foreach (Minimap.PinData pino in __instance.m_pins)
                {
                    if (pino.m_type >= Minimap.PinType.Hildir1 && pino.m_type <= Minimap.PinType.Hildir3
                        && pino.m_uiElement != null)
                    {
                        Mostrar(pino, !esconder);
                    }
                }
                pinosEscondidos = esconder;
            }

            private static void Mostrar(Minimap.PinData pino, bool mostrar)
            {
                GameObject marca = pino.m_uiElement.gameObject;
                if (marca.activeSelf != mostrar)
                {
                    marca.SetActive(mostrar);
                }
                TMPro.TMP_Text rotulo = pino.m_NamePinData?.PinNameText;
                if (rotulo != null && rotulo.enabled != mostrar)
                {
                    rotulo.enabled = mostrar;
                }
                GameObject caixa = pino.m_NamePinData?.PinNameGameObject;
                // Showing turns back on only the marker and the label; the name box is only ever
                // turned off here.
                if (!mostrar && caixa != null && caixa.activeSelf)
                {
                    caixa.SetActive(false);
                }
            }
        }
    }
}
