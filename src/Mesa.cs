using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Cartografo
{
    // O mapa já é compartilhado: a mesa de cartografia é retirada dos menus de construção dos
    // itens do ObjectDB, e devolvida quando a opção está desligada.
    internal static class Mesa
    {
        private const string Prefab = "piece_cartographytable";

        /// <summary>
        /// Each removal is kept with its menu, so Devolver puts back exactly what was taken.
        /// </summary>
        private static readonly List<(PieceTable Menu, GameObject Peca)> Tiradas = new List<(PieceTable, GameObject)>();

        internal static void Ligar()
        {
            // This applies to the live ObjectDB. When none exists yet, Tirar returns and the next
            // Awake applies the setting.
            Plugin.RemoverMesa.SettingChanged += (_, __) => Aplicar(ObjectDB.instance);
            // The value is admin-only, so it can change when the server's configuration arrives.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => Aplicar(ObjectDB.instance);
        }

        // Cada novo ObjectDB volta com a mesa no menu.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class AoAbrir
        {
            private static void Postfix(ObjectDB __instance) => Aplicar(__instance);
        }

        // ObjectDB.CopyOtherDB substitui os itens, trazendo a mesa de volta.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class AoCopiar
        {
            private static void Postfix(ObjectDB __instance) => Aplicar(__instance);
        }

        internal static void Aplicar(ObjectDB banco)
        {
            if (Plugin.RemoverMesa.Value)
            {
                Tirar(banco);
            }
            else
            {
                Devolver();
            }
        }

        private static void Tirar(ObjectDB banco)
        {
            if (banco == null)
            {
                return;
            }
            foreach (GameObject prefab in banco.m_items)
            {
                // Items with no ItemDrop or no build menu are skipped.
                PieceTable menu = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (menu == null)
                {
                    continue;
                }
                // De trás para frente, para poder remover na própria lista percorrida.
                for (int i = menu.m_pieces.Count - 1; i >= 0; i--)
                {
                    GameObject peca = menu.m_pieces[i];
                    if (peca != null && peca.name == Prefab)
                    {
                        menu.m_pieces.RemoveAt(i);
                        Tiradas.Add((menu, peca));
                        Plugin.Log.LogInfo("Mesa de cartografia retirada do menu de " + prefab.name);
                    }
                }
            }
        }

        private static void Devolver()
        {
            foreach ((PieceTable menu, GameObject peca) in Tiradas)
            {
                // Menus or pieces already destroyed are skipped, and a piece is never added twice.
                if (menu != null && peca != null && !menu.m_pieces.Contains(peca))
                {
                    menu.m_pieces.Add(peca);
                }
            }
            // The list is cleared so a later Tirar records its removals anew.
            Tiradas.Clear();
        }
    }
}
