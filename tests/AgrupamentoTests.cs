using System.Collections.Generic;
using System.Linq;
using Cartografo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Testes
{
    // Detalhe pelo zoom (Agrupamento, DicaDoMapa) e os pinos do jogo filtrados (IconesDoJogo).
    public class AgrupamentoTests : Base
    {
        // O que estes testes mudam nas opções, para voltar ao fim.
        private readonly (bool zoom, float longe, float perto, string ocultos, string grupos, string estrelas) antes;

        public AgrupamentoTests() => antes = (Plugin.DetalhePeloZoom.Value, Plugin.VistaDeLonge.Value, Plugin.VistaDePerto.Value,
            Plugin.TiposOcultos.Value, Plugin.GruposOcultos.Value, Plugin.TiposDestacados.Value);

        public override void Dispose()
        {
            Input.SetMouseButton(1, false);
            Input.mousePosition = Vector3.zero;
            Plugin.DetalhePeloZoom.Value = antes.zoom;
            Plugin.VistaDeLonge.Value = antes.longe;
            Plugin.VistaDePerto.Value = antes.perto;
            Plugin.TiposOcultos.Value = antes.ocultos;
            Plugin.GruposOcultos.Value = antes.grupos;
            Plugin.TiposDestacados.Value = antes.estrelas;
            base.Dispose();
        }

        // O mapa grande aberto na altura dada (LargeZoom × 24 576 m), centrado no jogador.
        private void Grande(float metros)
        {
            mundo.Mapa.SetMapMode(Minimap.MapMode.Large);
            mundo.Mapa.LargeZoom = metros / 24576f;
            mundo.Quadros(0.2f);
        }

        private static bool Visivel(Minimap.PinData p) => p.m_uiElement != null && p.m_uiElement.gameObject.activeInHierarchy;

        // O lugar de uma posição do mundo na imagem do mapa grande, como o jogo o calcula.
        private Vector2 Lugar(Vector3 pos)
        {
            mundo.Mapa.WorldToMapPoint(pos, out float x, out float y);
            return mundo.Mapa.MapPointToLocalGuiPos(x, y, mundo.Mapa.m_mapImageLarge);
        }

        private static Vector2 NaTela(Minimap.PinData p) => RectTransformUtility.WorldToScreenPoint(null, p.m_uiElement.position);

        // O número (×n) desenhado junto do ícone, ou null.
        private static string Numero(Minimap.PinData p)
        {
            Transform caixa = p.m_uiElement.Find("SharedMap_Numero");
            return caixa != null && caixa.gameObject.activeSelf ? caixa.GetComponentInChildren<Text>(true).text : null;
        }

        private static List<Minimap.PinData> Pinos(string tipo) =>
            Marcadores.Pontos.Values.Where(p => p.Tipo.Id == tipo).OrderBy(p => p.Id).Select(p => p.Pino).ToList();

        // A dica sobre o mapa: o título e o corpo, ou null se não está à mostra.
        private string Dica()
        {
            Transform dica = mundo.Mapa.m_largeRoot.transform.Find("SharedMap_Dica");
            return dica != null && dica.gameObject.activeSelf ? string.Join("\n", dica.GetComponentsInChildren<Text>(true).Select(t => t.text)) : null;
        }

        [Fact]
        public void DeLongeJuntaComNumeroDicaEZoomDePertoMostraTodos()
        {
            Novo("AgrupamentoZoom", vazio: true);
            Tipo cripta = Catalogo.PorId["cripta"];
            foreach (Vector3 onde in new[] { new Vector3(1000f, 0f, 0f), new Vector3(1100f, 0f, 0f), new Vector3(1050f, 0f, 80f), new Vector3(-1000f, 0f, -500f) })
            {
                Rede.Achei(cripta, onde);
            }
            mundo.Quadros(0.5f);
            Grande(2457.6f);
            List<Minimap.PinData> pinos = Pinos("cripta");
            Assert.Equal(4, pinos.Count);
            // As três de perto viram um ícone só, com ×3; a longe fica sozinha, sem número.
            List<Minimap.PinData> junto = pinos.Take(3).Where(Visivel).ToList();
            Assert.Single(junto);
            Assert.Equal("×3", Numero(junto[0]));
            Assert.True(Visivel(pinos[3]));
            Assert.Null(Numero(pinos[3]));

            // O cursor sobre o ícone junto mostra a dica com a contagem.
            Input.mousePosition = NaTela(junto[0]);
            mundo.Quadros(0.1f);
            Assert.Contains(Localization.instance.Localize(cripta.NomeNoFiltro) + " ×3", Dica());

            // Clique direito nele: o mapa centra no meio do grupo e chega mais perto.
            float zoom = mundo.Mapa.LargeZoom;
            Input.SetMouseButton(1, true);
            Engine.Frame();
            Input.SetMouseButton(1, false);
            mundo.Quadros(0.1f);
            Assert.Equal(zoom * 0.45f, mundo.Mapa.LargeZoom, 4);
            Assert.Equal(1050f, mundo.Mapa.m_mapOffset.x, 1);
            Assert.Equal(4, Pinos("cripta").Count);

            // Na vista de perto, cada marcador à vista aparece no seu lugar, com o seu nome; o de fora da vista não é desenhado.
            Grande(600f);
            Assert.All(pinos.Take(3), p => Assert.True(Visivel(p) && p.m_NamePinData.PinNameGameObject.activeSelf && Numero(p) == null));
            Assert.All(pinos.Take(3), p => Assert.Equal(Lugar(p.m_pos), p.m_uiElement.anchoredPosition));
            Assert.False(Visivel(pinos[3]) || pinos[3].m_NamePinData?.PinNameGameObject.activeInHierarchy == true);

            // Sem o detalhe pelo zoom, de longe também aparecem todos.
            Plugin.DetalhePeloZoom.Value = false;
            Grande(2457.6f);
            Assert.All(pinos, p => Assert.True(Visivel(p) && Numero(p) == null));
        }

        // O pino do Haldor que o jogo pôs pelo local Vendor_BlackForest, se está no mapa.
        private bool HaldorNoMapa() => mundo.Mapa.m_pins.Any(p => p.m_icon == mundo.Mapa.GetLocationIcon("Vendor_BlackForest"));

        [Fact]
        public void FiltroEscondeEDevolveMercadorEPinoDeMissao()
        {
            Novo("AgrupamentoMercador");
            Minimap.PinData missao = mundo.Mapa.AddPin(new Vector3(-300f, 0f, -200f), Minimap.PinType.Hildir2, "Hildir", false, false);
            Grande(2457.6f);
            Assert.True(HaldorNoMapa());
            Assert.True(Visivel(missao));

            Plugin.TiposOcultos.Value = "comerciante,pinos_missao";
            mundo.Quadros(0.2f);
            Assert.False(HaldorNoMapa());
            Assert.False(Visivel(missao));

            Plugin.TiposOcultos.Value = "";
            mundo.Quadros(0.2f);
            Assert.True(HaldorNoMapa());
            Assert.True(Visivel(missao));
        }

        [Fact]
        public void GruposDesligadosEscondemCadaUmEPinoDeMissaoEscondidoNaoEObstaculo()
        {
            Novo("AgrupamentoMissao");
            mundo.Quadros(0.2f);
            Vector3 q = new Vector3(-300f, 0f, -200f);
            Minimap.PinData missao = mundo.Mapa.AddPin(q, Minimap.PinType.Hildir1, "", false, false);
            Marcadores.Adicionar(900, "cripta", q);
            Minimap.PinData cripta = Marcadores.Pontos[900].Pino;
            Grande(2457.6f);
            // O pino de missão ocupa o lugar: a cripta em cima dele não cabe e espera o zoom.
            Assert.True(Visivel(missao));
            Assert.False(Visivel(cripta));

            Plugin.GruposOcultos.Value = "missoes";
            mundo.Quadros(0.2f);
            Assert.False(Visivel(missao));
            Assert.True(HaldorNoMapa());
            Assert.True(Visivel(cripta));
            Assert.Equal(NaTela(missao), NaTela(cripta));

            Plugin.GruposOcultos.Value = "mercadores";
            mundo.Quadros(0.2f);
            Assert.False(HaldorNoMapa());
            Assert.True(Visivel(missao));
            Assert.False(Visivel(cripta));
        }

        // Um mundo vazio, de nome próprio (o servidor guarda os pontos por mundo), em que o servidor já mandou
        // a lista (que limpa os marcadores) antes dos pontos do teste.
        private void Vazio(string nome)
        {
            Novo(nome, vazio: true);
            mundo.Quadros(0.2f);
            Assert.True(Rede.Pronto);
        }

        [Fact]
        public void JuntaPeloRaioDaFaixaDeZoomSoMesmoTipoEFixosDePerto()
        {
            Vazio("AgrupamentoRaio");
            // A 2 457,6 m de altura (k = 0,44 px/m): de longe junta até 455 m, no médio até 341 m, fixos até 74 m.
            Marcadores.Adicionar(1, "cripta", new Vector3(-1500f, 0f, 400f));
            Marcadores.Adicionar(2, "cripta", new Vector3(-1100f, 0f, 400f));
            Marcadores.Adicionar(3, "draugr", new Vector3(-1300f, 0f, 600f));
            Marcadores.Adicionar(4, "base", new Vector3(800f, 0f, -600f));
            Marcadores.Adicionar(5, "base", new Vector3(850f, 0f, -600f));
            Marcadores.Adicionar(6, "base", new Vector3(1000f, 0f, -600f));
            Grande(2457.6f);
            Assert.Equal("×2", Numero(Pinos("cripta").Single(Visivel)));
            Assert.True(Visivel(Marcadores.Pontos[3].Pino));
            Assert.Equal(new[] { "×2", null }, Pinos("base").Where(Visivel).Select(Numero).OrderBy(n => n == null));
            Assert.Contains("Large map view: 2458 m (Longe). Last zoomed-out layout: 4 icons, 4 placed (2 with a count), 0 waiting for zoom.", Agrupamento.Resumo());

            // A mesma altura na faixa do meio: as criptas a 400 m já não se juntam, as bases seguem iguais.
            Plugin.VistaDeLonge.Value = 3000f;
            mundo.Quadros(0.1f);
            Assert.All(Pinos("cripta"), p => Assert.True(Visivel(p) && Numero(p) == null));
            Assert.Equal(2, Pinos("base").Count(Visivel));
            Assert.Contains("(Medio)", Agrupamento.Resumo());
        }

        [Fact]
        public void TipoRaroVemAntesEEstrelaGuardaOLugar()
        {
            Vazio("AgrupamentoEstrela");
            Vector3 a = new Vector3(500f, 0f, 300f);
            Marcadores.Adicionar(1, "cripta", a);
            Marcadores.Adicionar(2, "cripta", new Vector3(-800f, 0f, 300f));
            Marcadores.Adicionar(3, "cripta", new Vector3(-780f, 0f, 300f));
            Marcadores.Adicionar(4, "draugr", a);
            Grande(2457.6f);
            // Sem estrela, o draugr (1 pino) vem antes das criptas (3) e a cripta do mesmo lugar espera o zoom.
            Minimap.PinData cripta = Marcadores.Pontos[1].Pino, draugr = Marcadores.Pontos[4].Pino;
            Assert.True(Visivel(draugr));
            Assert.False(Visivel(cripta));
            Assert.Contains("3 icons, 2 placed (1 with a count), 1 waiting for zoom.", Agrupamento.Resumo());
            Input.mousePosition = NaTela(draugr);
            mundo.Quadros(0.1f);
            Assert.Contains(Localization.instance.Localize("$vc_ui_tip_waiting") + " " + Localization.instance.Localize("$location_forestcrypt"), Dica());

            Plugin.TiposDestacados.Value = "cripta";
            mundo.Quadros(0.1f);
            Assert.True(Visivel(cripta));
            Assert.False(Visivel(draugr));
        }

        [Fact]
        public void NenhumIconeDesenhadoSobreOutro()
        {
            Vazio("AgrupamentoSobreposicao");
            string[] tipos = { "cripta", "draugr", "cobre", "estanho", "torre", "anao" };
            System.Random sorte = new System.Random(7);
            for (int i = 0; i < 90; i++)
            {
                Marcadores.Adicionar(100 + i, tipos[i % tipos.Length], new Vector3(sorte.Next(-1800, 1800), 0f, sorte.Next(-1000, 1000)));
            }
            foreach (float altura in new[] { 2457.6f, 1228.8f })
            {
                Grande(altura);
                List<Vector2> icones = mundo.Mapa.m_pins.Where(Visivel).Select(NaTela).ToList();
                Assert.InRange(icones.Count, 10, 80);
                Assert.Contains(mundo.Mapa.m_pins.Where(Visivel), p => Numero(p) != null);
                for (int i = 0; i < icones.Count; i++)
                    for (int j = i + 1; j < icones.Count; j++)
                        Assert.False(Mathf.Abs(icones[i].x - icones[j].x) < 32f && Mathf.Abs(icones[i].y - icones[j].y) < 32f, $"{icones[i]} {icones[j]}");
            }
        }
    }
}
