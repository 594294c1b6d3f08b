using System.IO;
using BepInEx.Logging;
using Xunit;

namespace Testes
{
    public class StartTests : Base
    {
        [Fact]
        public void PluginCarregaEscreveConfiguracaoEAplicaPatches()
        {
            Novo();
            string cfg = File.ReadAllText(Path.Combine(Pasta, "evlalin.sharedmap.cfg"));
            Assert.Contains("Shared explored map = true", cfg);
            Assert.Contains("Log discoveries = true", cfg);
            Assert.Contains(Carga, l => l.EndsWith("1.4.0 carregado"));
            // O patch do ObjectDB tirou a mesa do menu da marreta.
            Assert.DoesNotContain(mundo.Mesa, mundo.Menu.m_pieces);
        }
    }
}
