/*
 * Drives the server through routed RPCs sent as peer 50 and checks what persists when a world is
 * reopened. It covers crossed-off points, per-account hiding, recovery from a damaged save, dated
 * copies, reused world names, type migration and removal of points whose objects are gone. Achar,
 * Enviar and Ola build packages the way a client sends them. Reabrir loads a different world
 * first, then the target, and advances frames so pending work runs. Tudo decodes the full lists
 * sent back to a peer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Cartografo;
using UnityEngine;
using Xunit;

namespace Testes
{
    public class ServidorTests : Base
    {
        /// <summary>
        /// The folder where saves, .bak files, the copias folder and set-aside damaged or
        /// other-world files are looked for.
        /// </summary>
        private static string Dados => Path.Combine(Paths.ConfigPath, "SharedMapAndAutoDiscover");

        [Fact]
        public void PontosXEExclusoesSobrevivemAoReinicio()
        {
            Novo("Guardados", 11, vazio: true);
            Ola(50, "Steam_ana");
            Achar("runa", new Vector3(300f, 0f, 300f));
            Achar("cripta", new Vector3(-500f, 0f, 700f));
            // Points get ids 1 and 2 in the order found. Point 1 is crossed and point 2 is hidden
            // for this account.
            Enviar(50, "VC_Cross", Rede.Marca(1, true));
            Enviar(50, "VC_Hide", Rede.Marca(2, true));

            Reabrir("Guardados", 11);
            Assert.Equal(2, Marcadores.Pontos.Count);
            Assert.True(Marcadores.Pontos[1].ComX);
            Assert.Equal("cripta", Marcadores.Pontos[2].Tipo.Id);
            // A exclusão é só da conta que excluiu.
            Assert.False(Marcadores.Pontos[2].Excluido);
            Ola(50, "Steam_ana");
            var ana = Tudo(50);
            Assert.True(ana[1].x && !ana[1].excluido);
            Assert.True(!ana[2].x && ana[2].excluido);
        }

        [Fact]
        public void ArquivoRuimVoltaDoBakECopiasDoDia()
        {
            Novo("Reserva", 12, vazio: true);
            Achar("runa", new Vector3(100f, 0f, 100f));
            Enviar(50, "VC_Cross", Rede.Marca(1, true));
            mundo.Rede.Save();
            string copias = Path.Combine(Dados, "copias");
            Directory.CreateDirectory(copias);
            // Fifteen empty dated copies are planted before the second save. That save adds
            // today's copy, making 16, and prunes the two oldest (days 01 and 02), leaving 14.
            for (int dia = 1; dia <= 15; dia++)
            {
                File.WriteAllText(Path.Combine(copias, $"Reserva.vcmap.2000-01-{dia:00}"), "");
            }
            Achar("cripta", new Vector3(900f, 0f, 900f));
            Enviar(50, "VC_Cross", Rede.Marca(2, true));
            mundo.Rede.Save();
            // A cópia do dia é a versão de antes; ficam as 14 mais novas.
            string[] feitas = Directory.GetFiles(copias, "Reserva.vcmap.*");
            Assert.Equal(14, feitas.Length);
            Assert.DoesNotContain(feitas, f => f.EndsWith("2000-01-02"));
            // Today's copy equals the .bak, which holds the state from before the second save.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dados, "Reserva.vcmap.bak")), File.ReadAllBytes(Path.Combine(copias, $"Reserva.vcmap.{DateTime.Now:yyyy-MM-dd}")));
            Assert.True(File.Exists(Path.Combine(copias, $"Reserva.marcas.txt.{DateTime.Now:yyyy-MM-dd}")));

            Novo("Reserva-intervalo", 1, vazio: true);
            // With another world loaded, both save files are overwritten with junk. Reopening
            // Reserva must fall back to the .bak and set the damaged files aside under corrompido
            // names.
            File.WriteAllBytes(Path.Combine(Dados, "Reserva.vcmap"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(Dados, "Reserva.marcas.txt"), "mundo\tlixo\n");
            Novo("Reserva", 12, vazio: true);
            mundo.Quadros(0.2f);
            // Point 2 was saved after the .bak was taken, so only point 1 comes back, still
            // crossed.
            Assert.Equal(new[] { 1 }, Marcadores.Pontos.Keys.ToArray());
            Assert.True(Marcadores.Pontos[1].ComX);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("pontos recuperados do .bak"));
            Assert.Single(Directory.GetFiles(Dados, "Reserva.vcmap.corrompido-*"));
            Assert.Single(Directory.GetFiles(Dados, "Reserva.marcas.txt.corrompido-*"));
        }

        [Fact]
        public void MarcasDeOutroMundoComOMesmoNomeFicamDeLado()
        {
            Vector3 onde = new Vector3(200f, 0f, -200f);
            Novo("Homonimo", 16, vazio: true);
            Achar("runa", onde);
            Enviar(50, "VC_Cross", Rede.Marca(1, true));
            // Same name with a different uid: the old files are renamed with outro-mundo and uid
            // 16, so world 17 starts empty.
            Novo("Homonimo", 17, vazio: true);
            Assert.Single(Directory.GetFiles(Dados, "Homonimo.vcmap.outro-mundo-16-*"));
            Assert.Single(Directory.GetFiles(Dados, "Homonimo.marcas.txt.outro-mundo-16-*"));
            // O mesmo id, tipo e lugar no mundo novo não herda o X do outro.
            Achar("runa", onde);
            // Reopening checks what was saved for world 17: a single point without an X.
            Reabrir("Homonimo", 17);
            Assert.False(Assert.Single(Marcadores.Pontos.Values).ComX);
        }

        [Fact]
        public void MigracaoDa130TrocaTorreEmLocalDvergr()
        {
            Vector3 torre = new Vector3(640f, 0f, 640f), escavacao = new Vector3(1280f, 0f, 1280f);
            Novo("Migracao", 13, vazio: true);
            // Both points start as torre: one 1 unit from the guard-tower location and one 5 units
            // from the excavation. Only the first is close enough to convert.
            Achar("torre", torre + new Vector3(1f, 0f, 0f));
            Achar("torre", escavacao + new Vector3(5f, 0f, 0f));
            Enviar(50, "VC_Cross", Rede.Marca(1, true));
            // Ao reabrir, os locais ainda não carregaram: o jogador recebe os tipos antigos.
            Reabrir("Migracao", 13);
            Assert.Equal("torre", Marcadores.Pontos[1].Tipo.Id);
            mundo.Zonas.RegisterLocation("Mistlands_GuardTower1_new", torre);
            mundo.Zonas.RegisterLocation("Mistlands_Excavation1", escavacao);
            // Registering the locations and advancing frames runs the conversion. The log reports
            // how many points changed.
            mundo.Quadros(0.2f);
            Assert.Equal("dvergr", Marcadores.Pontos[1].Tipo.Id);
            Assert.True(Marcadores.Pontos[1].ComX);
            // Longe demais do local: continua torre.
            Assert.Equal("torre", Marcadores.Pontos[2].Tipo.Id);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("trocou 1 pontos"));
        }

        [Fact]
        public void PontoSaiQuandoOObjetoEDestruido()
        {
            Novo("Destruidos", 14, vazio: true);
            mundo.Rede.AddPeer(50, "Ana");
            // Two copper rocks 6 units apart stand where the point was found. The point must
            // outlast one rock and go only after both are destroyed.
            GameObject a = mundo.Objeto("rock4_copper", new Vector3(200f, 0f, 200f), new Vector3(3f, 2f, 3f));
            GameObject b = mundo.Objeto("rock4_copper", new Vector3(206f, 0f, 200f), new Vector3(3f, 2f, 3f));
            Achar("cobre", new Vector3(200f, 0f, 200f));
            mundo.Quadros(0.2f);
            // Outra pedra ainda ali: o ponto fica.
            ZNetScene.instance.Destroy(a);
            mundo.Quadros(12f, 0.5f);
            Assert.True(Marcadores.Pontos.ContainsKey(1));
            ZNetScene.instance.Destroy(b);
            mundo.Quadros(8f, 0.5f);
            // Still present right after the second rock goes, so removal is delayed rather than
            // immediate.
            Assert.True(Marcadores.Pontos.ContainsKey(1));
            mundo.Quadros(3f, 0.5f);
            Assert.False(Marcadores.Pontos.ContainsKey(1));
            // Peer 50 receives exactly one VC_Removed package, carrying point id 1.
            Assert.Equal(1, Saidas(50, "VC_Removed").Single().ReadInt());
        }

        [Fact]
        public void VarreduraNaoRemoveMaisQueDez()
        {
            Novo("Varredura", 15, vazio: true);
            // Eleven copper points with no rocks at all. A sweep that would remove all 11 is over
            // the limit of ten, so nothing is removed and an error is logged.
            for (int i = 0; i < 11; i++)
            {
                Achar("cobre", new Vector3(i * 100f, 0f, -1000f));
            }
            mundo.Quadros(61f, 1f);
            Assert.Equal(11, Marcadores.Pontos.Count);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("[Error") && l.Contains("quis remover 11 pontos"));
            // Com uma pedra de volta, faltam 10: a próxima varredura remove esses.
            mundo.Objeto("rock4_copper", new Vector3(500f, 0f, -1000f), new Vector3(3f, 2f, 3f));
            mundo.Quadros(605f, 5f);
            Assert.Equal(new[] { 6 }, Marcadores.Pontos.Keys.ToArray());
        }

        private void Reabrir(string nome, long uid)
        {
            // Loading another world first makes the target world load again from its saved state.
            Novo(nome + "-intervalo", 1, vazio: true);
            Novo(nome, uid, vazio: true);
            mundo.Quadros(0.2f);
        }

        private static void Enviar(long de, string metodo, ZPackage pacote) => ZRoutedRpc.instance.DeliverFrom(de, metodo, pacote);

        private static void Achar(string tipo, Vector3 onde)
        {
            ZPackage p = new ZPackage();
            p.Write(tipo);
            p.Write(onde);
            Enviar(50, "VC_Found", p);
        }

        private static void Ola(long de, string conta)
        {
            ZPackage p = new ZPackage();
            p.Write(5);
            p.Write(conta);
            Enviar(de, "VC_Hello", p);
        }

        // Os pontos que a lista mandada ao jogador traz: id → X e exclusão.
        private static Dictionary<int, (bool x, bool excluido)> Tudo(long peer)
        {
            var pontos = new Dictionary<int, (bool, bool)>();
            foreach (ZPackage p in Saidas(peer, "VC_All"))
            {
                // Skips two leading flags. Each entry is read as id, string, position, X flag,
                // hidden flag and a trailing byte, and any change to this order misaligns every
                // later field.
                p.ReadBool();
                p.ReadBool();
                for (int n = p.ReadInt(); n > 0; n--)
                {
                    int id = p.ReadInt();
                    p.ReadString();
                    p.ReadVector3();
                    // A later list overwrites earlier values for the same id, so the result shows
                    // the last state sent.
                    pontos[id] = (p.ReadBool(), p.ReadBool());
                    p.ReadByte();
                }
            }
            return pontos;
        }
    }
}
