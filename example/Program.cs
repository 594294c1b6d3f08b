using System;
using System.IO;
using UnityEngine;

namespace Exemplo
{
    /// <summary>
    /// A partida de exemplo: carrega o plug-in, anda e olha em volta, mostra o log e o mapa, e sai.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string pasta = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "cartografo-exemplo", "config");
            Directory.CreateDirectory(pasta);
            Mundo.CarregarPlugin(pasta);
            Mundo mundo = Mundo.Novo();

            // O jogador olha a cripta ao longe, entra na área da pedra e chega perto da cama e do spawner.
            mundo.Olhar(new Vector3(0f, 0f, 240f), new Vector3(0f, 0f, 1f));
            mundo.Quadros(3f);
            mundo.Olhar(new Vector3(245f, 0f, 0f), new Vector3(1f, 0f, 0f));
            mundo.Quadros(1f);
            mundo.Olhar(new Vector3(100f, 0f, -95f), new Vector3(0f, 0f, -1f));
            mundo.Quadros(1f);
            mundo.Olhar(new Vector3(-115f, 0f, 60f), new Vector3(-1f, 0f, 0f));
            mundo.Quadros(1f);
            // A mira no minério de cobre.
            mundo.Olhar(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f));
            mundo.Jogador.m_hovering = Achar("rock4_copper");
            mundo.Quadros(1f);
            mundo.Jogador.m_hovering = null;

            System.Console.WriteLine();
            System.Console.WriteLine("== Mensagens ao jogador ==");
            foreach (var mensagem in mundo.Jogador.m_messages)
            {
                System.Console.WriteLine(Localization.instance.Localize(mensagem.text));
            }
            System.Console.WriteLine("== No mapa ==");
            foreach (Minimap.PinData pino in mundo.Mapa.m_pins)
            {
                System.Console.WriteLine($"{pino.m_type} \"{Localization.instance.Localize(pino.m_name)}\" em {pino.m_pos.x:0}, {pino.m_pos.z:0}");
            }
            System.Console.WriteLine("== Menu da marreta ==");
            System.Console.WriteLine(string.Join(", ", mundo.Menu.m_pieces.ConvertAll(p => p.name)));

            // O jogo sai: salva o mundo, desliga a rede e fecha.
            mundo.Sair();
            Engine.Quit();
            System.Console.WriteLine("== Arquivos ==");
            foreach (string arquivo in Directory.GetFiles(pasta, "*", SearchOption.AllDirectories))
            {
                System.Console.WriteLine(arquivo);
            }
        }

        private static GameObject Achar(string prefab)
        {
            foreach (ZNetView vista in ZNetScene.instance.m_instances.Values)
            {
                if (Utils.GetPrefabName(vista.gameObject) == prefab)
                {
                    return vista.gameObject;
                }
            }
            return null;
        }
    }
}
