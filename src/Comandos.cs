using System.IO;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Cartografo
{
    /// <summary>
    /// Os comandos de console da mod: sm_capture e sm_status.
    /// </summary>
    internal static class Comandos
    {
        internal static void Registrar()
        {
            CommandManager.Instance.AddConsoleCommand(new SalvarCaptura());
            CommandManager.Instance.AddConsoleCommand(new Situacao());
        }

        private static void Escrever(string linha) => Console.instance.Print(linha);

        // Grava a última captura da tela, a mesma que a medida de contraste usa, na pasta de dados da mod.
        private sealed class SalvarCaptura : ConsoleCommand
        {
            public override string Name => "sm_capture";
            public override string Help => "Saves the last screen capture of the contrast check as a PNG";

            public override void Run(string[] args)
            {
                if (Captura.Pixels == null || Captura.Ultima == null)
                {
                    Escrever("No screen capture yet: look at a place to be discovered first.");
                    return;
                }
                // The same folder the server keeps its files in.
                string pasta = Path.Combine(Paths.ConfigPath, Plugin.PastaDeDados);
                Directory.CreateDirectory(pasta);
                string arquivo = Path.Combine(pasta, "sm_capture.png");
                File.WriteAllBytes(arquivo, Captura.Ultima.EncodeToPNG());
                Escrever($"Screen capture ({Captura.Largura}x{Captura.Altura}) saved to {arquivo}");
            }
        }

        // As contagens dos pontos, dos portais e do agrupamento, e a última avaliação pela vista.
        private sealed class Situacao : ConsoleCommand
        {
            public override string Name => "sm_status";
            public override string Help => "Prints the map's point, portal and zoom counts and the last sight check";

            public override void Run(string[] args)
            {
                Escrever(Marcadores.Resumo());
                Escrever(PinosDePortal.Resumo());
                Escrever(Agrupamento.Resumo());
                Escrever("Last sight check: " + (Detector.Ultima.Length > 0 ? Detector.Ultima : "none yet."));
            }
        }
    }
}
