/*
 * Checks how explored map pixels are shared. The map is split into slices of PixelsPorFatia
 * pixels, sent as VC_MapSlice packages: slice index, an initial flag, a total, and a compressed
 * bit array with one bit per pixel. Loose pixel lists travel as VC_Explored and VC_ExploredAll.
 * The server merges what peers report, keeps the map per world name, and sends it in slices to
 * whoever greets it. A client applies the initial slices only once all of them have arrived,
 * ignores a slice of the wrong size, and sends back only what it explored itself. Pixel, Parte and
 * Tem build and read these packages.
 */
using System.Collections.Generic;
using System.Linq;
using Cartografo;
using UnityEngine;
using Xunit;

namespace Testes
{
    public class ExploracaoTests : Base
    {
        /// <summary>
        /// A pixel index divided by this gives its slice, and the remainder gives its bit within
        /// the slice; Parte and Tem both rely on that split.
        /// </summary>
        private const int PixelsPorFatia = 262144;

        [Fact]
        public void OQueUmExploraApareceParaTodos()
        {
            Novo("ExplorarJunto", vazio: true);
            mundo.Rede.AddPeer(50, "Bjorn");
            mundo.Quadros(6f, 0.5f);
            // O que o anfitrião já via ao entrar chega ao outro como fatia.
            Assert.Contains(Saidas(50, "VC_MapSlice"), p => Tem(p, Pixel(0f, 0f), out _, out _));

            int longe = Pixel(-3000f, 2000f);
            // Peer 50 reports one distant pixel, which the host must merge into its own map.
            ZRoutedRpc.instance.DeliverFrom(50, "VC_Explored", Rede.Indices(new List<int> { longe }, 0));
            mundo.Olhar(new Vector3(4000f, 0f, 0f), Vector3.forward);
            mundo.Quadros(11f, 0.5f);
            Assert.True(mundo.Mapa.m_explored[longe]);
            // The host broadcasts what it explored at x = 4000 back to peer 50 as index lists.
            List<int> recebidos = Saidas(50, "VC_ExploredAll").SelectMany(Rede.LerIndices).ToList();
            Assert.Contains(Pixel(4000f, 0f), recebidos);
        }

        [Fact]
        public void ServidorGuardaOMapaPorMundoEMandaAQuemEntra()
        {
            Novo("MapaGuardado", vazio: true);
            mundo.Quadros(0.5f);
            // A parte do mapa de outro jogador (mandada na saudação dele) se junta ao mapa do servidor.
            int longe = Pixel(-3000f, 2000f);
            ZRoutedRpc.instance.DeliverFrom(50, "VC_MapPart", Parte(longe, false, 0));
            mundo.Quadros(6f, 0.5f);
            Assert.True(mundo.Mapa.m_explored[longe]);

            // A different world name starts without the pixel, and reopening the first world name
            // brings it back, so the map is stored per world.
            Novo("OutroMapa", vazio: true);
            mundo.Quadros(1f);
            Assert.False(mundo.Mapa.m_explored[longe]);

            Novo("MapaGuardado", vazio: true);
            mundo.Rede.AddPeer(60, "Nova");
            ZPackage ola = new ZPackage();
            ola.Write(5);
            ola.Write("Steam_nova");
            ZRoutedRpc.instance.DeliverFrom(60, "VC_Hello", ola);
            var iniciais = Saidas(60, "VC_MapSlice");
            // Tem is used here only to read the header; the pixel-0 result is ignored. Every
            // initial slice carries the flag and the same total, equal to the number sent.
            Assert.All(iniciais, p => { Tem(p, 0, out bool inicial, out int total); Assert.True(inicial); Assert.Equal(iniciais.Count, total); });
            Assert.Contains(iniciais, p => Tem(p, longe, out _, out _));
            Assert.Contains(iniciais, p => Tem(p, Pixel(0f, 0f), out _, out _));
            mundo.Quadros(0.5f);
            Assert.True(mundo.Mapa.m_explored[longe]);
        }

        [Fact]
        public void ClienteAplicaOQueVemDoServidorSemDevolver()
        {
            Novo("SoCliente", vazio: true);
            // With m_isServer false this side is a client, and peer 10 plays the server.
            mundo.Rede.m_isServer = false;
            mundo.Rede.AddPeer(10, "Servidor");
            mundo.Quadros(0.1f);
            Assert.Single(Saidas(10, "VC_Hello"));
            Assert.Contains(Saidas(10, "VC_MapPart"), p => Tem(p, Pixel(0f, 0f), out _, out _));
            ZPackage tudo = new ZPackage();
            tudo.Write(true);
            tudo.Write(true);
            tudo.Write(0);
            ZRoutedRpc.instance.DeliverFrom(10, "VC_All", tudo);

            // O mapa inicial só é aplicado quando chegam todas as fatias.
            int a = Pixel(-3000f, 2000f), b = Pixel(3000f, -2000f), d = Pixel(-5000f, -5000f);
            // Total 2: the first initial slice is held back until the second arrives, then both
            // apply together.
            ZRoutedRpc.instance.DeliverFrom(10, "VC_MapSlice", Parte(a, true, 2));
            Assert.False(mundo.Mapa.m_explored[a]);
            ZRoutedRpc.instance.DeliverFrom(10, "VC_MapSlice", Parte(b, true, 2));
            Assert.True(mundo.Mapa.m_explored[a] && mundo.Mapa.m_explored[b]);

            // Depois: uma fatia cheia (muitos pixels, aplicada inteira), índices soltos, e uma fatia de tamanho errado.
            int cheia = 2;
            // A slice with every bit set, so pixel 2 × 262144 + 12345 is explored after it.
            byte[] bits = Enumerable.Repeat((byte)0xFF, Exploracao.BytesPorFatia).ToArray();
            ZRoutedRpc.instance.DeliverFrom(10, "VC_MapSlice", Rede.Fatia(cheia, false, 0, bits));
            ZRoutedRpc.instance.DeliverFrom(10, "VC_ExploredAll", Rede.Indices(new List<int> { d }, 0));
            // A one-byte array is not BytesPorFatia long, so slice 13 stays unexplored.
            ZRoutedRpc.instance.DeliverFrom(10, "VC_MapSlice", Rede.Fatia(13, false, 0, new byte[] { 1 }));
            Assert.True(mundo.Mapa.m_explored[cheia * PixelsPorFatia + 12345] && mundo.Mapa.m_explored[d]);
            Assert.False(mundo.Mapa.m_explored[13 * PixelsPorFatia]);

            // O que o próprio jogador explora vai ao servidor; o que veio dele, não.
            mundo.Olhar(new Vector3(4000f, 0f, 0f), Vector3.forward);
            mundo.Quadros(11f, 0.5f);
            List<int> enviados = Saidas(10, "VC_Explored").SelectMany(Rede.LerIndices).ToList();
            Assert.Contains(Pixel(4000f, 0f), enviados);
            // Nothing that came from the server is echoed back, neither the loose pixels nor any
            // pixel of the full slice.
            Assert.DoesNotContain(enviados, i => i == a || i == b || i == d || i / PixelsPorFatia == cheia);
        }

        /// <summary>
        /// 12 world units per pixel, with 1024 pixels from the centre to the edge. For example,
        /// (-3000, 2000) gives row round(166.7 + 1024) = 1191 and column -250 + 1024 = 774.
        /// </summary>
        private static int Pixel(float x, float z) => Mathf.RoundToInt(z / 12f + 1024f) * Exploracao.Lado + Mathf.RoundToInt(x / 12f + 1024f);

        // Uma fatia com só aquele pixel explorado.
        private static ZPackage Parte(int pixel, bool inicial, int total)
        {
            byte[] bits = new byte[Exploracao.BytesPorFatia];
            int local = pixel % PixelsPorFatia;
            bits[local >> 3] |= (byte)(1 << (local & 7));
            return Rede.Fatia(pixel / PixelsPorFatia, inicial, total, bits);
        }

        private static bool Tem(ZPackage pacote, int pixel, out bool inicial, out int total)
        {
            // Reading moves the package position, so a copy lets the same package be checked
            // again.
            ZPackage p = new ZPackage(pacote.GetArray());
            int fatia = p.ReadInt();
            inicial = p.ReadBool();
            total = p.ReadInt();
            byte[] bits = p.ReadCompressedPackage().ReadByteArray();
            // A pixel outside this slice gives false instead of indexing past the bit array.
            int local = pixel - fatia * PixelsPorFatia;
            return local >= 0 && local < PixelsPorFatia && (bits[local >> 3] >> (local & 7) & 1) != 0;
        }
    }
}
