/*
 * Checks how colours are given to players and shared, seen from the host: the host and every
 * connected player each get a distinct colour. The colours go to every peer as a VC_Colors table
 * whenever someone joins or leaves, and only to the newcomer when its greeting arrives. Player
 * pins on the map take their colour from that table. A freed colour goes to the next player who
 * joins, and a renamed player keeps theirs. A third test checks the public position toggle, which
 * the JogadoresVisiveis setting holds on and locked. The tests read sent traffic from
 * ZRoutedRpc.instance.m_outbox, decoded by Destinos and Tabelas.
 */
using System.Collections.Generic;
using System.Linq;
using Cartografo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Testes
{
    public class CoresTests : Base
    {
        private const string Rpc = "VC_Colors";

        [Fact]
        public void CadaJogadorGanhaSuaCorEOsMarcadoresAUsam()
        {
            Novo(vazio: true);
            ZNetPeer ana = mundo.Rede.AddPeer(2, "Ana");
            ZNetPeer bia = mundo.Rede.AddPeer(3, "Bia");
            // Both share their position, so both get a player pin; the later count of pins with an
            // icon expects exactly these two.
            ana.m_publicRefPos = bia.m_publicRefPos = true;
            ana.m_refPos = new Vector3(20f, 0f, 10f);
            bia.m_refPos = new Vector3(-20f, 0f, -10f);
            mundo.Quadros(0.1f);

            // O anfitrião e os dois outros, cada um com uma cor; a tabela foi a todos.
            Dictionary<string, Color> tabela = Tabelas(2).Last();
            Assert.Equal(new[] { "Ana", "Bia", mundo.Jogador.GetPlayerName() }, tabela.Keys.OrderBy(n => n));
            // Three distinct values means no two of the three players share a colour.
            Assert.Equal(3, tabela.Values.Distinct().Count());
            Assert.Equal(tabela, Tabelas(3).Last());
            foreach (Minimap.PinData pino in mundo.Mapa.m_pins.Where(p => p.m_type == Minimap.PinType.Player))
            {
                Assert.Equal(tabela[pino.m_name], pino.m_iconElement.color);
            }
            Assert.Equal(2, mundo.Mapa.m_pins.Count(p => p.m_type == Minimap.PinType.Player && p.m_iconElement != null));

            // Alguém entra: todos recebem a tabela nova.
            ZRoutedRpc.instance.m_outbox.Clear();
            mundo.Rede.AddPeer(4, "Caio");
            Engine.Frame();
            // The sorted targets match exactly, so each peer, the old ones and the newcomer, got
            // the new table once.
            Assert.Equal(new long[] { 2, 3, 4 }, Destinos());
            Assert.Equal(4, Tabelas(4).Single().Count);
            // A saudação de quem entrou: a tabela, que não mudou, vai só para ele.
            ZRoutedRpc.instance.m_outbox.Clear();
            ZPackage ola = new ZPackage();
            // The greeting payload as the test builds it: an int, then a string id.
            ola.Write(5);
            ola.Write("Steam_4");
            ZRoutedRpc.instance.DeliverFrom(4, "VC_Hello", ola);
            Assert.Equal(new long[] { 4 }, Destinos());
            // Alguém sai: todos recebem a tabela sem ele.
            ZRoutedRpc.instance.m_outbox.Clear();
            // Removing a peer is also picked up on the next frame, like a join.
            mundo.Rede.RemovePeer(3);
            Engine.Frame();
            Assert.Equal(new long[] { 2, 4 }, Destinos());
            Assert.DoesNotContain("Bia", Tabelas(2).Single().Keys);
        }

        [Fact]
        public void CorLivreVoltaParaQuemEntraENomeNovoGuardaACor()
        {
            Novo(vazio: true);
            mundo.Rede.AddPeer(2, "Ana");
            mundo.Rede.AddPeer(3, "Bia");
            Engine.Frame();
            Dictionary<string, Color> antes = Tabelas(2).Last();

            mundo.Rede.RemovePeer(3);
            mundo.Rede.AddPeer(5, "Dani");
            mundo.Rede.GetPeer(2).m_playerName = "Aninha";
            Engine.Frame();
            Dictionary<string, Color> depois = Tabelas(2).Last();
            // Bia left and Dani joined in the same frame, so the colour Bia freed is the one Dani
            // gets.
            Assert.Equal(antes["Bia"], depois["Dani"]);
            Assert.Equal(antes["Ana"], depois["Aninha"]);
            // Three entries: the renamed Ana, Dani and the host, with no leftover entry under the
            // old name.
            Assert.Equal(3, depois.Count);
        }

        [Fact]
        public void OpcaoPublicaFicaLigadaETravadaEnquantoAConfiguracaoEstaLigada()
        {
            Novo(vazio: true);
            // The toggle is checked with the large map open.
            mundo.Mapa.SetMapMode(Minimap.MapMode.Large);
            Engine.Frame();
            Toggle opcao = mundo.Mapa.m_publicPosition;
            Assert.True(opcao.isOn);
            Assert.False(opcao.interactable);
            // The toggle is not interactable, so the click leaves it on and the network flag stays
            // set.
            Clicar((RectTransform)opcao.transform);
            Assert.True(opcao.isOn);
            Assert.True(mundo.Rede.m_publicReferencePosition);
            // The setting is static, so finally restores it even when an assert fails, and later
            // tests still see it on.
            try
            {
                Plugin.JogadoresVisiveis.Value = false;
                Engine.Frame();
                // A escolha volta a ser do jogador: a de antes (desligada), e o clique muda.
                Assert.False(opcao.isOn);
                Assert.True(opcao.interactable);
                Clicar((RectTransform)opcao.transform);
                Assert.True(opcao.isOn);
            }
            finally
            {
                Plugin.JogadoresVisiveis.Value = true;
            }
            Engine.Frame();
            Assert.False(opcao.interactable);
        }

        /// <summary>
        /// Only VC_Colors sends count. Targets are sorted, so assertions can compare against a
        /// fixed ordered array.
        /// </summary>
        private static long[] Destinos() =>
            ZRoutedRpc.instance.m_outbox.Where(c => c.method == Rpc).Select(c => c.target).OrderBy(t => t).ToArray();

        // As tabelas VC_Colors para o par, lidas como o cliente as lê.
        private static List<Dictionary<string, Color>> Tabelas(long par)
        {
            var tabelas = new List<Dictionary<string, Color>>();
            foreach (ZPackage p in Saidas(par, Rpc))
            {
                var tabela = new Dictionary<string, Color>();
                for (int i = p.ReadInt(); i > 0; i--)
                {
                    string nome = p.ReadString();
                    Vector3 cor = p.ReadVector3();
                    tabela[nome] = new Color(cor.x, cor.y, cor.z);
                }
                tabelas.Add(tabela);
            }
            return tabelas;
        }
    }
}
