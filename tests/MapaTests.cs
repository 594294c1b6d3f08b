using System.Linq;
using BepInEx.Logging;
using Cartografo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Testes
{
    /// <summary>O menu do ponto, a barra de grupos com as listas de tipos e os filtros do mapa.</summary>
    public class MapaTests : Base
    {
        public override void Dispose()
        {
            Plugin.TiposOcultos.Value = Plugin.ClassesOcultas.Value = Plugin.GruposOcultos.Value = Plugin.TiposDestacados.Value = "";
            base.Dispose();
        }

        private void Comecar(string nome)
        {
            Novo(nome, vazio: true);
            // O cliente local manda o olá e recebe a lista (vazia) de pontos.
            Engine.Frame();
            Engine.Frame();
        }

        // Um ponto achado por outro jogador: o servidor local o guarda e manda VC_New a todos.
        private static Marcadores.Ponto Achar(string tipo, float x, float z)
        {
            Vector3 pos = new Vector3(x, 0f, z);
            ZPackage pacote = new ZPackage();
            pacote.Write(tipo);
            pacote.Write(pos);
            ZRoutedRpc.instance.DeliverFrom(2, "VC_Found", pacote);
            return Marcadores.Pontos.Values.Single(p => p.Pos == pos);
        }

        private void AbrirMapa()
        {
            mundo.Mapa.SetMapMode(Minimap.MapMode.Large);
            Engine.Frame();
        }

        // Um objeto ativo do mapa grande, pelo nome.
        private Transform No(string nome) =>
            mundo.Mapa.m_largeRoot.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == nome);

        // O botão cujo texto é o do token (ou, num chip, o texto seguido da contagem).
        private static Transform Rotulo(Transform em, string token)
        {
            string texto = Localization.instance.Localize(token);
            return em.GetComponentsInChildren<Text>().First(t => t.text == texto || t.text.StartsWith(texto + " ·")).transform.parent;
        }

        private Transform AbrirMenu(Marcadores.Ponto ponto)
        {
            Engine.Frame();
            Clicar(ponto.Pino.m_uiElement, 1);
            return No("SharedMap_Menu");
        }

        // O X e a exclusão do primeiro ponto que o servidor manda a quem entra com esta conta.
        private static (bool x, bool excluido) Marcas(long peer, string conta)
        {
            ZPackage ola = new ZPackage();
            ola.Write(5);
            ola.Write(conta);
            ZRoutedRpc.instance.DeliverFrom(peer, "VC_Hello", ola);
            ZPackage tudo = ZRoutedRpc.instance.m_outbox.Last(o => o.target == peer && o.method == "VC_All").package;
            tudo.ReadBool();
            tudo.ReadBool();
            Assert.Equal(1, tudo.ReadInt());
            tudo.ReadInt();
            tudo.ReadString();
            tudo.ReadVector3();
            return (tudo.ReadBool(), tudo.ReadBool());
        }

        [Fact]
        public void MenuDoPontoRiscaParaTodosEEscondeSoParaMim()
        {
            Comecar("MapaMenu");
            mundo.Rede.AddPeer(2, "Outro");
            Marcadores.Ponto ponto = Achar("cobre", 300f, 300f);
            AbrirMapa();
            ZRoutedRpc.instance.m_outbox.Clear();

            Transform menu = AbrirMenu(ponto);
            Assert.NotNull(Rotulo(menu, "$vc_ui_hide"));
            Clicar(Rotulo(menu, "$vc_ui_cross"));
            Assert.Null(No("SharedMap_Menu"));
            // O servidor manda o X a todos: ao outro jogador e a este mapa.
            var (alvo, metodo, pacote) = ZRoutedRpc.instance.m_outbox.Single(o => o.method == "VC_Crossed");
            Assert.Equal((2L, "VC_Crossed", ponto.Id, true), (alvo, metodo, pacote.ReadInt(), pacote.ReadBool()));
            Assert.True(ponto.ComX);
            Assert.True(ponto.Pino.m_checkedElement.activeSelf);

            menu = AbrirMenu(ponto);
            Assert.NotNull(Rotulo(menu, "$vc_ui_uncross"));
            Clicar(Rotulo(menu, "$vc_ui_hide"));
            Assert.Equal(Marcadores.AlfaExcluido, ponto.Pino.m_iconElement.color.a);
            // O servidor guardou a exclusão só para esta conta; o X vale para todas.
            Assert.Equal((true, true), Marcas(3, UserInfo.GetLocalUser().UserId.ToString()));
            Assert.Equal((true, false), Marcas(4, "Steam_1"));

            menu = AbrirMenu(ponto);
            Clicar(Rotulo(menu, "$vc_ui_restore"));
            Clicar(Rotulo(AbrirMenu(ponto), "$vc_ui_uncross"));
            Assert.False(ponto.Pino.m_checkedElement.activeSelf);
            Assert.Equal(1f, ponto.Pino.m_iconElement.color.a);
            Assert.Equal((false, false), Marcas(3, UserInfo.GetLocalUser().UserId.ToString()));
        }

        [Fact]
        public void CliqueQueFechaOMenuNaoChegaAoPinoDoJogo()
        {
            Comecar("MapaFechar");
            Marcadores.Ponto ponto = Achar("cobre", 300f, 300f);
            Minimap.PinData meu = mundo.Mapa.AddPin(new Vector3(-600f, 0f, -300f), Minimap.PinType.Icon0, "meu", true, false);
            AbrirMapa();
            Vector2 sobreOMeu = Centro(meu.m_uiElement);

            Assert.NotNull(AbrirMenu(ponto));
            Clicar(sobreOMeu, 1);
            Assert.Null(No("SharedMap_Menu"));
            Assert.Contains(meu, mundo.Mapa.m_pins);
            Assert.NotNull(AbrirMenu(ponto));
            Clicar(sobreOMeu, 0);
            Assert.Null(No("SharedMap_Menu"));
            Assert.False(meu.m_checked);
            // Sem menu, os cliques são do jogo: o esquerdo risca e o direito apaga.
            Clicar(sobreOMeu, 0);
            Assert.True(meu.m_checked);
            Clicar(sobreOMeu, 1);
            Assert.DoesNotContain(meu, mundo.Mapa.m_pins);
        }

        [Fact]
        public void BarraLigaEDesligaGruposEAbreAListaDeTipos()
        {
            Comecar("MapaBarra");
            Marcadores.Ponto cobre = Achar("cobre", 300f, 300f);
            AbrirMapa();
            Transform grupo = No("Grupo_minerios");
            Text quantos = grupo.Find("Quantos").GetComponentInChildren<Text>();
            Assert.Equal("1", quantos.text);

            Clicar(grupo);
            Assert.Equal("minerios", Plugin.GruposOcultos.Value);
            Assert.Null(cobre.Pino);
            Clicar(grupo);
            Assert.Equal("", Plugin.GruposOcultos.Value);
            Assert.NotNull(cobre.Pino);

            // A dica aparece sobre o grupo com o mouse em cima e some quando ele sai.
            Input.mousePosition = new Vector3(960f, 950f, 0f);
            Engine.Frame();
            Assert.Null(No("SharedMap_Dica"));
            Input.mousePosition = Centro(grupo);
            Engine.Frame();
            Assert.Equal(Localization.instance.Localize("$vc_group_ores"), No("SharedMap_Dica").GetComponentInChildren<Text>().text);

            // O clique direito abre a lista do grupo e o segundo a fecha; a seta também abre.
            Clicar(grupo, 1);
            Assert.NotNull(No("SharedMap_Lista"));
            Clicar(grupo, 1);
            Assert.Null(No("SharedMap_Lista"));
            Clicar(grupo.Find("Lista"));
            Assert.NotNull(No("SharedMap_Lista")?.Find("Tipo_cobre"));
        }

        [Fact]
        public void ListaDeTiposMudaFiltrosEstrelasEClasses()
        {
            Comecar("MapaLista");
            Marcadores.Ponto cobre = Achar("cobre", 300f, 300f);
            Marcadores.Ponto casa = Achar("casa", -300f, 300f);
            AbrirMapa();
            Clicar(No("Grupo_minerios"), 1);
            // A contagem do cabeçalho é o segundo texto da lista, depois do nome do grupo.
            string Cabecalho() => No("SharedMap_Lista").Cast<Transform>().Where(t => t.name == "Texto").ElementAt(1).GetComponent<Text>().text;
            Assert.Equal("1", Cabecalho());

            Clicar(No("SharedMap_Lista").Find("Tipo_cobre/Estrela"));
            Assert.Equal("cobre", Plugin.TiposDestacados.Value);
            Assert.NotNull(cobre.Pino);
            Clicar(No("SharedMap_Lista").Find("Tipo_cobre/Nome"));
            Assert.Equal("cobre", Plugin.TiposOcultos.Value);
            Assert.Null(cobre.Pino);
            Assert.Equal("0", Cabecalho());
            Clicar(Rotulo(No("SharedMap_Lista"), "$vc_ui_all_types"));
            Assert.Equal("", Plugin.TiposOcultos.Value);
            Assert.NotNull(cobre.Pino);
            Assert.Equal("1", Cabecalho());

            Clicar(Rotulo(No("SharedMap_Lista"), "$vc_ui_only_group"));
            Assert.Equal(string.Join(",", GruposDaBarra.Todos.Where(g => g != GruposDaBarra.Minerios).Select(g => g.Id)), Plugin.GruposOcultos.Value);
            Assert.Null(casa.Pino);
            Assert.NotNull(cobre.Pino);
            Clicar(Rotulo(No("Mestre"), "$vc_ui_none"));
            Assert.Equal(string.Join(",", GruposDaBarra.Todos.Select(g => g.Id)), Plugin.GruposOcultos.Value);
            Assert.Null(cobre.Pino);
            Clicar(Rotulo(No("Mestre"), "$vc_ui_all"));
            Assert.Equal("", Plugin.GruposOcultos.Value);
            Assert.NotNull(cobre.Pino);
            Assert.NotNull(casa.Pino);

            // Nas estruturas, o chip de uma classe a esconde, e "todos os tipos" a traz de volta.
            Clicar(No("Grupo_estruturas"), 1);
            Clicar(Rotulo(No("SharedMap_Lista"), "$vc_ui_hostile"));
            Assert.Equal("inimigos", Plugin.ClassesOcultas.Value);
            Assert.Null(casa.Pino);
            Clicar(Rotulo(No("SharedMap_Lista"), "$vc_ui_all_types"));
            Assert.Equal("", Plugin.ClassesOcultas.Value);
            Assert.NotNull(casa.Pino);
        }

        [Fact]
        public void PontosChegamComAClasseEOFiltroDeClassesSoTiraEstruturas()
        {
            Comecar("MapaClasses");
            mundo.Local("SwampHut1", new Vector3(-3000f, 0f, -3000f), new Vector3(8f, 4f, 8f));
            Marcadores.Ponto vazio = Achar("casa", -3000f, -3000f);
            Marcadores.Ponto hostil = Achar("casa", 3000f, -3000f);
            Marcadores.Ponto neutro = Achar("dvergr", 3000f, 3000f);
            Marcadores.Ponto chefe = Achar("chefe_eikthyr", -3000f, 3000f);
            Marcadores.Ponto minerio = Achar("cobre", 0f, 3000f);
            Assert.Equal(new[] { Classe.Vazio, Classe.Inimigos, Classe.Neutros, Classe.Sozinho, Classe.Nenhuma },
                new[] { vazio, hostil, neutro, chefe, minerio }.Select(p => p.Classe));

            Plugin.ClassesOcultas.Value = "vazio";
            Assert.Null(vazio.Pino);
            Assert.NotNull(hostil.Pino);
            Plugin.ClassesOcultas.Value = "inimigos,neutros,vazio";
            Assert.All(new[] { vazio, hostil, neutro }, p => Assert.Null(p.Pino));
            Assert.All(new[] { chefe, minerio }, p => Assert.NotNull(p.Pino));
            Plugin.ClassesOcultas.Value = "";
            Assert.All(new[] { vazio, hostil, neutro, chefe, minerio }, p => Assert.NotNull(p.Pino));

            // Cada tipo sem item tem o seu ícone na DLL: nenhum pino cai no ícone reserva do jogo.
            float x = -2000f;
            foreach (Tipo tipo in Catalogo.Lista.Where(t => !t.Pseudo && t.ItemDoIcone == null))
            {
                Minimap.PinData pino = Achar(tipo.Id, x += 100f, -1500f).Pino;
                Assert.NotNull(pino.m_icon);
                Assert.NotEqual(mundo.Mapa.GetSprite(Minimap.PinType.Icon3), pino.m_icon);
            }
            Assert.DoesNotContain(Carga.Concat(ManualLogSource.Lines), l => l.Contains("Ícone não encontrado"));

            // Um tipo que pega o ícone de um item e chega antes do banco de itens fica com o reserva,
            // e ganha o seu quando o banco acorda (nenhum outro teste pede o ícone deste tipo).
            Object.Destroy(mundo.Banco);
            Marcadores.Ponto fader = Achar("chefe_fader", 2000f, -1500f);
            Assert.Equal(mundo.Mapa.GetSprite(Minimap.PinType.Icon3), fader.Pino.m_icon);
            GameObject trofeu = mundo.Prefab("TrophyFader", typeof(ItemDrop));
            trofeu.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(16f, 16f)) };
            GameObject banco = mundo.Prefab("ObjectDB", typeof(ObjectDB));
            banco.GetComponent<ObjectDB>().m_items.Add(trofeu);
            banco.SetActive(true);
            Plugin.TiposOcultos.Value = "chefe_fader";
            Plugin.TiposOcultos.Value = "";
            Assert.NotEqual(mundo.Mapa.GetSprite(Minimap.PinType.Icon3), fader.Pino.m_icon);
        }

        [Fact]
        public void FiltrosGravamNaOrdemDoCatalogoELidosDeVoltaValem()
        {
            Comecar("MapaRegras");
            var t = Catalogo.PorId;
            Marcadores.Filtrar(new[] { t["estanho"], t["cobre"], t["casa"] }, false);
            Marcadores.Filtrar(new[] { t["casa"] }, true);
            Assert.Equal("cobre,estanho", Plugin.TiposOcultos.Value);
            Assert.True(Marcadores.Filtrado(t["estanho"]));
            Assert.False(Marcadores.Filtrado(t["casa"]));
            Marcadores.FiltrarGrupos(new[] { GruposDaBarra.Spawns, GruposDaBarra.Bases }, false);
            Assert.Equal("bases,spawns", Plugin.GruposOcultos.Value);
            Assert.True(Marcadores.GrupoDesligado(GruposDaBarra.Bases));
            // A classe dos chefes não entra no filtro.
            Marcadores.FiltrarClasses(new[] { Classe.Vazio, Classe.Sozinho, Classe.Inimigos }, false);
            Assert.Equal("inimigos,vazio", Plugin.ClassesOcultas.Value);
            Marcadores.Destacar(t["prata"], true);
            Marcadores.Destacar(t["cobre"], true);
            Marcadores.Destacar(t["prata"], false);
            Marcadores.Destacar(t["estanho"], true);
            Assert.Equal("cobre,estanho", Plugin.TiposDestacados.Value);
            Assert.True(Marcadores.Destacado(t["cobre"]));

            // Escrito à mão no cfg: espaços, vazios, maiúsculas e nomes desconhecidos.
            Plugin.TiposOcultos.Value = " prata , ,";
            Assert.True(Marcadores.Filtrado(t["prata"]));
            Assert.False(Marcadores.Filtrado(t["cobre"]));
            Plugin.ClassesOcultas.Value = " NEUTROS ,sozinho,xyz";
            Assert.True(Marcadores.ClasseFiltrada(Classe.Neutros));
            Assert.False(Marcadores.ClasseFiltrada(Classe.Vazio));
            Assert.False(Marcadores.ClasseFiltrada(Classe.Sozinho));

            // Oculto: tipo e grupo escondem sempre; a classe só nas estruturas e só se o ponto tem classe.
            Assert.True(Marcadores.Oculto(t["casa"], Classe.Neutros));
            Assert.False(Marcadores.Oculto(t["casa"], Classe.Nenhuma));
            Assert.False(Marcadores.Oculto(t["cripta"], Classe.Neutros));
            Assert.True(Marcadores.Oculto(t["prata"], Classe.Nenhuma));
            Assert.True(Marcadores.Oculto(t["anao"], Classe.Nenhuma));
        }
    }
}
