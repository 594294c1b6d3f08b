/*
 * Drives the place detector through a simulated world. A crypt counts after about two seconds of
 * steady looking, if it is large enough on screen for the picture's contrast, near the centre, not
 * hidden, and not interrupted by a menu or the large map. Walking into its area reports it at
 * once. Hovering the crosshair reports copper rocks and giant remains, which become tissue when a
 * brain lies near the ribs and marble otherwise. Beds mark a base only with enough comfort, and a
 * base point is later removed on the server and on clients once its bed or its comfort is gone.
 * Each test starts a fresh world, and Dispose resets the static screen and inventory state.
 */
using System.Linq;
using BepInEx.Logging;
using Cartografo;
using UnityEngine;
using Xunit;

namespace Testes
{
    /// <summary>A descoberta de lugares pela vista, pela área e pela mira, e as bases das camas.</summary>
    public class DetectorTests : Base
    {
        /// <summary>
        /// Unit +z: the tests place crypts along the z axis and look along it.
        /// </summary>
        private static readonly Vector3 Frente = new Vector3(0f, 0f, 1f);

        /// <summary>
        /// Pintar writes into the static Screen.Pixels and one test opens the inventory; both are
        /// shared statics that would leak into the next test.
        /// </summary>
        public override void Dispose()
        {
            InventoryGui.Visible = false;
            System.Array.Clear(Screen.Pixels);
            base.Dispose();
        }

        /// <summary>
        /// Runs two frames on the new world before the test places anything.
        /// </summary>
        private void Comecar(string nome)
        {
            Novo(nome, vazio: true);
            Engine.Frame();
            Engine.Frame();
        }

        /// <summary>
        /// Null when no point of that type exists, which is how the tests ask whether a place was
        /// found.
        /// </summary>
        private static Marcadores.Ponto Ponto(string tipo) => Marcadores.Pontos.Values.FirstOrDefault(p => p.Tipo.Id == tipo);

        /// <summary>
        /// Substring match over every log line, so a message only needs to contain the text.
        /// </summary>
        private static bool Logou(string texto) => ManualLogSource.Lines.Any(l => l.Contains(texto));

        // Olha por tanto tempo e depois vira as costas, o que zera o tempo de olhar.
        private bool Visto(Vector3 onde, Vector3 direcao, float segundos)
        {
            mundo.Olhar(onde, direcao);
            mundo.Quadros(segundos);
            mundo.Olhar(onde, -direcao);
            mundo.Quadros(0.3f);
            return Ponto("cripta") != null;
        }

        // A tela: cinza por igual, ou a caixa do lugar clara sobre o fundo escuro.
        private void Pintar(Bounds? caixa)
        {
            // Starts from the extremes so the first projected corner sets the box. With no box the
            // loop never runs and every pixel turns grey.
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; caixa.HasValue && i < 8; i++)
            {
                Vector3 c = caixa.Value.center, e = caixa.Value.extents;
                // The three low bits of i choose minus or plus extents per axis. For example, i =
                // 5 (binary 101) gives +x, -y, +z.
                Vector3 p = mundo.Camera.WorldToScreenPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                (x0, y0, x1, y1) = (Mathf.Min(x0, p.x), Mathf.Min(y0, p.y), Mathf.Max(x1, p.x), Mathf.Max(y1, p.y));
            }
            Color32[] tela = Screen.Pixels;
            for (int i = 0; i < tela.Length; i++)
            {
                // Pixels are taken as rows of Screen.width, compared with WorldToScreenPoint
                // results in the same pixel units.
                int x = i % Screen.width, y = i / Screen.width;
                bool dentro = x >= x0 && x <= x1 && y >= y0 && y <= y1;
                // Uniform 128 gives a flat, low-contrast screen. 255 inside and 0 outside the box
                // gives the highest contrast.
                byte v = !caixa.HasValue ? (byte)128 : dentro ? (byte)255 : (byte)0;
                tela[i] = new Color32(v, v, v, 255);
            }
        }

        /// <summary>
        /// First throws when no instance of that prefab lies within 5 m horizontally.
        /// </summary>
        private static GameObject Perto(string prefab, Vector3 onde) =>
            ZNetScene.instance.m_instances.Values.First(v => v.name.StartsWith(prefab) && Utils.DistanceXZ(v.transform.position, onde) < 5f).gameObject;

        [Fact]
        public void CriptaOlhadaPeloTempoGanhaPontoAvisoELog()
        {
            Comecar("detector-cripta");
            mundo.Local("Crypt2", new Vector3(0f, 0f, 40f), new Vector3(12f, 8f, 12f));
            mundo.Olhar(Vector3.zero, Frente);
            mundo.Quadros(2f);

            Marcadores.Ponto ponto = Ponto("cripta");
            Assert.NotNull(ponto);
            Assert.Equal(new Vector3(0f, 0f, 40f), ponto.Pos);
            Assert.Contains(mundo.Jogador.m_messages, m => m.text == "$msg_pin_added: $vc_crypt");
            Assert.True(Logou("Descoberta cripta a 40 m (seen: cripta: size "));
        }

        [Fact]
        public void CriptaPequenaForaDoCentroEscondidaOuOlhadaPoucoNaoConta()
        {
            Comecar("detector-vista");
            mundo.Local("Crypt2", new Vector3(0f, 0f, 60f), new Vector3(12f, 8f, 12f));
            // A 700 m ela ocupa 1% da altura da tela, menos que qualquer mínimo.
            Assert.False(Visto(new Vector3(0f, 0f, -640f), Frente, 2.5f));
            // Virada 35 graus, fica na tela mas fora da área central.
            Assert.False(Visto(Vector3.zero, new Vector3(-0.574f, 0f, 0.819f), 2.5f));
            // A 40 by 20 wall at z = 30 stands between the camera and the crypt.
            GameObject muro = mundo.Objeto("muro", new Vector3(0f, 0f, 30f), new Vector3(40f, 20f, 1f));
            Assert.False(Visto(Vector3.zero, Frente, 2.5f));
            Object.Destroy(muro);
            // One second is too short and two are enough, so the required time lies between them;
            // each Visto turns away, so the times do not add up.
            Assert.False(Visto(Vector3.zero, Frente, 1f));
            Assert.True(Visto(Vector3.zero, Frente, 2f));
        }

        [Fact]
        public void ContrasteAltoDeixaContarUmaCriptaMenor()
        {
            Comecar("detector-contraste");
            // A 150 m ela tem 4,8% da altura: pouco para o mínimo de baixo contraste (8%), bastante para o alto (1,5%).
            Location cripta = mundo.Local("Crypt2", new Vector3(0f, 0f, 150f), new Vector3(12f, 8f, 12f));
            Pintar(null);
            Assert.False(Visto(Vector3.zero, Frente, 3f));
            // Pintar projects the box through the current camera, so the view must face the crypt
            // before the box is painted.
            mundo.Olhar(Vector3.zero, Frente);
            Pintar(cripta.GetComponentInChildren<Collider>().bounds);
            Assert.True(Visto(Vector3.zero, Frente, 3f));
        }

        [Fact]
        public void MenuAbertoZeraOTempoDeOlhar()
        {
            Comecar("detector-menu");
            mundo.Local("Crypt2", new Vector3(0f, 0f, 40f), new Vector3(12f, 8f, 12f));
            mundo.Olhar(Vector3.zero, Frente);
            mundo.Quadros(1f);
            InventoryGui.Visible = true;
            mundo.Quadros(0.3f);
            InventoryGui.Visible = false;
            mundo.Quadros(1f);
            mundo.Mapa.SetMapMode(Minimap.MapMode.Large);
            mundo.Quadros(0.3f);
            mundo.Mapa.SetMapMode(Minimap.MapMode.Small);
            mundo.Quadros(1f);
            // Two seconds of looking were each cut to one by the inventory and then by the large
            // map. Only one second has passed since the last reset, so the interruptions reset the
            // time rather than pause it.
            Assert.Null(Ponto("cripta"));
            mundo.Quadros(1f);
            // With a second more, two uninterrupted seconds are reached.
            Assert.NotNull(Ponto("cripta"));
        }

        [Fact]
        public void EntrarReportaNaHoraSemRepetirConhecidoNemInterior()
        {
            Comecar("detector-area");
            mundo.Local("Crypt2", new Vector3(0f, 0f, 100f), new Vector3(12f, 8f, 12f));
            mundo.Local("Crypt3", new Vector3(15f, 0f, 100f), new Vector3(12f, 8f, 12f));
            // This crypt sits 3500 m up; the later view stands under it in x and z.
            mundo.Local("Crypt4", new Vector3(-100f, 3500f, 0f), new Vector3(12f, 8f, 12f));
            // De costas para a cripta, dentro da área: conta no primeiro passo, sem tempo de olhar.
            mundo.Olhar(new Vector3(0f, 0f, 95f), -Frente);
            mundo.Quadros(0.3f);
            // Facing away from the crypt, only being inside the area can explain this point.
            Assert.Equal(new Vector3(0f, 0f, 100f), Assert.Single(Marcadores.Pontos.Values).Pos);
            Assert.True(Logou("(entered the area)"));
            // Outra cripta a 15 m (Raio 20) já é conhecida; uma em interior não conta.
            mundo.Olhar(new Vector3(15f, 0f, 95f), -Frente);
            mundo.Quadros(1f);
            mundo.Olhar(new Vector3(-100f, 0f, 0f), -Frente);
            mundo.Quadros(1f);
            Assert.Single(Marcadores.Pontos.Values);
            // Only one discovery was logged, so neither the nearby crypt nor the high one produced
            // a message.
            Assert.Single(ManualLogSource.Lines, l => l.Contains("Descoberta cripta"));
        }

        [Fact]
        public void MiraReportaCobreETecidoNoCerebro()
        {
            Comecar("detector-mira");
            GameObject rocha = mundo.Objeto("rock4_copper", new Vector3(4f, 0f, 6f), new Vector3(3f, 2f, 3f));
            GameObject costelas = mundo.Objeto("giant_ribs", new Vector3(100f, 0f, 0f), new Vector3(6f, 4f, 6f));
            mundo.Objeto("giant_brain", new Vector3(110f, 0f, 5f), new Vector3(2f, 2f, 2f));
            GameObject longe = mundo.Objeto("giant_ribs", new Vector3(300f, 0f, 0f), new Vector3(6f, 4f, 6f));
            mundo.Quadros(1.5f);

            mundo.Jogador.m_hovering = rocha;
            mundo.Quadros(0.3f);
            Assert.Equal(new Vector3(4f, 0f, 6f), Ponto("cobre")?.Pos);
            // (4, 0, 6) is √52 ≈ 7.2 m from the origin, logged as 7 m.
            Assert.True(Logou("Descoberta cobre a 7 m (crosshair)"));

            mundo.Jogador.m_hovering = costelas;
            mundo.Quadros(0.3f);
            // The point goes to the brain's position, not the ribs'. The brain is √125 ≈ 11.2 m
            // from these ribs.
            Assert.Equal(new Vector3(110f, 0f, 5f), Ponto("tecido")?.Pos);
            Assert.Null(Ponto("marmore"));
            Assert.True(Logou("(crosshair on a giant with soft tissue)"));
            // Sem cérebro a 25 m, as costelas são mármore.
            mundo.Jogador.m_hovering = longe;
            mundo.Quadros(0.3f);
            // Cleared so the hover does not carry into later frames.
            mundo.Jogador.m_hovering = null;
            Assert.Equal(new Vector3(300f, 0f, 0f), Ponto("marmore")?.Pos);
        }

        [Fact]
        public void CamaComConforto4MarcaBaseE3Nao()
        {
            Comecar("detector-base");
            // The two beds differ only in Cama's second argument; from the test's expectations,
            // only the one at +60 qualifies as a base.
            mundo.Cama(new Vector3(-60f, 0f, 0f), 0);
            mundo.Cama(new Vector3(60f, 0f, 0f), 1);
            // The view stands 5 m from the bed at -60 and faces it, and two seconds pass without a
            // base.
            mundo.Olhar(new Vector3(-55f, 0f, 0f), new Vector3(-1f, 0f, 0f));
            mundo.Quadros(2f);
            Assert.Null(Ponto("base"));
            mundo.Olhar(new Vector3(55f, 0f, 0f), new Vector3(1f, 0f, 0f));
            mundo.Quadros(1.5f);
            Assert.Equal(new Vector3(60f, 0f, 0f), Ponto("base")?.Pos);
            Assert.Contains(mundo.Jogador.m_messages, m => m.text == "$msg_pin_added: $vc_base");
        }

        [Fact]
        public void BaseSemCamaConfortavelSaiDoServidorEDosClientes()
        {
            Comecar("detector-base-perdida");
            Vector3 a = new Vector3(0f, 0f, 20f), b = new Vector3(200f, 0f, 0f);
            GameObject camaA = mundo.Cama(a, 1);
            mundo.Cama(b, 1);
            mundo.Olhar(a - new Vector3(0f, 0f, 5f), -Frente);
            mundo.Quadros(1.5f);
            mundo.Olhar(b - new Vector3(5f, 0f, 0f), -Frente);
            mundo.Quadros(0.3f);
            int idA = Marcadores.Pontos.Values.Single(p => p.Pos == a).Id, idB = Marcadores.Pontos.Values.Single(p => p.Pos == b).Id;
            // The peer joins after both bases exist, so its VC_Removed messages show removals
            // reaching clients.
            mundo.Rede.AddPeer(77, "Outro");
            ZRoutedRpc.instance.m_outbox.Clear();

            // A cama de A é destruída longe do jogador; em B sai a cadeira e o conforto cai para 3, com o jogador perto.
            ZNetScene.instance.Destroy(camaA);
            ZNetScene.instance.Destroy(Perto("chair", b - new Vector3(3f, 0f, 0f)));
            mundo.Quadros(9f, 0.25f);
            // Nine seconds after the loss both points still stand, so removal is not immediate.
            Assert.Equal(2, Marcadores.Pontos.Count);
            mundo.Quadros(12f, 0.25f);

            // By 21 seconds both are gone: bed A because its object was destroyed, and B because
            // its comfort dropped.
            Assert.Empty(Marcadores.Pontos);
            Assert.True(Logou($"Ponto {idA} removido (objeto destruído)"));
            Assert.True(Logou($"Ponto {idB} removido (base sem cama ou sem conforto 4)"));
            int[] sumidos = Saidas(77, "VC_Removed").Select(p => p.ReadInt()).ToArray();
            // Sorted, because the order of the two removals is not asserted.
            Assert.Equal(new[] { idA, idB }, sumidos.OrderBy(i => i));
        }
    }
}
