/*
 * Tests how portals reach the map and the tag-entry window. The server packs each portal's id,
 * name and partner into VC_Portals messages, the client turns them into pins, and a drawer in the
 * text-input panel lists names by section. Each test starts an empty world with Novo, places
 * portals with mundo.Portal and pairs them with ConnectPortals. It then reads what left the outbox
 * for peer 7 through Pecas, which decodes the packages in the order the client reads the fields.
 * Tests that switch PortaisNoMapa off restore it in a finally block, because the setting is
 * reached through the Plugin class and is shared by every test in the process.
 */
using System.Collections.Generic;
using System.Linq;
using Cartografo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Testes
{
    public class PortaisTests : Base
    {
        /// <summary>
        /// Route name used both to pick outgoing calls out of the outbox and to deliver captured
        /// packages back to the client.
        /// </summary>
        private const string Rpc = "VC_Portals";

        [Fact]
        public void PortaisViramPinosComTagESemParMeioTransparente()
        {
            Novo(vazio: true);
            mundo.Rede.AddPeer(7, "Ana");
            mundo.Portal(new Vector3(20f, 0f, 20f), "casa");
            mundo.Portal(new Vector3(-30f, 0f, 10f), "casa");
            mundo.Portal(new Vector3(10f, 0f, -40f), "mina");
            mundo.Jogo.ConnectPortals();
            mundo.Quadros(0.2f);

            // O servidor mandou a lista ao outro jogador, com as duas "casa" pareadas entre si.
            var pecas = Pecas(7);
            Assert.Single(pecas);
            // A list this short fits in one piece, so that piece is both the start and the end.
            var (inicio, fim, portais) = pecas[0];
            Assert.True(inicio && fim);
            Assert.Equal(3, portais.Count);
            var casas = portais.Where(p => p.Nome == "casa").ToList();
            // Pairing is symmetric: each casa's Par is the other casa's Id.
            Assert.Equal(casas[1].Id, casas[0].Par);
            Assert.Equal(casas[0].Id, casas[1].Par);
            Assert.True(portais.Single(p => p.Nome == "mina").Par.IsNone());

            var pinos = mundo.Mapa.m_pins.Where(p => p.m_name == "casa" || p.m_name == "mina").ToList();
            Assert.Equal(3, pinos.Count);
            Assert.All(pinos, p => Assert.NotNull(p.m_iconElement));
            Assert.All(pinos.Where(p => p.m_name == "casa"), p => Assert.Equal(1f, p.m_iconElement.color.a));
            // Only the unpaired mina is drawn with the reduced alpha; the paired pins stay fully
            // opaque.
            Assert.Equal(PinosDePortal.AlfaSemPar, pinos.Single(p => p.m_name == "mina").m_iconElement.color.a);

            // Nada mudou: nada é mandado de novo.
            ZRoutedRpc.instance.m_outbox.Clear();
            // The outbox was just cleared, so any VC_Portals found now would have come from this
            // second call.
            mundo.Jogo.ConnectPortals();
            Assert.Empty(Pecas(7));

            // Com "Portals on map" desligado, o servidor manda uma lista vazia e os pinos somem.
            try
            {
                Plugin.PortaisNoMapa.Value = false;
                mundo.Quadros(0.1f);
                Assert.Empty(Assert.Single(Pecas(7)).Portais);
                Assert.DoesNotContain(mundo.Mapa.m_pins, p => p.m_name == "casa" || p.m_name == "mina");
            }
            finally
            {
                // Restored even when an assert fails, so later tests see portals on the map again.
                Plugin.PortaisNoMapa.Value = true;
            }
        }

        [Fact]
        public void RetratoVaiEmPedacosEUmPortalDestruidoRefazALista()
        {
            Novo(vazio: true);
            mundo.Rede.AddPeer(7, "Ana");
            Engine.Frame();
            var portais = new List<TeleportWorld>();
            // 251 portals are one more than the 250 the first piece carries, which forces a second
            // piece holding just one.
            for (int i = 0; i < 251; i++)
            {
                portais.Add(mundo.Portal(new Vector3(i * 10f, 0f, 2000f), "p" + i));
            }
            mundo.Jogo.ConnectPortals();
            // Saidas returns fresh copies, so these packages stay unread and can be delivered
            // again below, while Pecas reads its own copies.
            var velhos = Saidas(7, Rpc);
            var pecas = Pecas(7);
            Assert.Equal(new[] { (true, false, 250), (false, true, 1) }, pecas.Select(p => (p.Inicio, p.Fim, p.Portais.Count)));
            Assert.Equal(251, Portais.Lista.Count);

            // Um portal destruído: no quadro seguinte vai a lista refeita, agora num pedaço só.
            ZRoutedRpc.instance.m_outbox.Clear();
            // Both the ZDO and its GameObject are removed, so the portal is gone from the world
            // data and the scene before the next frame rebuilds the list.
            ZDO morto = portais[0].m_nview.GetZDO();
            ZDOID id = morto.m_uid;
            ZDOMan.instance.DestroyZDO(morto);
            Object.Destroy(portais[0].gameObject);
            Engine.Frame();
            var nova = Assert.Single(Pecas(7));
            Assert.True(nova.Inicio && nova.Fim);
            Assert.Equal(250, nova.Portais.Count);
            Assert.DoesNotContain(nova.Portais, p => p.Id == id);
            Assert.Equal(250, Portais.Lista.Count);

            // O cliente descarta um pedaço sem o de início, e só troca a lista no último pedaço.
            long servidor = ZRoutedRpc.instance.m_id;
            // Trace: piece 1 arriving alone has no start flag, so it is dropped and 250 remain;
            // piece 0 opens a new list but is not the end, so 250 still remain; piece 1 then
            // closes it and the list becomes the old 251.
            ZRoutedRpc.instance.DeliverFrom(servidor, Rpc, velhos[1]);
            Assert.Equal(250, Portais.Lista.Count);
            ZRoutedRpc.instance.DeliverFrom(servidor, Rpc, velhos[0]);
            Assert.Equal(250, Portais.Lista.Count);
            ZRoutedRpc.instance.DeliverFrom(servidor, Rpc, velhos[1]);
            Assert.Equal(251, Portais.Lista.Count);
        }

        [Fact]
        public void GavetaMostraAsSecoesOsMapasEUsaONomeClicado()
        {
            Novo(vazio: true);
            mundo.Portal(new Vector3(20f, 0f, 20f), "casa");
            mundo.Portal(new Vector3(-30f, 0f, 10f), "casa");
            mundo.Portal(new Vector3(50f, 0f, 0f), "casa");
            mundo.Portal(new Vector3(10f, 0f, -40f), "mina");
            mundo.Portal(new Vector3(-60f, 0f, -40f), "Lago");
            TeleportWorld este = mundo.Portal(new Vector3(0f, 0f, 5f), "");
            mundo.Jogo.ConnectPortals();
            Engine.Frame();

            // Interacting with the unnamed portal opens the tag window, which is where the drawer
            // is attached.
            este.Interact(mundo.Jogador, false, false);
            Transform gaveta = mundo.Janela.m_panel.transform.Find("SharedMap_ListaDePortais");
            Assert.NotNull(gaveta);
            // The filter keeps the names and the section headers with their counts and drops texts
            // that begin with "(". With three casa portals, two form the pair and the third is
            // listed as repeated.
            Assert.Equal(new[] { T("available") + " (2)", "Lago", "mina", T("pairs") + " (1)", "casa", T("repeated") + " (1)", "casa" },
                Textos(gaveta).Where(t => t == "casa" || t == "Lago" || t == "mina" || t.EndsWith(")") && !t.StartsWith("(")));

            // O mouse sobre o par mostra os dois mapas; fora da lista, nenhum.
            Apontar(Linha(gaveta, T("pairs")));
            Assert.True(gaveta.Find("SharedMap_MapaDoPortal0").gameObject.activeSelf);
            Assert.True(gaveta.Find("SharedMap_MapaDoPortal1").gameObject.activeSelf);
            Apontar(Linha(gaveta, T("available")));
            Assert.True(gaveta.Find("SharedMap_MapaDoPortal0").gameObject.activeSelf);
            Assert.False(gaveta.Find("SharedMap_MapaDoPortal1").gameObject.activeSelf);

            // Um clique na linha disponível "mina" dá esse nome ao portal e fecha a janela.
            Clicar(Linha(gaveta, "mina"));
            Assert.Equal("mina", este.m_nview.GetZDO().GetString(ZDOVars.s_tag));
            Assert.False(mundo.Janela.m_panel.activeSelf);
            // Unity's overloaded == treats a destroyed object as null, which Assert.Null, checking
            // the plain reference, would not see.
            Assert.True(gaveta == null);
        }

        [Fact]
        public void GavetaOrdenaSemNomeNoFimMarcaEsteEFechaQuandoNaoEPortal()
        {
            Novo(vazio: true);
            mundo.Portal(new Vector3(20f, 0f, 20f), "casa");
            mundo.Portal(new Vector3(-30f, 0f, 10f), "casa");
            mundo.Portal(new Vector3(10f, 0f, -40f), "b");
            mundo.Portal(new Vector3(-10f, 0f, -40f), "");
            mundo.Portal(new Vector3(-60f, 0f, -40f), "A");
            TeleportWorld este = mundo.Portal(new Vector3(0f, 0f, 5f), "casa");
            mundo.Jogo.ConnectPortals();
            Engine.Frame();

            // Asking for text with the portal as receiver opens the drawer just as Interact does.
            TextInput.instance.RequestText(este, "$piece_portal_tag", 10);
            Transform gaveta = mundo.Janela.m_panel.transform.Find("SharedMap_ListaDePortais");
            var textos = Textos(gaveta);
            int disponiveis = textos.IndexOf(T("available") + " (3)");
            // The unnamed portal is shown under the noname label, after the named ones.
            Assert.Equal(new[] { "A", "b", T("noname") }, textos.GetRange(disponiveis + 1, 3));
            // Este, com o nome de um par, aparece como repetido e com a nota "(this)".
            int repetidos = textos.IndexOf(T("repeated") + " (1)");
            Assert.True(repetidos > textos.IndexOf(T("pairs") + " (1)"));
            Assert.Equal(new[] { "casa", T("leftover"), T("this") }, textos.Skip(repetidos + 1));
            // Uma linha fora da seção de disponíveis não usa o nome.
            Clicar(Linha(gaveta, T("this")));
            Assert.True(mundo.Janela.m_panel.activeSelf);

            // Pedir texto para o que não é portal fecha a gaveta.
            mundo.Janela.RequestText(new Placa(), "$sign", 10);
            Assert.True(gaveta == null);

            // Com "Portals on map" desligado, a gaveta não abre.
            try
            {
                Plugin.PortaisNoMapa.Value = false;
                este.Interact(mundo.Jogador, false, false);
                Assert.Null(mundo.Janela.m_panel.transform.Find("SharedMap_ListaDePortais"));
            }
            finally
            {
                Plugin.PortaisNoMapa.Value = true;
            }
        }

        /// <summary>
        /// A minimal TextReceiver that is not a portal, used to check that such a request closes
        /// the drawer.
        /// </summary>
        private sealed class Placa : TextReceiver
        {
            public string GetText() => "";
            public void SetText(string text) { }
        }

        /// <summary>
        /// The three fields the tests check from each decoded portal record.
        /// </summary>
        private sealed class Lido
        {
            public ZDOID Id, Par;
            public string Nome;
        }

        // As mensagens VC_Portals para o par, lidas como o cliente as lê.
        private static List<(bool Inicio, bool Fim, List<Lido> Portais)> Pecas(long par)
        {
            var pecas = new List<(bool, bool, List<Lido>)>();
            foreach (ZPackage p in Saidas(par, Rpc))
            {
                bool inicio = p.ReadBool(), fim = p.ReadBool();
                var lidos = new List<Lido>();
                // Each record holds an id, an int, a position, a name, a second string and the
                // partner id. The unchecked fields are still read so that the following fields are
                // read from the right position.
                for (int i = p.ReadInt(); i > 0; i--)
                {
                    var lido = new Lido { Id = p.ReadZDOID() };
                    p.ReadInt();
                    p.ReadVector3();
                    lido.Nome = p.ReadString();
                    p.ReadString();
                    lido.Par = p.ReadZDOID();
                    lidos.Add(lido);
                }
                pecas.Add((inicio, fim, lidos));
            }
            return pecas;
        }

        /// <summary>
        /// Adds the $vc_portal_ prefix, so tests compare against the same localized text the drawer
        /// shows.
        /// </summary>
        private static string T(string chave) => Localization.instance.Localize("$vc_portal_" + chave);

        // Os textos da lista, de cima para baixo e da esquerda para a direita, como estão desenhados.
        private static List<string> Textos(Transform gaveta) =>
            gaveta.GetComponentsInChildren<Text>().Where(t => t.transform.parent.name is "Conteudo" or "Linha")
                .OrderByDescending(t => Mathf.Round(Centro(t.rectTransform).y)).ThenBy(t => Centro(t.rectTransform).x)
                .Select(t => t.text).ToList();

        // A linha onde está o texto (para um título, a primeira linha da sua seção, logo abaixo).
        private static RectTransform Linha(Transform gaveta, string texto)
        {
            // Section headers carry a count in parentheses, so "pairs" also matches "pairs (1)".
            Text t = gaveta.GetComponentsInChildren<Text>().First(x => x.text == texto || x.text.StartsWith(texto + " ("));
            if (t.transform.parent.name == "Linha")
            {
                return (RectTransform)t.transform.parent;
            }
            // A header sits above its section, so the first row of that section is the Linha whose
            // center is the highest one still below the header.
            float y = Centro(t.rectTransform).y;
            return gaveta.GetComponentsInChildren<RectTransform>().Where(r => r.name == "Linha" && Centro(r).y < y)
                .OrderByDescending(r => Centro(r).y).First();
        }
    }
}
