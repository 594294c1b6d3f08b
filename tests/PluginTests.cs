/*
 * Exercises the plugin through console commands, config entries and localization, checking the
 * cartography table in the build menu, status and capture output, translation tables and config
 * clamping. Each test starts from Novo() and changes shared static config values inside try, then
 * restores them in finally. Those statics outlive the test, and later tests expect RemoverMesa
 * true, TempoOlhando 1.5 and CapturaInvertida false. Comando is the common path for console checks
 * and returns only the lines of the command it ran.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Cartografo;
using Exemplo;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Testes
{
    public class PluginTests : Base
    {
        /// <summary>
        /// Clearing the output first means earlier commands or tests add no lines, which
        /// Assert.Single and the exact line count in the status test depend on. The returned list
        /// is a new copy, so it stays fixed when later calls clear the shared buffer.
        /// </summary>
        private static List<string> Comando(string linha)
        {
            Console.instance.m_output.Clear();
            // Fails the test at once if Run reports false, instead of asserting on empty output.
            Assert.True(CommandManager.Instance.Run(linha));
            return new List<string>(Console.instance.m_output);
        }

        /// <summary>
        /// Counts occurrences rather than testing presence, so a table inserted twice shows as 2
        /// and duplicates are caught.
        /// </summary>
        private static int Mesas(Mundo m) => m.Menu.m_pieces.Count(p => p == m.Mesa);

        [Fact]
        public void MesaVoltaQuandoDesligadaESaiDeNovo()
        {
            Novo();
            // The default config removes the table, so a fresh world has none. Switching the
            // option off must put back exactly one, and switching it on again must take it out.
            Assert.Equal(0, Mesas(mundo));
            try
            {
                Plugin.RemoverMesa.Value = false;
                Assert.Equal(1, Mesas(mundo));
                Plugin.RemoverMesa.Value = true;
                Assert.Equal(0, Mesas(mundo));
            }
            finally { Plugin.RemoverMesa.Value = true; }
        }

        [Fact]
        public void CopyOtherDbTiraDeNovoEDevolverNaoDuplica()
        {
            Novo();
            // O jogo troca os itens por outros cujo menu traz a mesa de volta.
            mundo.Menu.m_pieces.Add(mundo.Mesa);
            // Created inactive before AddComponent, so Unity does not run the component's Awake
            // before the copy. It is destroyed right after the copy.
            GameObject vazio = new GameObject("ObjectDB_prefab");
            vazio.SetActive(false);
            ObjectDB outro = vazio.AddComponent<ObjectDB>();
            outro.m_items.AddRange(mundo.Banco.m_items);
            mundo.Banco.CopyOtherDB(outro);
            Object.Destroy(vazio);
            // The copy must remove the table again, even though it was put back into the menu by
            // hand.
            Assert.Equal(0, Mesas(mundo));
            try
            {
                // Tirada duas vezes do mesmo menu, volta uma vez só.
                Plugin.RemoverMesa.Value = false;
                Assert.Equal(1, Mesas(mundo));
            }
            finally { Plugin.RemoverMesa.Value = true; }
        }

        [Fact]
        public void ComandosMostramSituacaoEGravamCaptura()
        {
            Novo();
            // Clearing both capture statics makes sm_capture report that nothing was captured,
            // whatever earlier tests left behind.
            Captura.Pixels = null;
            Captura.Ultima = null;
            Assert.Contains("No screen capture yet", Assert.Single(Comando("sm_capture")));
            Color32[] tela = Screen.Pixels;
            int w = Screen.width, h = Screen.height;
            // Each pixel holds its own coordinates: the low bytes of x and y go in R and G, and
            // the high bytes in B and A. Every row therefore differs, and a shifted or flipped
            // image fails the comparison. For example, pixel (300, 2) becomes (44, 2, 1, 0).
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tela[y * w + x] = new Color32((byte)x, (byte)y, (byte)(x >> 8), (byte)(y >> 8));
            try
            {
                // Olhando o chão, passa o intervalo entre capturas que um teste anterior possa ter deixado.
                mundo.Olhar(Vector3.zero, new Vector3(0f, -1f, 0.001f));
                mundo.Quadros(0.6f);
                // A cripta à frente: a vista pede a captura, tirada no quadro seguinte.
                mundo.Olhar(new Vector3(0f, 0f, 240f), new Vector3(0f, 0f, 1f));
                mundo.Quadros(0.5f);
                List<string> linhas = Comando("sm_status");
                // Four status lines in a fixed order. The last must name cripta, which shows the
                // look at the crypt was registered as a sight check.
                Assert.Equal(4, linhas.Count);
                Assert.StartsWith("Crossed off: 0.", linhas[0]);
                Assert.StartsWith("Portals from the server: 2 (0 without a pair)", linhas[1]);
                Assert.StartsWith("Detail by zoom: on.", linhas[2]);
                Assert.StartsWith("Last sight check: cripta: size", linhas[3]);
                // The saved PNG must match the screen exactly, which means the first capture is
                // unflipped.
                Assert.Equal(tela, Salva());
                // Ainda olhando a cripta, a próxima captura sai invertida.
                Plugin.CapturaInvertida.Value = true;
                mundo.Quadros(0.6f);
                Color32[] salva = Salva();
                // With inversion on, saved row y must equal screen row h-1-y. Only every seventh
                // row is checked. For h=100, saved row 7 must equal screen row 92.
                for (int y = 0; y < h; y += 7)
                    Assert.Equal(tela.Skip((h - 1 - y) * w).Take(w), salva.Skip(y * w).Take(w));
            }
            finally
            {
                Plugin.CapturaInvertida.Value = false;
                // Resets the shared screen buffer and capture statics so the next test starts from
                // the same state as this one.
                System.Array.Clear(tela);
                Captura.Pixels = null;
                Captura.Ultima = null;
            }
        }

        /// <summary>
        /// Runs sm_capture and checks that its single line ends with the expected path under Pasta
        /// and the plugin data folder. It then decodes the PNG and deletes the file so a later call
        /// cannot read an old image. LoadImage resizes the 1x1 texture to the image's size.
        /// </summary>
        private Color32[] Salva()
        {
            string linha = Assert.Single(Comando("sm_capture"));
            string arquivo = Path.Combine(Pasta, Plugin.PastaDeDados, "sm_capture.png");
            Assert.EndsWith(arquivo, linha);
            Texture2D lida = new Texture2D(1, 1);
            Assert.True(lida.LoadImage(File.ReadAllBytes(arquivo)));
            File.Delete(arquivo);
            return lida.GetPixels32();
        }

        [Fact]
        public void TextosNosOitoIdiomasETrocaDeIdioma()
        {
            Novo();
            // Maps each language to the expected texts for a resource name and for a portal-count
            // template. The {0} placeholder sits at a different position per language.
            var esperado = new Dictionary<string, (string, string)>
            {
                ["English"] = ("Copper", "{0} portals"), ["Portuguese_Brazilian"] = ("Cobre", "{0} portais"),
                ["Spanish"] = ("Cobre", "{0} portales"), ["French"] = ("Cuivre", "{0} portails"),
                ["German"] = ("Kupfer", "{0} Portale"), ["Russian"] = ("Медь", "Порталов: {0}"),
                ["Polish"] = ("Miedź", "Portale: {0}"), ["Chinese"] = ("铜", "{0} 个传送门"),
            };
            try
            {
                foreach (var idioma in esperado)
                {
                    Localization.instance.SetLanguage(idioma.Key);
                    Assert.Equal(idioma.Value, (Localization.instance.Localize("$vc_copper"), Localization.instance.Localize("$vc_ui_tip_portals")));
                }
                // Um idioma com um texto a menos é registrado no log e deixado de fora; os outros seguem.
                var textos = (Dictionary<string, string[]>)typeof(Traducoes).GetField("Textos", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                // Dropping the first German text leaves one text fewer than keys, which Registrar
                // must reject and log.
                textos["Klingon"] = textos["German"].Skip(1).ToArray();
                try { Traducoes.Registrar(); }
                finally { textos.Remove("Klingon"); }
                Assert.Contains("Tradução Klingon: 91 textos para 92 chaves; idioma ignorado.", ManualLogSource.Lines.Last());
                Localization.instance.SetLanguage("Klingon");
                // The rejected language yields the English text, while German still translates, so
                // the other languages were registered.
                Assert.Equal("Copper", Localization.instance.Localize("$vc_copper"));
                Localization.instance.SetLanguage("German");
                Assert.Equal("Eisen", Localization.instance.Localize("$vc_iron"));
            }
            finally { Localization.instance.SetLanguage("English"); }
        }

        [Fact]
        public void ServidorMudaSoAsOpcoesDeAdminDuranteOJogo()
        {
            Novo();
            var cfg = Plugin.RemoverMesa.ConfigFile;
            try
            {
                // Three entries are sent, but only two are applied: the display option keeps its
                // false value on the client. The table comes back into the menu immediately, and
                // the seconds become 3.
                int aplicados = SynchronizationManager.ApplyFromServer(cfg, false,
                    ("1 - Shared map", "Remove cartography table", "false"),
                    ("2 - Visibility", "Seconds looking", "3"),
                    ("3 - Display", "Names on minimap", "true"));
                Assert.Equal(2, aplicados);
                Assert.Equal(1, Mesas(mundo));
                Assert.Equal(3f, Plugin.TempoOlhando.Value);
                Assert.False(Plugin.NomesNoMinimapa.Value);
                SynchronizationManager.ApplyFromServer(cfg, false, ("1 - Shared map", "Remove cartography table", "true"));
                Assert.Equal(0, Mesas(mundo));
            }
            finally
            {
                Plugin.RemoverMesa.Value = true;
                Plugin.TempoOlhando.Value = 1.5f;
            }
        }

        [Fact]
        public void ValorForaDaFaixaNoArquivoVoltaNoLimite()
        {
            Novo();
            var cfg = Plugin.TempoOlhando.ConfigFile;
            try
            {
                // Each pair is a raw file value and the bound it must clamp to: 99 becomes 10 and
                // 0.01 becomes 0.25, so the accepted range is 0.25 to 10.
                foreach (var (valor, limite) in new[] { ("99", 10f), ("0.01", 0.25f) })
                {
                    // Rewrites only that key's line in the file, then Reload reads it back into
                    // the entry.
                    File.WriteAllText(cfg.ConfigFilePath, System.Text.RegularExpressions.Regex.Replace(
                        File.ReadAllText(cfg.ConfigFilePath), "Seconds looking = .*", "Seconds looking = " + valor));
                    cfg.Reload();
                    Assert.Equal(limite, Plugin.TempoOlhando.Value);
                    // The clamped value must also be written back to the file in invariant
                    // culture, for example "0.25" and not "0,25".
                    Assert.Contains("Seconds looking = " + limite.ToString(System.Globalization.CultureInfo.InvariantCulture), File.ReadAllText(cfg.ConfigFilePath));
                }
            }
            finally { Plugin.TempoOlhando.Value = 1.5f; }
        }
    }
}
