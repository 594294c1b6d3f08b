/*
 * Builds and caches the sprites drawn on the map from three sources: PNGs embedded in the
 * assembly, item icons from ObjectDB, and piece icons of portal prefabs from ZNetScene. Embedded
 * PNGs are used as they are. Game icons are read back through the GPU by LerPixels, then Pixelizar
 * crops them to their visible pixels, shrinks them to 16×16 (by area average, or by Lanczos-3 for
 * portals), boosts saturation and contrast, and reduces them to a 12-colour median-cut palette.
 * Contornar then adds a one-pixel dark outline, giving an 18×18 texture that Criar turns into a
 * point-filtered sprite. Figura draws smooth white 32×32 shapes instead. Built sprites are cached,
 * and failed builds are remembered so each one is attempted and logged once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Cartografo
{
    // Os ícones do mapa: os da própria DLL, os de itens do jogo e os das peças dos portais.
    internal static class Icones
    {
        /// <summary>
        /// Contornar adds one pixel on every side, so the finished game-derived textures are 18×18.
        /// </summary>
        private const int Lado = 16;     // tamanho em pixels no mapa: 16 × 16
        private const int CoresDaPaleta = 12;    // cores da paleta de cada ícone
        /// <summary>
        /// Compared with a cell's alpha scaled to 0..255 in Pixelizar; cells at or below it stay
        /// fully transparent.
        /// </summary>
        private const float LimiarDoAlfa = 110f;    // um pixel só é aceso se a imagem estiver mais viva que isto
        private const float LimiarDaMadeira = 70f;  // o portal de madeira acende com menos alfa
        /// <summary>
        /// Fixed-point fraction bits: a weight of 1.0 is stored as 1 &lt;&lt; 22 = 4194304.
        /// </summary>
        private const int Precisao = 22;            // os pesos da reamostragem (Lanczos)
        /// <summary>
        /// The Lanczos kernel is non-zero only for distances in [-3, 3) kernel units.
        /// </summary>
        private const double Janela = 3;            // Lanczos-3

        // O portal de madeira: o prefab cujo ícone é tingido.
        private static readonly int PortalDeMadeira = "portal_wood".GetStableHashCode();

        private static readonly Color32 Contorno = new Color32(20, 15, 12, 255);   // o contorno é castanho escuro

        /// <summary>
        /// Keys share one dictionary: a plain type id, "item:" + prefab, or "figura:" + name, so
        /// the prefixes keep the three kinds apart.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keys whose build failed; they are private and nothing here removes them, so such an icon
        /// is never retried.
        /// </summary>
        private static readonly HashSet<string> Falharam = new HashSet<string>();
        /// <summary>
        /// Portal icons, keyed by prefab hash rather than by string.
        /// </summary>
        private static readonly Dictionary<int, Sprite> PorPeca = new Dictionary<int, Sprite>();
        private static readonly HashSet<int> PecasQueFalharam = new HashSet<int>();

        /// <summary>
        /// Returns the sprite for a catalogue type, building it on first use. Returns null while it
        /// cannot be built yet, or after it has failed once.
        /// </summary>
        internal static Sprite Obter(Tipo tipo)
        {
            // Pseudo-types are not cached here; every call goes through DoPseudoTipo, and only
            // DePortal keeps its own cache.
            if (tipo.Pseudo)
            {
                return DoPseudoTipo(tipo);
            }
            // The extra null check relies on Unity's overloaded ==, so a cached sprite that has
            // since been destroyed is rebuilt.
            if (Cache.TryGetValue(tipo.Id, out Sprite pronto) && pronto != null)
            {
                return pronto;
            }
            // A borrowed item icon waits for ObjectDB without recording a failure, as in DeItem.
            if (Falharam.Contains(tipo.Id) || (tipo.ItemDoIcone != null && ObjectDB.instance == null))
            {
                return null;
            }
            Texture2D icone;
            try
            {
                // With ItemDoIcone the icon is copied from a game item; otherwise a PNG named
                // after the type id is read from the assembly. The cache key here is tipo.Id, not
                // DeItem's "item:" key, so the same item can be built once in each cache slot.
                icone = tipo.ItemDoIcone != null ? DoItem(tipo.ItemDoIcone) : DoRecurso(tipo.Id);
            }
            catch (Exception e)
            {
                // An exception is logged and treated like any other missing icon, so it is
                // recorded below and not thrown again.
                Plugin.Log.LogWarning($"Não consegui fazer o ícone de {tipo.Id}: {e.Message}");
                icone = null;
            }
            if (icone == null)
            {
                // Recording the failure makes later calls return null at once, without a new
                // attempt or a repeated log line.
                Falharam.Add(tipo.Id);
                return null;
            }
            Sprite sprite = Criar(icone, "vc_" + tipo.Id);
            Cache[tipo.Id] = sprite;
            return sprite;
        }

        // O ícone de um item do jogo, pixelizado como os da própria mod.
        internal static Sprite DeItem(string prefab)
        {
            string chave = "item:" + prefab;
            if (Cache.TryGetValue(chave, out Sprite pronto) && pronto != null)
            {
                return pronto;
            }
            // A missing ObjectDB is not recorded as a failure, so the same call succeeds later
            // once the database exists.
            if (Falharam.Contains(chave) || ObjectDB.instance == null)
            {
                return null;
            }
            Texture2D icone;
            try
            {
                icone = DoItem(prefab);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Não consegui fazer o ícone do item {prefab}: {e.Message}");
                icone = null;
            }
            if (icone == null)
            {
                Falharam.Add(chave);
                return null;
            }
            Sprite sprite = Criar(icone, "vc_item_" + prefab);
            Cache[chave] = sprite;
            return sprite;
        }

        /// <summary>
        /// Per-channel multipliers for Tingir: red and green are raised, blue lowered. For example,
        /// grey (100,100,100) becomes (127,104,78) after truncation.
        /// </summary>
        private static readonly Vector3 CorDaMadeira = new Vector3(1.2758621f, 1.0410959f, 0.7826087f);

        // As figuras (32×32): estrela, círculo, triângulo. O alfa de cada pixel é a parte da
        // figura ali dentro (4×4 amostras), para não ter serra.
        internal static Sprite Figura(string nome)
        {
            // Shapes cannot fail, so there is no failure set here; every name is built once and
            // cached.
            string chave = "figura:" + nome;
            if (Cache.TryGetValue(chave, out Sprite cacheado) && cacheado != null)
            {
                return cacheado;
            }
            Vector2[] poligono;
            // Any name other than "estrela" or "circulo" gets the triangle.
            if (nome == "estrela")
            {
                // Ten vertices alternate between outer radius 15 and inner radius 6.2, 36° apart.
                // The first one is at 90°, which is the top because texture rows grow upward.
                poligono = new Vector2[10];
                for (int i = 0; i < 10; i++)
                {
                    float r = i % 2 == 0 ? 15f : 6.2f;
                    float angulo = Mathf.PI / 2f + i * Mathf.PI / 5f;
                    poligono[i] = new Vector2(16f + r * Mathf.Cos(angulo), 15.5f + r * Mathf.Sin(angulo));
                }
            }
            else if (nome == "circulo")
            {
                // A 32-sided polygon of radius 14 centred at (16,16) stands in for the circle.
                poligono = new Vector2[32];
                for (int i = 0; i < 32; i++)
                {
                    float a = i * Mathf.PI * 2f / 32f;
                    poligono[i] = new Vector2(16f + 14f * Mathf.Cos(a), 16f + 14f * Mathf.Sin(a));
                }
            }
            else
            {
                // The apex is at y 26 and the base at y 7, so the triangle points up in texture
                // space.
                poligono = new[] { new Vector2(16f, 26f), new Vector2(29f, 7f), new Vector2(3f, 7f) };
            }
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    int cobertos = 0;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Samples sit at offsets 0.125, 0.375, 0.625 and 0.875 inside the
                            // pixel, a 4×4 grid.
                            if (Dentro(poligono, new Vector2(x + (sx + 0.5f) / 4f, y + (sy + 0.5f) / 4f)))
                            {
                                cobertos++;
                            }
                        }
                    }
                    // Coverage 0..16 maps to alpha 0..255 with integer division: 16 samples give
                    // 255, 8 give 127.
                    byte alfa = (byte)(cobertos * 255 / 16);
                    px[y * 32 + x] = new Color32(255, 255, 255, alfa);   // branca
                }
            }
            Texture2D textura = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            textura.SetPixels32(px);
            textura.Apply();
            // Bilinear, unlike the Point filter Criar sets for the pixelized icons.
            textura.filterMode = FilterMode.Bilinear;
            textura.wrapMode = TextureWrapMode.Clamp;
            // Pivot at the centre, 100 pixels per unit.
            Sprite sprite = Sprite.Create(textura, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "vc_" + nome;
            Cache[chave] = sprite;
            return sprite;
        }

        /// <summary>
        /// Even-odd ray casting: it counts the edges crossed by a horizontal ray going right from
        /// the point. An edge only counts when its ends lie on opposite sides of the point's y, so
        /// b.y - a.y is never zero in the division.
        /// </summary>
        private static bool Dentro(Vector2[] poligono, Vector2 ponto)
        {
            bool dentro = false;
            for (int i = 0, j = poligono.Length - 1; i < poligono.Length; j = i++)
            {
                Vector2 a = poligono[i], b = poligono[j];
                if (a.y > ponto.y != b.y > ponto.y && ponto.x < (b.x - a.x) * (ponto.y - a.y) / (b.y - a.y) + a.x)
                {
                    dentro = !dentro;
                }
            }
            return dentro;
        }

        // O ícone de uma peça (o dos portais), em 16×16 com contorno.
        // Por prefab: o portal de madeira é tingido.
        internal static Sprite DePortal(int prefab)
        {
            // Returns the portal piece's icon at 16×16 with an outline, or null. A missing
            // ZNetScene returns null without recording a failure, so a later call retries.
            if (PorPeca.TryGetValue(prefab, out Sprite pronto) && pronto != null)
            {
                return pronto;
            }
            if (PecasQueFalharam.Contains(prefab) || ZNetScene.instance == null)
            {
                return null;
            }
            // Until the prefab is found, the hash itself names the icon in log lines.
            string nome = prefab.ToString();
            Texture2D icone = null;
            try
            {
                GameObject peca = ZNetScene.instance.GetPrefab(prefab);
                Sprite origem = peca != null ? peca.GetComponent<Piece>()?.m_icon : null;
                // A missing prefab, Piece component or icon is only logged here; icone stays null
                // and the hash is recorded as failed below.
                if (origem == null)
                {
                    Plugin.Log.LogWarning($"Portal sem ícone de peça: prefab {prefab}");
                }
                else
                {
                    nome = peca.name;
                    Color32[] px = LerPixels(origem, out int w, out int h);
                    // Only the wood portal is tinted and uses the lower alpha threshold; every
                    // portal uses Lanczos reduction.
                    bool madeira = prefab == PortalDeMadeira;
                    if (madeira)
                    {
                        Tingir(px, CorDaMadeira);
                    }
                    icone = Contornar(Pixelizar(px, w, h, madeira ? LimiarDaMadeira : LimiarDoAlfa, lanczos: true));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Não consegui fazer o ícone do portal {nome}: {e.Message}");
                icone = null;
            }
            if (icone == null)
            {
                PecasQueFalharam.Add(prefab);
                return null;
            }
            Sprite sprite = Criar(icone, "vc_peca_" + nome);
            PorPeca[prefab] = sprite;
            return sprite;
        }

        // Os tipos sem ícone próprio usam um ícone do jogo.
        private static Sprite DoPseudoTipo(Tipo tipo)
        {
            // The Portal pseudo-type shows the wood portal's icon.
            if (ReferenceEquals(tipo, Catalogo.Portal))
            {
                return DePortal(PortalDeMadeira);
            }
            // Returns null without caching when there is no minimap, so a later call can still
            // succeed.
            Minimap mapa = Minimap.instance;
            if (mapa == null)
            {
                return null;
            }
            if (ReferenceEquals(tipo, Catalogo.Comerciante))
            {
                // Returns the game's own location sprite unchanged, not a pixelized copy.
                return mapa.GetLocationIcon(IconesDoJogo.LocalDoHaldor);
            }
            if (ReferenceEquals(tipo, Catalogo.PinosDeMissao))
            {
                return mapa.GetSprite(Minimap.PinType.Hildir1);
            }
            return null;
        }

        private static Sprite Criar(Texture2D textura, string nome)
        {
            // Point filtering keeps each icon pixel a sharp square when the sprite is drawn
            // larger.
            textura.filterMode = FilterMode.Point;
            textura.wrapMode = TextureWrapMode.Clamp;
            Sprite sprite = Sprite.Create(textura, new Rect(0, 0, textura.width, textura.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = nome;
            return sprite;
        }

        // Um PNG embarcado na DLL.
        private static Texture2D DoRecurso(string nome)
        {
            // The manifest name is "Cartografo.Icones." + nome + ".png". A null stream means no
            // such embedded resource.
            using (Stream recurso = typeof(Icones).Assembly.GetManifestResourceStream("Cartografo.Icones." + nome + ".png"))
            {
                if (recurso == null)
                {
                    Plugin.Log.LogWarning($"Ícone não encontrado na DLL: {nome}");
                    return null;
                }
                using (MemoryStream memoria = new MemoryStream())
                {
                    recurso.CopyTo(memoria);
                    // The 2×2 size is only a starting size; LoadImage replaces it with the PNG's
                    // own dimensions.
                    Texture2D textura = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    textura.LoadImage(memoria.ToArray());
                    return textura;
                }
            }
        }

        private static Texture2D DoItem(string prefab)
        {
            // Each ?. step yields null when its link is missing (no ObjectDB, no prefab, no
            // ItemDrop or no item data), and all of them end in the warning below.
            Sprite icone = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
            if (icone == null)
            {
                Plugin.Log.LogWarning($"Item do ícone não encontrado: {prefab}");
                return null;
            }
            // Items use the default alpha threshold and area reduction.
            return Contornar(Pixelizar(LerPixels(icone, out int w, out int h), w, h, LimiarDoAlfa));
        }

        // Tinge por multiplicação, canal a canal, sem passar de 255.
        private static void Tingir(Color32[] px, Vector3 fator)
        {
            // Alpha is left untouched. The float product is clamped to 255 and then truncated by
            // the byte cast.
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                px[i] = new Color32(
                    (byte)Mathf.Min(255, c.r * fator.x),
                    (byte)Mathf.Min(255, c.g * fator.y),
                    (byte)Mathf.Min(255, c.b * fator.z),
                    c.a);
            }
        }

        // Os pixels de um Sprite, do recorte certo: um icone costuma ser o miolo de uma textura maior,
        // e a textura pode nem poder ser lida (então passa por uma RenderTexture).
        internal static Color32[] LerPixels(Sprite sprite, out int largura, out int altura)
        {
            // Blit copies the whole texture into a temporary RenderTexture of the same size.
            // ReadPixels then reads from the active RenderTexture, which also works when the
            // source texture is not CPU-readable.
            Texture origem = sprite.texture;
            Rect recorte = sprite.textureRect;
            RenderTexture temporaria = RenderTexture.GetTemporary(origem.width, origem.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(origem, temporaria);
            // The previously active RenderTexture is restored after reading, so the caller's
            // render target is not left changed.
            RenderTexture anterior = RenderTexture.active;
            RenderTexture.active = temporaria;
            largura = Mathf.RoundToInt(recorte.width);
            altura = Mathf.RoundToInt(recorte.height);
            Texture2D legivel = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
            // Only the sprite's rectangle is read, so an icon packed into an atlas does not bring
            // its neighbours along.
            legivel.ReadPixels(new Rect(recorte.x, recorte.y, largura, altura), 0, 0);
            legivel.Apply();
            RenderTexture.active = anterior;
            RenderTexture.ReleaseTemporary(temporaria);
            // Rows run from the bottom up, width × height in total. The temporary texture is
            // destroyed after its pixels are copied out.
            Color32[] px = legivel.GetPixels32();
            UnityEngine.Object.Destroy(legivel);
            return px;
        }

        // Os pixels de um ícone, recortados à caixa dos pixels visíveis e reduzidos a 16×16:
        // pela área no ícone comum; no portal, por Lanczos (ver ReduzirComLanczos).
        // Os pixels acesos recebem uma paleta de 12 cores.
        private static Color32[] Pixelizar(Color32[] px, int w, int h, float limiar, bool lanczos = false)
        {
            // Bounding box of the pixels whose alpha exceeds 40, a fixed cut separate from the
            // limiar threshold.
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (px[y * w + x].a > 40)
                    {
                        minX = Mathf.Min(minX, x);
                        minY = Mathf.Min(minY, y);
                        maxX = Mathf.Max(maxX, x);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
            }
            Color32[] saida = new Color32[Lado * Lado];
            // Nothing visible: the result is 256 transparent pixels, and Contornar then finds
            // nothing to outline.
            if (maxX < 0)
            {
                return saida;
            }
            int bw = maxX - minX + 1;
            int bh = maxY - minY + 1;
            // The longer side of the box maps to 16 and the aspect ratio is kept. For example, a
            // 40×20 box gives escala 0.4, so nw is 16 and nh is 8.
            float escala = Lado / (float)Mathf.Max(bw, bh);
            int nw = Mathf.Max(1, Mathf.RoundToInt(bw * escala));
            int nh = Mathf.Max(1, Mathf.RoundToInt(bh * escala));
            Vector3[] cor = new Vector3[nw * nh];
            float[] alfa = new float[nw * nh];
            if (lanczos)
            {
                ReduzirComLanczos(px, w, minX, minY, bw, bh, nw, nh, cor, alfa);
            }
            else
            {
                ReduzirPorArea(px, w, minX, minY, bw, bh, nw, nh, cor, alfa);
            }
            Realcar(cor, 1.15f, 1.08f);   // na escala do mapa nenhum detalhe pode desaparecer
            // Só os pixels acima do limiar do alfa entram na paleta e no ícone.
            List<int> acesos = new List<int>();
            for (int i = 0; i < alfa.Length; i++)
            {
                // For example, a cell alpha of 0.5 gives 127.5, which is lit against 110 and also
                // against the wood threshold of 70.
                if (alfa[i] * 255f > limiar)
                {
                    acesos.Add(i);
                }
            }
            // Only lit cells feed the palette, so transparent cells cannot pull the colours toward
            // black.
            Vector3[] paleta = Paleta(acesos.Select(i => cor[i]).ToList(), CoresDaPaleta);
            // The smaller icon is centred: with nh 8 it starts at row (16 - 8) / 2 = 4.
            int deslocX = (Lado - nw) / 2, deslocY = (Lado - nh) / 2;
            foreach (int i in acesos)
            {
                // Every lit cell takes its nearest palette colour and becomes fully opaque, so
                // partial alpha is dropped.
                Vector3 c = MaisProxima(paleta, cor[i]);
                int x = i % nw, y = i / nw;
                // Palette entries are averages of colours Realcar clamped to 0..255, so each
                // channel fits a byte; the cast drops the fraction.
                saida[(deslocY + y) * Lado + deslocX + x] = new Color32((byte)c.x, (byte)c.y, (byte)c.z, 255);
            }
            return saida;
        }

        // A média de cada caixa, com a cor multiplicada pelo alfa.
        private static void ReduzirPorArea(Color32[] px, int w, int x0, int y0, int bw, int bh, int nw, int nh,
            Vector3[] cor, float[] alfa)
        {
            for (int Y = 0; Y < nh; Y++)
            {
                // Integer division splits the box into nh strips, and fimY keeps each strip at
                // least one row tall. With bh 40 and nh 16, strips 0 and 1 cover rows 0..1 and
                // 2..4, alternating between 2 and 3 rows. When the box is smaller than the output,
                // rows repeat instead.
                int origemY = y0 + Y * bh / nh;
                int fimY = Mathf.Max(origemY + 1, y0 + (Y + 1) * bh / nh);
                for (int X = 0; X < nw; X++)
                {
                    int origemX = x0 + X * bw / nw;
                    int fimX = Mathf.Max(origemX + 1, x0 + (X + 1) * bw / nw);
                    Vector3 corDoCaixa = Vector3.zero;
                    float alfaDoCaixa = 0f;
                    int pixels = 0;
                    for (int py = origemY; py < fimY; py++)
                    {
                        for (int xx = origemX; xx < fimX; xx++)
                        {
                            Color32 p = px[py * w + xx];
                            float a = p.a / 255f;
                            corDoCaixa += new Vector3(p.r, p.g, p.b) * a;
                            alfaDoCaixa += a;
                            pixels++;
                        }
                    }
                    // pixels is at least 1, because every cell spans at least one row and one
                    // column. The colour stays premultiplied, so a half-transparent cell comes out
                    // at half brightness.
                    cor[Y * nw + X] = corDoCaixa / pixels;
                    alfa[Y * nw + X] = alfaDoCaixa / pixels;
                }
            }
        }

        // Lanczos-3 separável (linhas, depois colunas), em inteiros, com a cor multiplicada pelo alfa.
        // A janela do filtro cresce com o fator da redução.
        private static void ReduzirComLanczos(Color32[] px, int w, int x0, int y0, int bw, int bh, int nw, int nh,
            Vector3[] cor, float[] alfa)
        {
            // Colour is premultiplied by alpha so that transparent pixels, whatever their RGB, add
            // nothing to the weighted sums.
            int[] pixels = new int[bw * bh * 4];   // cor multiplicada pelo alfa e o alfa: quatro canais por pixel
            for (int y = 0; y < bh; y++)
            {
                for (int x = 0; x < bw; x++)
                {
                    Color32 p = px[(y0 + y) * w + x0 + x];
                    int idx = (y * bw + x) * 4;
                    pixels[idx] = Multiplicar(p.r, p.a);
                    pixels[idx + 1] = Multiplicar(p.g, p.a);
                    pixels[idx + 2] = Multiplicar(p.b, p.a);
                    pixels[idx + 3] = p.a;
                }
            }
            // One weight table per axis. The horizontal pass produces bh × nw intermediate values,
            // which the vertical pass reduces to nh × nw.
            int[] pesoX = Pesos(bw, nw, out int[] inicioX, out int[] qtdX, out int ladoX);
            int[] pesoY = Pesos(bh, nh, out int[] inicioY, out int[] qtdY, out int ladoY);
            int[] linhas = new int[bh * nw * 4];
            for (int y = 0; y < bh; y++)
            {
                for (int X = 0; X < nw; X++)
                {
                    for (int canal = 0; canal < 4; canal++)
                    {
                        // Starting at half of 1 << 22 makes the right shift in EmByte round to
                        // nearest instead of truncating.
                        int soma = 1 << (Precisao - 1);   // o arredondamento entra junto, pela soma
                        for (int i = 0; i < qtdX[X]; i++)
                        {
                            soma += pixels[((y * bw + inicioX[X] + i) * 4) + canal] * pesoX[X * ladoX + i];
                        }
                        // Negative lobes can push a sum below 0 or above 255; EmByte clamps it
                        // back between passes.
                        linhas[((y * nw + X) * 4) + canal] = EmByte(soma);
                    }
                }
            }
            int[] rgba = new int[4];
            for (int Y = 0; Y < nh; Y++)
            {
                for (int X = 0; X < nw; X++)
                {
                    for (int canal = 0; canal < 4; canal++)
                    {
                        int soma = 1 << (Precisao - 1);
                        for (int i = 0; i < qtdY[Y]; i++)
                        {
                            soma += linhas[(((inicioY[Y] + i) * nw + X) * 4) + canal] * pesoY[Y * ladoY + i];
                        }
                        rgba[canal] = EmByte(soma);
                    }
                    cor[Y * nw + X] = new Vector3(rgba[0], rgba[1], rgba[2]);
                    // The alpha returns as a fraction, matching ReduzirPorArea's output.
                    alfa[Y * nw + X] = rgba[3] / 255f;
                }
            }
        }

        // valor × alfa / 255, arredondado.
        private static int Multiplicar(int valor, int alfa)
        {
            // Rounded v·a/255 without division: 255 and 255 give 255; 128 and 128 give 64 (exactly
            // 64.25).
            int produto = valor * alfa + 128;
            return ((produto >> 8) + produto) >> 8;
        }

        // A soma em ponto fixo de volta a 0..255.
        private static int EmByte(int soma)
        {
            // 1 << 30 is 256.0 in this fixed point, so any larger sum clamps to 255. Anything
            // smaller shifts down to at most 255, and negative sums become 0.
            if (soma >= 1 << 30)
            {
                return 255;
            }
            return soma > 0 ? soma >> Precisao : 0;
        }

        // Os pesos da janela de amostra: um número por pixel vizinho dentro do suporte. O suporte cresce
        // com o fator de redução; os pesos de cada saída são normalizados para somar 1.
        private static int[] Pesos(int entrada, int saida, out int[] inicio, out int[] quantos, out int lado)
        {
            // Example, reducing 48 to 16: fator 3, support 3, reach 9, lado 19. Output 0 is centred
            // at 1.5 and uses inputs 0..10, cut off at the left edge.
            double fator = entrada / (double)saida;
            // When enlarging, the support stays 1, which is plain Lanczos-3. When shrinking, the
            // kernel widens by the reduction factor and escala narrows it back into kernel units.
            double suporte = Math.Max(fator, 1.0);
            double alcance = Janela * suporte;
            double escala = 1.0 / suporte;
            // Slots per output row in the flat weight table; rows clipped at an edge use fewer
            // slots and leave the rest at 0.
            lado = (int)Math.Ceiling(alcance) * 2 + 1;
            int[] linhas = new int[saida * lado];   // o peso de cada pixel do suporte da linha (0 no resto)
            double[] temp = new double[lado];
            inicio = new int[saida];                // de onde o suporte da linha começa na entrada
            quantos = new int[saida];               // quantos pixels do suporte da linha são de verdade
            for (int i = 0; i < saida; i++)
            {
                double centro = (i + 0.5) * fator;
                // Adding 0.5 before the int cast rounds the window ends; the window is then
                // clipped to 0..entrada.
                int de = Math.Max(0, (int)(centro - alcance + 0.5));
                int ate = Math.Min(entrada, (int)(centro + alcance + 0.5));
                double soma = 0;
                for (int k = 0; k < ate - de; k++)
                {
                    // k + de + 0.5 is the centre of input pixel k + de, measured from the output
                    // centre in kernel units.
                    temp[k] = Lanczos((k + de - centro + 0.5) * escala);
                    soma += temp[k];
                }
                for (int k = 0; k < ate - de; k++)
                {
                    // Dividing by the sum brings the weights back to a total of 1 even where the
                    // edge cut part of the window.
                    double peso = soma != 0 ? temp[k] / soma : temp[k];   // se a soma der zero, fica o peso cru
                    // Rounds half away from zero into 22-bit fixed point, so negative lobe weights
                    // stay negative.
                    linhas[i * lado + k] = (int)(peso >= 0 ? 0.5 + peso * (1 << Precisao) : -0.5 + peso * (1 << Precisao));
                }
                inicio[i] = de;
                quantos[i] = ate - de;
            }
            return linhas;
        }

        private static double Lanczos(double x)
        {
            // The window is half-open: -3 is inside, +3 is outside.
            if (x < -Janela || x >= Janela)
            {
                return 0;
            }
            return SenoCardinal(x) * SenoCardinal(x / Janela);
        }

        private static double SenoCardinal(double x)
        {
            // The normalized sinc is 1 at zero, where sin(πx)/(πx) would divide 0 by 0.
            if (x == 0)
            {
                return 1;
            }
            x *= Math.PI;
            return Math.Sin(x) / x;
        }

        // Mais saturação e, em torno da luminosidade média, mais contraste: sem isto o detalhe some na redução.
        private static void Realcar(Vector3[] cor, float saturacao, float contraste)
        {
            // The first pass scales each colour's distance from its own luma (0.299, 0.587, 0.114
            // weights) by saturacao. For example, (200,100,100) has luma 129.9 and becomes about
            // (210.5,95.5,95.5). It also sums the new lumas.
            float cinza = 0f;
            for (int i = 0; i < cor.Length; i++)
            {
                float y = Cinza(cor[i]);
                cor[i] = Limitar(new Vector3(y, y, y) + (cor[i] - new Vector3(y, y, y)) * saturacao);
                cinza += Cinza(cor[i]);
            }
            // The mean covers every cell, transparent ones included; cor is never empty, because
            // nw and nh are at least 1.
            cinza /= cor.Length;
            Vector3 brilho = new Vector3(cinza, cinza, cinza);
            for (int i = 0; i < cor.Length; i++)
            {
                // The second pass scales every colour's distance from that mean grey by contraste
                // and clamps the result to 0..255.
                cor[i] = Limitar(brilho + (cor[i] - brilho) * contraste);
            }
        }

        private static float Cinza(Vector3 cor)
        {
            return 0.299f * cor.x + 0.587f * cor.y + 0.114f * cor.z;
        }

        private static Vector3 Limitar(Vector3 cor)
        {
            return new Vector3(Mathf.Clamp(cor.x, 0f, 255f), Mathf.Clamp(cor.y, 0f, 255f), Mathf.Clamp(cor.z, 0f, 255f));
        }

        // Mediana cortada: o espaço de cores em caixas, cortando a caixa de maior faixa pela mediana
        // de seu canal mais largo. Cada caixa vira a média das suas cores.
        private static Vector3[] Paleta(List<Vector3> cores, int quantas)
        {
            // No lit pixels gives an empty palette.
            if (cores.Count == 0)
            {
                return new Vector3[0];
            }
            List<List<Vector3>> caixas = new List<List<Vector3>> { cores };
            while (caixas.Count < quantas)
            {
                // corta a que tem mais faixa de cor em algum canal; se nenhuma tem mais que um pixel, pára
                int cortar = -1, canal = 0;
                // A box is only split when some channel range exceeds 0, so boxes of identical
                // colours stay whole. The loop stops before 12 boxes when no box can be split.
                float maiorFaixa = 0;
                for (int i = 0; i < caixas.Count; i++)
                {
                    if (caixas[i].Count < 2)
                    {
                        continue;
                    }
                    for (int c = 0; c < 3; c++)
                    {
                        float faixa = caixas[i].Max(p => p[c]) - caixas[i].Min(p => p[c]);
                        if (faixa > maiorFaixa)
                        {
                            maiorFaixa = faixa;
                            cortar = i;
                            canal = c;
                        }
                    }
                }
                if (cortar < 0)
                {
                    break;
                }
                List<Vector3> ordenado = caixas[cortar].OrderBy(p => p[canal]).ToList();
                // The lower half gets floor(n/2): 5 colours split into 2 and 3. Only boxes of 2 or
                // more are split, so no box is ever empty and the averages below never divide by
                // zero.
                int meio = ordenado.Count / 2;
                caixas[cortar] = ordenado.GetRange(0, meio);
                caixas.Add(ordenado.GetRange(meio, ordenado.Count - meio));
            }
            return caixas.Select(caixa => caixa.Aggregate(Vector3.zero, (a, b) => a + b) / caixa.Count).ToArray();
        }

        private static Vector3 MaisProxima(Vector3[] paleta, Vector3 cor)
        {
            // Squared Euclidean distance in RGB. Ties keep the earlier palette entry, and an empty
            // palette returns the colour itself.
            Vector3 melhor = cor;
            float melhorDistancia = float.MaxValue;
            foreach (Vector3 candidata in paleta)
            {
                float d = (candidata - cor).sqrMagnitude;
                if (d < melhorDistancia)
                {
                    melhorDistancia = d;
                    melhor = candidata;
                }
            }
            return melhor;
        }

        private static Texture2D Contornar(Color32[] icone16)
        {
            // The 16×16 icon is copied into the middle of an 18×18 grid, so an outline has room
            // even at the icon's edges.
            const int LadoComContorno = Lado + 2;
            Color32[] px = new Color32[LadoComContorno * LadoComContorno];
            for (int y = 0; y < Lado; y++)
            {
                for (int x = 0; x < Lado; x++)
                {
                    px[(y + 1) * LadoComContorno + x + 1] = icone16[y * Lado + x];
                }
            }
            // Neighbours are read from px and outlines are written to the copy, so new outline
            // pixels never spawn more outline; the outline stays one pixel thick.
            Color32[] comOContorno = (Color32[])px.Clone();
            for (int y = 0; y < LadoComContorno; y++)
            {
                for (int x = 0; x < LadoComContorno; x++)
                {
                    if (px[y * LadoComContorno + x].a > 0)
                    {
                        continue;
                    }
                    // Only the four edge neighbours count, so a transparent pixel touching a lit
                    // one only diagonally stays transparent.
                    bool tocaUmPixel =
                        (x > 0 && px[y * LadoComContorno + x - 1].a > 0) ||
                        (x < LadoComContorno - 1 && px[y * LadoComContorno + x + 1].a > 0) ||
                        (y > 0 && px[(y - 1) * LadoComContorno + x].a > 0) ||
                        (y < LadoComContorno - 1 && px[(y + 1) * LadoComContorno + x].a > 0);
                    if (tocaUmPixel)
                    {
                        comOContorno[y * LadoComContorno + x] = Contorno;
                    }
                }
            }
            Texture2D textura = new Texture2D(LadoComContorno, LadoComContorno, TextureFormat.RGBA32, false);
            textura.SetPixels32(comOContorno);
            textura.Apply();
            return textura;
        }
    }
}
