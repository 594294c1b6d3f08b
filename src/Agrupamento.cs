using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo;

/// <summary>Junta, no mapa visto de longe, os pinos de um mesmo tipo que ficam perto.</summary>
internal static class Agrupamento
{
    /// <summary>Raio de junção com o mapa inteiro na tela.</summary>
    private const float RaioDeLonge = 200f;

    /// <summary>Raio de junção com o mapa visto de mais perto.</summary>
    private const float RaioNoMedio = 150f;

    /// <summary>Raio de junção dos tipos fixos da barra (<see cref="GruposDaBarra.Fixo"/>).</summary>
    private const float RaioDeEncostar = 32.4f;

    /// <summary>Folga entre uma célula e a seguinte, em pixels, para as caixas não se tocarem.</summary>
    private const float Folga = 3f;

    /// <summary>Quanto, a mais, ocupa a célula de um tipo pequeno.</summary>
    private const float MargemDasPequenas = 108f;

    /// <summary>A caixa do nome do portal: a distância acima do centro, a altura e a largura de cada letra.</summary>
    private const float TopoDoNome = 19f;
    private const float AlturaDoNome = 20f;
    private const float LarguraPorLetra = 9f;

    /// <summary>O lado de cada célula da grade que indexa as caixas ocupadas, em pixels.</summary>
    private const float CelulaDaGrade = 64f;

    /// <summary>Quanto mais perto vai o zoom depois de apertar o clique em um grupo.</summary>
    private const float AproximarNoClique = 0.45f;

    private const float FolgaDoCursor = 6f;

    /// <summary>Onde escrever, e de que cor, o número de pinos da célula.</summary>
    private const string NomeDoNumero = "SharedMap_Numero";
    private const float AlturaDoNumero = 17f;
    private static readonly Color CorDoNumero = new Color(1f, 0.7f, 0.24f, 1f);
    private static readonly Color FundoDoNumero = new Color(0.055f, 0.04f, 0.024f, 0.88f);

    /// <summary>
    /// Onde tentar a célula quando o lugar dela bate em outra: o lugar, e depois oito direções,
    /// a 12 e a 24 pixels.
    /// </summary>
    private static readonly Vector2[] Tentativas = MontarTentativas();

    /// <summary>Sobe a cada mudança de opção, para montar de novo as árvores.</summary>
	private static int versao = 1;
	private static int versaoDasArvores;
	private static Minimap mapaDasArvores;
	private static bool mexeuNosPinos;
	private static bool erroAvisado;
	private static readonly Dictionary<Tipo, Arvore> Arvores = new Dictionary<Tipo, Arvore>();

    /// <summary>Quantos pinos há de cada tipo, para ordenar os aglomerados.</summary>
	private static readonly Dictionary<Tipo, int> Quantos = new Dictionary<Tipo, int>();
	private static readonly List<Item> Itens = new List<Item>();

    /// <summary>Os pinos que o agrupamento controla, que não contam como obstáculo.</summary>
    private static readonly HashSet<Minimap.PinData> DoMod = new HashSet<Minimap.PinData>();
    private static List<Aglomerado> aglomerados = new List<Aglomerado>();
    private static float zoomDaConta = -1f;
	private static int versaoDaConta = -1;
	private static int pinosDaConta = -1;
    private static float alturaDaConta = -1f;
	private static readonly Dictionary<Minimap.PinData, Aglomerado> PorPino = new Dictionary<Minimap.PinData, Aglomerado>();

    /// <summary>Posição de cada tipo em <see cref="Catalogo.Lista"/>.</summary>
	private static readonly Dictionary<Tipo, int> OrdemNoCatalogo = new Dictionary<Tipo, int>();

    /// <summary>Refaz o agrupamento quando uma opção muda.</summary>
    internal static void Ligar()
    {
        Plugin.DetalhePeloZoom.SettingChanged += (_, __) => Sujo();
        Plugin.VistaDeLonge.SettingChanged += (_, __) => Sujo();
        Plugin.VistaDePerto.SettingChanged += (_, __) => Sujo();
    }

    internal static void Sujo()
    {
        versao++;
        // Asks for a pin update, so the new version is laid out on the next pass.
        if (Minimap.instance != null) Minimap.instance.m_pinUpdateRequired = true;
    }

    /// <summary>A altura do mapa, em metro do mundo, do jeito que <c>WorldToMapPoint</c> mede a escala dele.</summary>
    internal static float Altura(Minimap mapa) => mapa.LargeZoom * mapa.m_textureSize * mapa.m_pixelSize;

    /// <summary>Em que faixa de zoom se está (<see cref="Nivel"/>), pela altura do mapa.</summary>
    internal static Nivel NivelDa(float altura)
    {
        float perto = Plugin.VistaDePerto.Value;
        // The far threshold is clamped to at least the near one, so the bands never cross.
        float longe = Mathf.Max(Plugin.VistaDeLonge.Value, perto);
        // For example, with near 3000 and far 8000, a height of 5000 is Medio.
        return altura > longe ? Nivel.Longe : altura > perto ? Nivel.Medio : Nivel.Perto;
    }

    /// <summary>Se o agrupamento vale: mapa grande, opção ligada e zoom afastado.</summary>
    internal static bool Ativo(Minimap mapa)
    {
        return mapa != null && mapa.m_mode == Minimap.MapMode.Large && Plugin.DetalhePeloZoom.Value && NivelDa(Altura(mapa)) != Nivel.Perto;
    }

    /// <summary>O aglomerado cujo ícone, já mudado de lugar, está mais perto do cursor.</summary>
    internal static Aglomerado SobOCursor(Minimap mapa)
    {
        if (!Ativo(mapa) || PorPino.Count == 0) return null;
        Vector2 cursor = ZInput.pointerPosition;
        // The 24-pixel reach follows the canvas scale. At a scale of 0.5 it is 12 screen pixels.
        float folga = 24f * mapa.m_pinRootLarge.lossyScale.x;
        Aglomerado sob = null;
        foreach (KeyValuePair<Minimap.PinData, Aglomerado> par in PorPino)
        {
            RectTransform icone = par.Key.m_uiElement;
            if (icone == null || !icone.gameObject.activeInHierarchy) continue;
            // The null camera suits a screen-space overlay canvas.
            float distancia = Vector2.Distance(RectTransformUtility.WorldToScreenPoint(null, icone.position), cursor);
            if (distancia >= folga) continue;
            // Shrinking the reach keeps only the nearest icon found so far.
            folga = distancia;
            sob = par.Value;
        }
        return sob;
    }

	/// <summary>Aproxima o mapa no aglomerado sob o cursor, centrado nele.</summary>
	internal static bool AproximarSobOCursor(Minimap mapa)
    {
		Aglomerado alvo = SobOCursor(mapa);
		// A single pin is never zoomed into, and the click is left to the game.
		if (alvo == null || alvo.Itens.Count < 2 || Player.m_localPlayer == null) return false;
		// m_mapOffset is measured from the local player, which is why a player is required above.
		mapa.m_mapOffset = alvo.Centro - Player.m_localPlayer.transform.position;
        // A smaller LargeZoom means a closer view. For example, 0.8 becomes 0.36.
        mapa.LargeZoom *= AproximarNoClique;
        // Forces UpdatePins, so the postfix lays the map out again at the new zoom.
        mapa.m_pinUpdateRequired = true;
        return true;
    }

    internal static string Resumo()
    {
        var mapa = Minimap.instance;
        if (mapa == null) return "Detail by zoom: no map yet.";
        float altura = Altura(mapa);
        int naTela = aglomerados.Count(a => a.NaTela);
        int agrupados = aglomerados.Count(a => a.NaTela && a.Itens.Count > 1);
        int esperando = aglomerados.Count(a => !a.NaTela);
        return $@"Detail by zoom: {(Plugin.DetalhePeloZoom.Value ? "on" : "off")}. Large map view: {altura:0} m ({NivelDa(altura)}). "
            + $@"Last zoomed-out layout: {aglomerados.Count} icons, {naTela} placed ({agrupados} with a count), {esperando} waiting for zoom.";
    }

    // -----------------------------------------------------------------
    // O mapa a cada quadro
    // -----------------------------------------------------------------

    /// <summary>Esconde os pinos agrupados e desenha cada aglomerado no seu lugar, com o número de pinos.</summary>
    private static void Aplicar(Minimap mapa)
    {
        if (mapa.m_mode != Minimap.MapMode.Large) return;
        if (!Ativo(mapa)) { Restaurar(); return; }
        if (mapaDasArvores != mapa || versaoDasArvores != versao) MontarArvores(mapa);
        Rect tela = mapa.m_mapImageLarge.rectTransform.rect;
        // The layout is in world position times k, so panning moves every box together and needs
        // no new layout. Only a change of zoom, tree version, pin count or view height triggers
        // it.
        if (zoomDaConta != mapa.LargeZoom || versaoDaConta != versaoDasArvores || pinosDaConta != mapa.m_pins.Count || alturaDaConta != tela.height)
        {
			float altura = Altura(mapa);
			// k is pixels per world metre. For example, a 1000-pixel-tall view over 10000 m gives
			// k = 0.1.
			Calcular(mapa, NivelDa(altura), tela.height / altura);
            zoomDaConta = mapa.LargeZoom;
            versaoDaConta = versaoDasArvores;
            pinosDaConta = mapa.m_pins.Count;
			alturaDaConta = tela.height;
        }
        // Rebuilt on every pass, only for clusters that got an icon, so clicks never reach a stale
        // cluster.
        PorPino.Clear();
        foreach (Aglomerado aglomerado in aglomerados)
        {
            aglomerado.Exibido = null;
            Vector2 lugar = Vector2.zero;
			if (aglomerado.NaTela)
            {
                // O centro é a média das posições do mundo, e não bate com a posição de um pino só.
                mapa.WorldToMapPoint(aglomerado.Centro, out float pX, out float pZ);
                lugar = mapa.MapPointToLocalGuiPos(pX, pZ, mapa.m_mapImageLarge) + aglomerado.Desvio;
            }
            // The shifted spot is checked against the image rect. A cluster outside it shows none
            // of its pins.
            if (aglomerado.NaTela && lugar.x >= 0f && lugar.x <= tela.width && lugar.y >= 0f && lugar.y <= tela.height)
            {
                // Mostra o pino mais perto do centro do aglomerado.
                float menor = float.MaxValue;
                foreach (Item item in aglomerado.Itens)
                {
                    // Pins without a UI element are skipped. If none has one, Exibido stays null
                    // and nothing is drawn.
                    if (item.Pino.m_uiElement == null)
                        continue;
                    float distancia = (item.Pos - aglomerado.Centro).sqrMagnitude;
                    if (distancia < menor) { menor = distancia; aglomerado.Exibido = item; }
                }
            }
            foreach (Item item in aglomerado.Itens)
            {
                if (item.Pino.m_uiElement == null) continue;
                // Every item but the shown one is hidden.
                bool icone = ReferenceEquals(item, aglomerado.Exibido);
                Mostrar(item.Pino, icone, icone && item.Tipo == Catalogo.Portal); // Só o portal mostra o nome
            }
            if (aglomerado.Exibido == null) continue;
            Desenhar(aglomerado, lugar);
			// Keyed by the visible pin, so SobOCursor finds the cluster through its icon.
			PorPino[aglomerado.Exibido.Pino] = aglomerado;
		}
		// Marks that pins were hidden, so Restaurar knows to undo it.
		mexeuNosPinos = true;
	}

	/// <summary>
	/// Devolve o mapa ao jogo: desfaz só o que o agrupamento fez, e os pinos que o jogo pôs na vista voltam à
	/// mostra, com o nome e sem número. Os que o jogo tirou da vista não têm marcador e ficam como estão.
	/// </summary>
	private static void Restaurar()
    {
        PorPino.Clear();
        // PorPino is cleared even when nothing was changed.
        if (!mexeuNosPinos) return;
        mexeuNosPinos = false;
        foreach (Item item in Itens)
        {
            // The game laid out no marker for a pin off the view or filtered out.
            if (item.Pino.m_uiElement == null) continue;
            // A count of 1 hides the number box.
            Mostrar(item.Pino, true, true);
            Numero(item.Pino, 1);
        }
    }

    // -----------------------------------------------------------------
    // Os pinos do mod
    // -----------------------------------------------------------------

    /// <summary>Junta os pinos dos pontos e dos portais e monta uma árvore de junção para cada tipo.</summary>
    private static void MontarArvores(Minimap mapa)
    {
        // Restaurar runs before Itens is cleared, so pins hidden under the old list are shown
        // again.
        Restaurar();
        Itens.Clear();
        DoMod.Clear();
		foreach (Marcadores.Ponto ponto in Marcadores.Pontos.Values)
        {
            if (ponto.Pino != null)
                Itens.Add(new Item { Pino = ponto.Pino, Tipo = ponto.Tipo, Pos = ponto.Pos, Ponto = ponto, Ordem = ponto.Id });
        }
        // Portals count their Ordem up from this value, so in MenorOrdem ties they come after any
        // point whose Id is below it.
        int ordem = 1073741823;
        foreach ((Minimap.PinData pino, string nome, bool semPar) in PinosDePortal.Pinos())
        {
            if (pino != null) Itens.Add(new Item { Pino = pino, Tipo = Catalogo.Portal, Pos = pino.m_pos, Nome = nome, SemPar = semPar, Ordem = ordem++ });
        }
        Arvores.Clear();
        Quantos.Clear();
        foreach (IGrouping<Tipo, Item> grupo in Itens.GroupBy(item => item.Tipo))
        {
            var lista = grupo.ToList();
            Arvores[grupo.Key] = new Arvore(lista);
            Quantos[grupo.Key] = lista.Count;
        }
		// Pins in DoMod are not counted as obstacles for the clusters that contain them.
		foreach (Item item in Itens) DoMod.Add(item.Pino);
		mapaDasArvores = mapa;
		versaoDasArvores = versao;
	}

	/// <summary>
	/// Forma os aglomerados da visão atual, cortando a árvore de cada tipo no raio da faixa de zoom, e põe
	/// cada um na tela: no lugar dele, ou numa das <see cref="Tentativas"/> ao lado se bater em outra caixa.
	/// O que não cabe em lugar nenhum fica fora da tela, guardado no aglomerado em que bateu.
	/// </summary>
	private static void Calcular(Minimap mapa, Nivel nivel, float k)
    {
        float raio = nivel == Nivel.Longe ? RaioDeLonge : RaioNoMedio;
        var saida = new List<Aglomerado>();
        foreach (KeyValuePair<Tipo, Arvore> entrada in Arvores)
        {
            bool fixo = GruposDaBarra.Fixo(entrada.Key);
            // The radius is given in screen pixels and turned into world metres. With k = 0.1, 200
            // pixels join pins up to 2000 m apart.
            float bolha = (fixo ? RaioDeEncostar : raio) / k;
            foreach (List<Item> bolinha in entrada.Value.Cortar(bolha))
            {
                Vector3 centro = Vector3.zero;
                int menorOrdem = int.MaxValue;
                foreach (Item item in bolinha) { centro += item.Pos; menorOrdem = Mathf.Min(menorOrdem, item.Ordem); }
	            saida.Add(new Aglomerado { Tipo = entrada.Key, Itens = bolinha, Centro = centro / bolinha.Count, MenorOrdem = menorOrdem });
            }
        }
        // The sorted order decides who is placed first. Earlier clusters take the free spots, and
        // later ones move or drop out.
        saida.Sort(Comparar);
        var usado = new Ocupacao();
        // Game pins are placed first with no owner. A cluster that can only hit one of them is
        // pushed off the screen and is stored in no cluster.
        foreach (Minimap.PinData pino in mapa.m_pins)
        {
            if (!Obstaculo(mapa, pino)) continue;
            // Double-size pins take a box twice as wide.
            float lado = mapa.m_pinSizeLarge * (pino.m_doubleSize ? 2f : 1f);
            usado.Por(Caixa(new Vector2(pino.m_pos.x * k, pino.m_pos.z * k), lado), null);
        }
		foreach (Aglomerado aglomerado in saida)
        {
            Vector2 meio = new Vector2(aglomerado.Centro.x * k, aglomerado.Centro.z * k);
            bool fixo = GruposDaBarra.Fixo(aglomerado.Tipo);
            bool pequena = GruposDaBarra.Pequena(aglomerado.Tipo) && !Marcadores.Destacado(aglomerado.Tipo);
            // A small type takes 36 + 108 = 144 pixels.
            float lado = Marcadores.TamanhoNoMapa + (pequena ? MargemDasPequenas : 0f);
            Aglomerado bateu = usado.Dono(Caixas(aglomerado, meio, lado), out bool colide);
            Vector2? desvio = null;
            // Fixed types keep their spot even when they collide, and they still take up their
            // boxes.
            if (!colide || fixo) desvio = Vector2.zero;
            else for (int t = 1; t < Tentativas.Length && !desvio.HasValue; t++)
                {
                    // Only whether the box collides matters here, not who owns the box it hits.
                    _ = usado.Dono(Caixas(aglomerado, meio + Tentativas[t], lado), out bool outraColide);
                    if (!outraColide) desvio = Tentativas[t];
                }
            if (!desvio.HasValue)
            {
                // O que não coube em lugar nenhum sai da tela e fica com o aglomerado em que bateu.
                aglomerado.NaTela = false;
                // The hidden pins go to the owner of the first box that was hit. When that box is
                // a game pin the owner is null and nothing is stored.
                bateu?.NaoCouberam.AddRange(aglomerado.Itens);
            }
            else
            {
                aglomerado.NaTela = true;
                aglomerado.Desvio = desvio.Value;
                // The boxes are placed at the shifted spot, not the original one.
                foreach (Rect caixa in Caixas(aglomerado, meio + desvio.Value, lado))
                    usado.Por(caixa, aglomerado);
            }
        }
        aglomerados = saida;
    }

    /// <returns>Negativo se <paramref name="a"/> vem antes de <paramref name="b"/>.</returns>
    private static int Comparar(Aglomerado a, Aglomerado b)
    {
        int faixaA = Faixa(a.Tipo), faixaB = Faixa(b.Tipo);
        if (faixaA != faixaB) return faixaA.CompareTo(faixaB);
		// Band 0 follows the catalogue order. The other bands put types with fewer pins in total
		// first, so rare types get placed before common ones.
		int naFaixa = faixaA == 0 ? OrdemDoTipo(a.Tipo).CompareTo(OrdemDoTipo(b.Tipo)) : Quantos[a.Tipo].CompareTo(Quantos[b.Tipo]);
		if (naFaixa != 0) return naFaixa;
		// Types with the same count are ordered by the catalogue.
		int noCatalogo = OrdemDoTipo(a.Tipo).CompareTo(OrdemDoTipo(b.Tipo));
		if (noCatalogo != 0) return noCatalogo;
		// Bigger clusters come first. Between equal sizes, the cluster whose oldest pin has the
		// smallest Ordem wins.
		int tamanho = b.Itens.Count.CompareTo(a.Itens.Count);
		return tamanho != 0 ? tamanho : a.MenorOrdem.CompareTo(b.MenorOrdem); // Do mais antigo para o mais novo
	}

    /// <summary>
    /// A posição do tipo em <see cref="Catalogo.Lista"/>, e <see cref="int.MaxValue"/> para o que não está nela.
    /// </summary>
	private static int OrdemDoTipo(Tipo tipo)
    {
        // Filled once, on first use, and then kept.
        if (OrdemNoCatalogo.Count == 0)
            for (int i = 0; i < Catalogo.Lista.Count; i++) OrdemNoCatalogo[Catalogo.Lista[i]] = i;
        // Types outside the catalogue sort last.
        return OrdemNoCatalogo.TryGetValue(tipo, out int ordem) ? ordem : int.MaxValue;
    }

    /// <returns>0 para o que a barra põe fixo, 1 para o destacado, 3 para o pequeno, 2 para o resto.</returns>
    private static int Faixa(Tipo tipo) =>
		GruposDaBarra.Fixo(tipo) ? 0 : Marcadores.Destacado(tipo) ? 1 : GruposDaBarra.Pequena(tipo) ? 3 : 2;

	/// <summary>Se um pino do jogo ocupa a tela e os aglomerados têm de desviar dele.</summary>
	private static bool Obstaculo(Minimap mapa, Minimap.PinData pino)
    {
        if (DoMod.Contains(pino) || pino.m_worldSize > 0f) return false; // Do mod ou pino de área
        var tipo = pino.m_type;
        if (tipo == Minimap.PinType.Shout || (tipo >= Minimap.PinType.Player && tipo <= Minimap.PinType.EventArea)) return false; // Grito, jogadores, eventos, ping e área
        // The bounds check covers pin types beyond the filter array, which stay obstacles.
        if ((int)pino.m_type < mapa.m_visibleIconTypes.Length && !mapa.m_visibleIconTypes[(int)pino.m_type]) return false; // Filtro de pinos do jogo
        if (pino.m_ownerID != 0 && mapa.m_sharedMapDataFade <= 0f) return false; // Pino compartilhado escondido, o mesmo critério do UpdatePins
        if (pino.m_type >= Minimap.PinType.Hildir1 && pino.m_type <= Minimap.PinType.Hildir3 && Marcadores.Escondido(Catalogo.PinosDeMissao)) return false; // Pino de missão escondido pelo filtro do mod
        return true;
    }

    private static Rect Caixa(Vector2 meio, float lado) => new Rect(meio.x - lado / 2f, meio.y - lado / 2f, lado, lado);

    /// <summary>As caixas de um aglomerado na tela: a do ícone e, no portal, a do nome acima dele.</summary>
    private static List<Rect> Caixas(Aglomerado aglomerado, Vector2 meio, float lado)
    {
        var caixas = new List<Rect> { Caixa(meio, lado) };
        if (aglomerado.Tipo == Catalogo.Portal)
        {
            // Only the first portal's name sizes the box.
            string nome = aglomerado.Itens[0].Nome ?? "";
            // Width is 9 pixels per letter, with at least 6 letters, plus 12. A 4-letter name
            // gives 66 and a 10-letter name gives 102.
            float largura = LarguraPorLetra * Mathf.Max(nome.Length, 6) + 12f;
            // The name box spans from 39 to 19 pixels off the centre on y.
            caixas.Add(new Rect(meio.x - largura / 2f, meio.y - TopoDoNome - AlturaDoNome, largura, AlturaDoNome));
        }
        return caixas;
    }

    /// <summary>Esconde, ou volta a mostrar, o ícone e o nome de um pino.</summary>
    /// <param name="icone">Se o ícone fica à mostra.</param>
    /// <param name="nome">Se o nome fica à mostra.</param>
	private static void Mostrar(Minimap.PinData pino, bool icone, bool nome)
    {
        GameObject objeto = pino.m_uiElement.gameObject;
        // State is written only when it differs.
        if (objeto.activeSelf != icone) objeto.SetActive(icone);
        Minimap.PinNameData caixa = pino.m_NamePinData;
        if (caixa?.PinNameText != null && caixa.PinNameText.enabled != nome) caixa.PinNameText.enabled = nome;
        if (caixa?.PinNameGameObject != null && !nome && caixa.PinNameGameObject.activeSelf) caixa.PinNameGameObject.SetActive(false);
    }

    /// <summary>
    /// Põe o pino exibido no lugar do aglomerado, com o número de pinos. O portal fica esmaecido quando
    /// nenhum tem par; os outros mostram a marca quando todos a têm e ficam esmaecidos quando todos estão excluídos.
    /// </summary>
    private static void Desenhar(Aglomerado aglomerado, Vector2 lugar)
    {
		Minimap.PinData icone = aglomerado.Exibido.Pino;
        icone.m_uiElement.anchoredPosition = lugar;
        Minimap.PinNameData caixa = icone.m_NamePinData;
        // The name label moves with the icon.
        if (caixa?.PinNameRectTransform != null) caixa.PinNameRectTransform.anchoredPosition = lugar;
        Numero(icone, aglomerado.Itens.Count);
        if (aglomerado.Tipo == Catalogo.Portal)
        {
            // A portal cluster is dimmed to half only when every portal in it has no pair.
            Color cor = aglomerado.Itens.All(item => item.SemPar) ? new Color(1f, 1f, 1f, PinosDePortal.AlfaSemPar) : Color.white;
            icone.m_iconElement.color = cor;
            if (caixa?.PinNameText != null) caixa.PinNameText.color = cor;
            return;
        }
        // The mark needs every item to be a point with ComX, so a portal item turns it off.
        bool acesa = aglomerado.Itens.All(item => item.Ponto != null && item.Ponto.ComX);
        // The cluster is faded to 0.1 only when every item is an excluded point.
        float tinta = aglomerado.Itens.All(item => item.Ponto != null && item.Ponto.Excluido) ? Marcadores.AlfaExcluido : 1f;
        icone.m_iconElement.color = new Color(1f, 1f, 1f, tinta);
        if (icone.m_checkedElement != null)
        {
            if (icone.m_checkedElement.activeSelf != acesa) icone.m_checkedElement.SetActive(acesa);
            Image bandeira = icone.m_checkedElement.GetComponent<Image>();
            if (bandeira != null)
            {
                Color cor = bandeira.color;
                // Only the flag's alpha changes, and its own colour is kept.
                cor.a = tinta;
                bandeira.color = cor;
            }
        }
    }

    /// <summary>O número de pinos do aglomerado, numa caixa filha do ícone; some quando é menos de dois.</summary>
    private static void Numero(Minimap.PinData pino, int quantos)
    {
        // Found by name, so one box is reused across passes.
        Transform caixaAntiga = pino.m_uiElement.Find(NomeDoNumero);
        if (quantos < 2)
        {
            if (caixaAntiga != null && caixaAntiga.gameObject.activeSelf) caixaAntiga.gameObject.SetActive(false);
            return;
        }
        Text texto;
        if (caixaAntiga == null)
        {
            var caixa = new GameObject(NomeDoNumero, typeof(RectTransform));
			RectTransform posicao = (RectTransform)caixa.transform;
			posicao.SetParent(pino.m_uiElement, false);
            posicao.anchorMin = new Vector2(0.5f, 0.5f);
			posicao.anchorMax = new Vector2(0.5f, 0.5f);
            // The top-left pivot, at 9 and -6 from the centre, hangs the box to the right of the
            // icon and below it.
            posicao.pivot = new Vector2(0f, 1f);
            posicao.anchoredPosition = new Vector2(9f, -6f);
            var fundo = caixa.AddComponent<Image>();
            fundo.color = FundoDoNumero;
            fundo.raycastTarget = false;
            texto = Interface.Texto(posicao, "", 0f, 0f, 0f, AlturaDoNumero, 13, CorDoNumero, true);
            texto.resizeTextForBestFit = false;
            texto.alignment = TextAnchor.MiddleCenter;
            RectTransform etiqueta = texto.rectTransform;
            // The text stretches to fill the box.
            etiqueta.anchorMin = Vector2.zero; etiqueta.anchorMax = Vector2.one; etiqueta.pivot = new Vector2(0.5f, 0.5f);
            etiqueta.anchoredPosition = Vector2.zero; etiqueta.sizeDelta = Vector2.zero;
            caixaAntiga = posicao;
        }
        else
        {
            texto = caixaAntiga.GetComponentInChildren<Text>(true);
        }
        if (!caixaAntiga.gameObject.activeSelf) caixaAntiga.gameObject.SetActive(true);
        // For example, "×12".
        string corpo = "×" + quantos;
        if (texto != null && texto.text != corpo)
        {
            texto.text = corpo;
            ((RectTransform)caixaAntiga).sizeDelta = new Vector2(Mathf.Ceil(texto.preferredWidth) + 8f, AlturaDoNumero); // A largura cresce com os dígitos do número
        }
        // Last sibling, so it draws over the icon's other children.
        caixaAntiga.SetAsLastSibling();
    }

    /// <summary>A origem, depois oito direções a 12 e a 24 pixels, arredondadas ao pixel.</summary>
    private static Vector2[] MontarTentativas()
    {
        var posicoes = new List<Vector2> { Vector2.zero };
        foreach (float raio in new[] { 12f, 24f })
            for (int i = 0; i < 8; i++)
            {
                float angulo = i * Mathf.PI / 4f;
                // Rounding gives (12, 0) and (8, 8) at 45° on the inner ring, and (17, 17) at 45°
                // on the outer ring. Near-zero cosines and sines round to 0.
                posicoes.Add(new Vector2(Mathf.Round(raio * Mathf.Cos(angulo)), Mathf.Round(raio * Mathf.Sin(angulo))));
            }
        return posicoes.ToArray();
    }

    // -----------------------------------------------------------------
    // Os pinos do mod
    // -----------------------------------------------------------------

    /// <summary>Um pino que entra no agrupamento.</summary>
    internal sealed class Item
    {
        internal Minimap.PinData Pino;
        internal Tipo Tipo;
        internal Vector3 Pos;
        internal Marcadores.Ponto Ponto;

        /// <summary>O nome do portal.</summary>
        internal string Nome;
        internal bool SemPar;
        /// <summary>
        /// Sort key for ties: a point's Id, or a portal's running number.
        /// </summary>
        internal int Ordem;
    }

    /// <summary>Pinos perto uns dos outros, com o que só pôde ser mostrado em um deles.</summary>
    internal sealed class Aglomerado
    {
        internal Tipo Tipo;
        internal List<Item> Itens;
        internal Vector3 Centro;

        /// <summary>O quanto ele foi chamado para fora do lugar, para caber entre os outros.</summary>
        internal Vector2 Desvio;
        internal bool NaTela;
        internal Item Exibido;

        /// <summary>Os pinos de outros aglomerados que bateram neste e não couberam em lugar nenhum.</summary>
        internal readonly List<Item> NaoCouberam = new List<Item>();
        /// <summary>
        /// The smallest Ordem among the items, used as the last tie-break.
        /// </summary>
        internal int MenorOrdem;
    }

    /// <summary>Agrupa os pinos depois de o jogo os arrumar.</summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    private static class Desenho
    {
        /// <summary>
        /// Runs after other postfixes, so the positions set here are the ones shown.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Minimap __instance)
        {
            try
            {
                Aplicar(__instance);
            }
            catch (Exception e)
            {
                // Logged once only, since the patch runs on every pin update.
                if (!erroAvisado)
                {
                    erroAvisado = true;
                    Plugin.Log.LogError($"Erro no agrupamento do mapa: {e}");
                }
            }
        }
    }

    /// <summary>As junções dos pinos de um tipo, guardadas enquanto o tipo e os pinos forem os mesmos.</summary>
    private sealed class Arvore
    {
        private readonly List<Item> itens;
        private readonly int[] juntaA;
        private readonly int[] juntaB;
        private readonly float[] distancia;

        /// <summary>
        /// Junta, uma por uma, os dois aglomerados mais perto, pela distância entre as médias das posições,
        /// e guarda cada junção com a sua distância.
        /// </summary>
        internal Arvore(List<Item> itens)
        {
            int n = itens.Count;
            var juntaA = new List<int>();
            var juntaB = new List<int>();
            var distancia = new List<float>();
            // With zero or one pin there are no junctions, and Cortar returns each pin alone.
            if (n > 1)
            {
                var x = new double[n];
                var z = new double[n];
                var peso = new int[n];
                var livre = new bool[n];
                var marca = new int[n]; // Quantas vezes cada aglomerado já mudou: o par com marca velha é descartado
                for (int i = 0; i < n; i++) { x[i] = itens[i].Pos.x; z[i] = itens[i].Pos.z; peso[i] = 1; livre[i] = true; }
                var fila = new Fila();
                for (int a = 0; a < n; a++)
                    for (int b = a + 1; b < n; b++)
                        fila.Por(Distancia(x, z, a, b), a, b, 0, 0);
                int sobram = n;
                // The loop ends when one cluster is left or the queue runs dry.
                while (sobram > 1 && fila.Tirar(out Par par))
                {
                    int a = par.A, b = par.B;
                    // A pair is kept only if both sides are still free and both marks match the
                    // marks they had when the pair was queued. Any pair left over from before a
                    // merge is dropped here.
                    if (!livre[a] || !livre[b] || marca[a] != par.MarcaA || marca[b] != par.MarcaB) continue;
                    int e = peso[a] + peso[b];
                    // For example, a holding 3 pins at x = 0 merged with b holding 1 pin at x = 40
                    // gives x = 10.
                    x[a] = (x[a] * peso[a] + x[b] * peso[b]) / e; // A média ponderada pela quantidade de pinos de cada aglomerado
                    z[a] = (z[a] * peso[a] + z[b] * peso[b]) / e;
                    // The merged cluster stays at index a and index b is retired. Raising marca[a]
                    // makes every pair already queued for a stale.
                    peso[a] = e; livre[b] = false; marca[a]++;
                    juntaA.Add(a); juntaB.Add(b); distancia.Add((float)par.Distancia);
                    sobram--;
                    // A distância do aglomerado novo a cada um dos que restam
                    for (int c = 0; c < n; c++)
                        if (livre[c] && c != a) fila.Por(Distancia(x, z, a, c), a, c, marca[a], marca[c]);
                }
            }
            this.itens = itens;
            this.juntaA = juntaA.ToArray();
            this.juntaB = juntaB.ToArray();
            this.distancia = distancia.ToArray();
        }

        private static double Distancia(double[] x, double[] z, int i, int j)
        {
            double dx = x[i] - x[j], dz = z[i] - z[j];
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Os aglomerados que ficam com as junções a menos que <paramref name="limite"/>.</summary>
        internal List<List<Item>> Cortar(float limite)
        {
            int n = itens.Count;
            var pai = new int[n];
            for (int i = 0; i < n; i++) pai[i] = i;
            // Junctions are read in the order they were made, and reading stops at the first one
            // at or over the limit. Later junctions are never applied, even when their own
            // distance is under it.
            for (int j = 0; j < distancia.Length && distancia[j] < limite; j++)
            {
                int a = Raiz(pai, juntaA[j]), b = Raiz(pai, juntaB[j]);
                if (a != b) pai[b] = a;
            }
            var por = new Dictionary<int, List<Item>>();
            for (int i = 0; i < n; i++)
            {
                int raiz = Raiz(pai, i);
                if (!por.TryGetValue(raiz, out List<Item> lista)) por[raiz] = lista = new List<Item>();
                lista.Add(itens[i]);
            }
            return por.Values.ToList();
        }

        /// <summary>A raiz do aglomerado, achatando o caminho no caminho.</summary>
        private static int Raiz(int[] pai, int i)
        {
            // Path halving: each visited node is pointed at its grandparent.
            while (pai[i] != i) { pai[i] = pai[pai[i]]; i = pai[i]; }
            return i;
        }
    }

    /// <summary>As caixas ocupadas na tela, e a quem elas pertencem, indexadas pelas células da grade por onde passam.</summary>
    private sealed class Ocupacao
    {
        private readonly List<(Rect, Aglomerado)> caixas = new List<(Rect, Aglomerado)>();
        private readonly Dictionary<long, List<int>> grade = new Dictionary<long, List<int>>();

        internal void Por(Rect caixa, Aglomerado dono)
        {
            // The index is taken before the add, so it is the index of the new box.
            int n = caixas.Count;
            caixas.Add((caixa, dono));
            foreach (long celula in Celulas(caixa))
            {
                if (!grade.TryGetValue(celula, out List<int> lista)) grade[celula] = lista = new List<int>();
                lista.Add(n);
            }
        }

        /// <returns>O aglomerado de uma caixa que bate em alguma das <paramref name="novas"/>, ou nulo.</returns>
        internal Aglomerado Dono(List<Rect> novas, out bool colide)
        {
            foreach (Rect caixa in novas)
                foreach (long celula in Celulas(caixa))
                    if (grade.TryGetValue(celula, out List<int> dentro))
                        foreach (int i in dentro)
                        {
                            Rect posta = caixas[i].Item1;
                            // Each side is pulled in by Folga, so boxes that overlap by 3 pixels
                            // or less on an axis do not count as a collision.
                            if (caixa.xMin < posta.xMax - Folga && caixa.xMax > posta.xMin + Folga
                                && caixa.yMin < posta.yMax - Folga && caixa.yMax > posta.yMin + Folga)
                            {
                                colide = true;
                                // Only the first hit is returned. The owner is null for a game-pin
                                // box.
                                return caixas[i].Item2;
                            }
                        }
            colide = false;
            return null;
        }

        private static IEnumerable<long> Celulas(Rect caixa)
        {
            // A box can span several cells. A 36-pixel box from x = 50 to x = 86 touches cells 0
            // and 1.
            int x0 = Mathf.FloorToInt(caixa.xMin / CelulaDaGrade), x1 = Mathf.FloorToInt(caixa.xMax / CelulaDaGrade);
            int y0 = Mathf.FloorToInt(caixa.yMin / CelulaDaGrade), y1 = Mathf.FloorToInt(caixa.yMax / CelulaDaGrade);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    yield return ((long)x << 32) ^ (uint)y;
        }
    }

    /// <summary>Um par de pontos com a distância que o separa, para a fila de prioridade do agrupamento.</summary>
    private struct Par { internal double Distancia; internal int A, B, MarcaA, MarcaB; }

    /// <summary>Fila de prioridade de pares (o par mais perto sobe primeiro), para o agrupamento não ir vasculhar tudo a cada junção.</summary>
    private sealed class Fila
    {
        private readonly List<Par> pares = new List<Par>();

        internal void Por(double distancia, int a, int b, int marcaA, int marcaB)
        {
            pares.Add(new Par { Distancia = distancia, A = a, B = b, MarcaA = marcaA, MarcaB = marcaB });
            for (int i = pares.Count - 1; i > 0;)
            {
                int pai = (i - 1) / 2;
                if (pares[pai].Distancia <= pares[i].Distancia) break;
                Par guarda = pares[pai]; pares[pai] = pares[i]; pares[i] = guarda;
                i = pai;
            }
        }

        internal bool Tirar(out Par par)
        {
            if (pares.Count == 0) { par = default; return false; }
            par = pares[0];
            int ultimo = pares.Count - 1;
            pares[0] = pares[ultimo];
            pares.RemoveAt(ultimo);
            for (int i = 0; ;)
            {
                int esq = 2 * i + 1, dir = esq + 1, menor = i;
                if (esq < pares.Count && pares[esq].Distancia < pares[menor].Distancia) menor = esq;
                if (dir < pares.Count && pares[dir].Distancia < pares[menor].Distancia) menor = dir;
                if (menor == i) break;
                Par guarda = pares[i]; pares[i] = pares[menor]; pares[menor] = guarda;
                i = menor;
            }
            return true;
        }
    }

    /// <summary>O nível de zoom, do mais de perto (<see cref="Perto"/>) ao mais de longe (<see cref="Longe"/>).</summary>
    internal enum Nivel { Perto, Medio, Longe }
}
