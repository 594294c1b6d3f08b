using System.Collections.Generic;
using UnityEngine;

namespace Cartografo
{
    // As camas que fazem uma base: quais prefabs são camas e quanto conforto o jogo dá junto delas.
    internal static class Camas
    {
        private static readonly HashSet<int> Nenhuma = new HashSet<int>();
        private static HashSet<int> hashes;
        private static ZNetScene cena;

        /// <summary>
        /// Stable hashes of the scene's prefabs that carry a Bed. Empty while there is no scene or
        /// its prefabs are not there yet; built again for a new scene. Callers must not modify it.
        /// </summary>
        internal static HashSet<int> Hashes
        {
            get
            {
                ZNetScene atual = ZNetScene.instance;
                if (atual == null)
                {
                    return Nenhuma;
                }
                if (hashes == null || hashes.Count == 0 || cena != atual)
                {
                    cena = atual;
                    hashes = new HashSet<int>();
                    foreach (GameObject prefab in atual.m_prefabs)
                    {
                        if (prefab != null && prefab.GetComponent<Bed>() != null)
                        {
                            hashes.Add(prefab.name.GetStableHashCode());
                        }
                    }
                }
                return hashes;
            }
        }

        // O conforto que o jogo daria a quem descansa ali, como se estivesse abrigado: uma cama só
        // serve para dormir debaixo de um teto.
        internal static int Conforto(Vector3 posicao)
        {
            return SE_Rested.CalculateComfortLevel(true, posicao);
        }
    }
}
