/*
 * Shares the explored-map fog between players. A Harmony postfix on Minimap.Explore queues each
 * pixel the local player newly explores, and Atualizar sends the queue through Rede.Explorei at
 * most every five seconds. Incoming data comes as slices of 32768 bytes; sixteen of them cover the
 * 2048 by 2048 bit mask, since 16 × 32768 × 8 = 2048². Initial slices are assembled into one
 * buffer and merged once all have arrived. Later slices add only unexplored pixels, either one by
 * one or, above a threshold, as a whole slice. aplicandoDoServidor is set while data is applied,
 * so the postfix does not queue received pixels back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cartografo
{
    internal static class Exploracao
    {
        internal const int Lado = 2048;                 // o tamanho da textura do mapa, o mesmo em todo jogador
        internal const int Fatias = 16;
        /// <summary>
        /// 32768 bytes hold 262144 pixels, or 128 map rows of 2048.
        /// </summary>
        internal const int BytesPorFatia = 32768;
        internal const int IndicesPorMensagem = 10000;

        private const float IntervaloDeEnvio = 5f;      // reunir o que se explorou e mandar junto
        /// <summary>
        /// Beyond this many queued indices, new ones are dropped until the queue is sent.
        /// </summary>
        private const int MaximoPendentes = 200000;
        private const int LimiteParaRefazerTudo = 20000;// acima disso a fatia é aplicada inteira, e não índice a índice

        private static readonly List<int> Pendentes = new List<int>();
        private static float proximoEnvio;
        private static bool aplicandoDoServidor;        // não devolver ao grupo o que veio dele
        /// <summary>
        /// Assembly buffer for the initial slices, and how many have been copied into it.
        /// </summary>
        private static byte[] inicial;
        private static int fatiasIniciais;

        internal static void Reiniciar()
        {
            Pendentes.Clear();
            inicial = null;
            fatiasIniciais = 0;
        }

        internal static byte[] BitsLocais()
        {
            // Returns null unless the map exists and has exactly 2048 × 2048 bits.
            BitArray mapa = Minimap.instance?.m_explored;
            if (mapa == null || mapa.Length != Lado * Lado)
            {
                return null;
            }
            // 4194304 bits pack into 524288 bytes, with bit i of the map in byte i / 8.
            byte[] bytes = new byte[mapa.Length / 8];
            mapa.CopyTo(bytes, 0);
            return bytes;
        }

        internal static bool FatiaVazia(byte[] bytes, int fatia)
        {
            // The caller must pass a buffer that holds the whole slice.
            int de = fatia * BytesPorFatia;
            for (int i = de, fim = de + BytesPorFatia; i < fim; i++)
            {
                if (bytes[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }

        internal static byte[] Recortar(byte[] bytes, int fatia)
        {
            byte[] pedaco = new byte[BytesPorFatia];
            Buffer.BlockCopy(bytes, fatia * BytesPorFatia, pedaco, 0, BytesPorFatia);
            return pedaco;
        }

        internal static void Atualizar()
        {
            // The send timer is only reset when something is actually sent.
            if (Pendentes.Count == 0 || Time.time < proximoEnvio || !Rede.Pronto)
            {
                return;
            }
            proximoEnvio = Time.time + IntervaloDeEnvio;
            Rede.Explorei(Pendentes);
            Pendentes.Clear();
        }

        internal static void ReceberFatia(int fatia, bool doInicio, int total, byte[] dados)
        {
            Minimap mapa = Minimap.instance;
            // Data is ignored when the map size differs, the length is wrong, or the slice number
            // is out of range.
            if (mapa == null || mapa.m_textureSize != Lado || dados.Length != BytesPorFatia || fatia < 0 || fatia >= Fatias)
            {
                return;
            }
            if (doInicio)
            {
                if (inicial == null)
                {
                    inicial = new byte[Lado * Lado / 8];
                    fatiasIniciais = 0;
                }
                Buffer.BlockCopy(dados, 0, inicial, fatia * BytesPorFatia, BytesPorFatia);
                // The merge waits until as many initial slices as the sender announced have
                // arrived; the buffer is then released.
                if (++fatiasIniciais >= total)
                {
                    AplicarBits(inicial);
                    inicial = null;
                }
                return;
            }
            // Depois do início, só os pixels ainda não explorados aqui são aplicados, um a um.
            List<int> indices = new List<int>();
            // Example: slice 2 starts at pixel 2 × 32768 × 8 = 524288, which is row 256.
            int basePixel = fatia * BytesPorFatia * 8;
            for (int i = 0; i < dados.Length; i++)
            {
                if (dados[i] == 0)
                {
                    continue;
                }
                for (int bit = 0; bit < 8; bit++)
                {
                    int pixel = basePixel + i * 8 + bit;
                    // Bits are read least significant first, matching the order BitArray uses for
                    // bytes.
                    if (((dados[i] >> bit) & 1) != 0 && !mapa.m_explored[pixel])
                    {
                        indices.Add(pixel);
                    }
                }
            }
            if (indices.Count > LimiteParaRefazerTudo)
            {
                // Muitos pixels novos: a fatia é aplicada inteira sobre o mapa.
                byte[] armada = new byte[Lado * Lado / 8];
                Buffer.BlockCopy(dados, 0, armada, fatia * BytesPorFatia, BytesPorFatia);
                AplicarBits(armada);
            }
            else if (indices.Count > 0)
            {
                AplicarIndices(indices);
            }
        }

        // Junta o que já era visto com o que chegou e redesenha o mapa com isso.
        private static void AplicarBits(byte[] bytes)
        {
            Minimap mapa = Minimap.instance;
            if (mapa == null || bytes.Length * 8 != Lado * Lado)
            {
                return;
            }
            BitArray visto = new BitArray(mapa.m_explored);
            // The OR keeps every pixel that was already explored here.
            visto.Or(new BitArray(bytes));
            aplicandoDoServidor = true;
            mapa.ResetAndExplore(visto, new BitArray(mapa.m_exploredOthers));
            mapa.m_fogTexture.Apply();
            aplicandoDoServidor = false;
        }

        internal static void AplicarIndices(List<int> indices)
        {
            Minimap mapa = Minimap.instance;
            if (mapa == null || mapa.m_textureSize != Lado)
            {
                return;
            }
            bool algum = false;
            aplicandoDoServidor = true;
            foreach (int pixel in indices)
            {
                if (pixel >= 0 && pixel < Lado * Lado)
                {
                    // Example: pixel 524293 maps to x = 5 and y = 256; the Explore result tells
                    // whether the texture changed.
                    algum |= mapa.Explore(pixel % Lado, pixel / Lado);
                }
            }
            aplicandoDoServidor = false;
            if (algum)
            {
                mapa.m_fogTexture.Apply();
            }
        }

        // O que o próprio jogador explora entra na fila para os outros.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(int), typeof(int))]
        private static class AnotarExploracao
        {
            private static void Postfix(Minimap __instance, int x, int y, bool __result)
            {
                // Only pixels that Explore newly revealed on the local player's own map are
                // queued, and only when sharing is enabled; the index y × Lado + x is the one
                // AplicarIndices reverses.
                if (__result && !aplicandoDoServidor && Plugin.MapaCompartilhado.Value && __instance.m_textureSize == Lado && Pendentes.Count < MaximoPendentes)
                {
                    Pendentes.Add(y * Lado + x);
                }
            }
        }
    }
}
