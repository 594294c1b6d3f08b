using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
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
            // Cada entrada que o plug-in liga está no arquivo, com o seu valor.
            var entradas = typeof(Cartografo.Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Select(c => c.GetValue(null)).OfType<ConfigEntryBase>().ToList();
            Assert.Equal(21, entradas.Count);
            foreach (ConfigEntryBase entrada in entradas)
                Assert.Contains($"{entrada.Definition.Key} = {entrada.GetSerializedValue()}", cfg);
            Assert.Contains(Carga, l => l.EndsWith("1.4.0 carregado"));
            // O patch do ObjectDB tirou a mesa do menu da marreta.
            Assert.DoesNotContain(mundo.Mesa, mundo.Menu.m_pieces);
        }
    }
}
