using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cartografo;

// A cor de cada jogador no mapa. O servidor dá a cada um uma cor diferente e manda a tabela a quem
// entra, e a todos quando ela muda; o cliente guarda a tabela, pinta os marcadores dos jogadores e
// mantém ligada a opção "Visível para os outros jogadores".
static class Cores
{
    // Servidor: por id do par, o nome do jogador e o índice da sua cor.
    private static readonly Dictionary<long, (string nome, int indice)> Dadas = new();
    private static readonly Dictionary<long, string> Agora = new();

    // Cliente: a cor de cada jogador, pelo nome que o pino dele leva.
    private static readonly Dictionary<string, Color> PorNome = new();

    /// <summary>
    /// The option this client holds on, and the player's own choice from before, given back when
    /// the setting goes off. A new map's option (a new world) is taken afresh.
    /// </summary>
    private static Toggle travada;
    private static bool escolhaDoJogador;

    internal static void Reiniciar()
    {
        Dadas.Clear();
        PorNome.Clear();
    }

    // ------------------------------------------------------------------ servidor

    internal static void AtualizarServidor()
    {
        if (Atribuir())
        {
            Mandar(ZRoutedRpc.Everybody);
        }
    }

    // A tabela vai a quem entrou; se ela mudou com a entrada, vai a todos.
    internal static void Enviar(long destino)
    {
        Mandar(Atribuir() ? ZRoutedRpc.Everybody : destino);
    }

    // Confere quem está na partida; diz se a tabela mudou.
    private static bool Atribuir()
    {
        Agora.Clear();
        foreach (ZNetPeer par in ZNet.instance.GetPeers())
        {
            Agora[par.m_uid] = par.m_playerName ?? "";
        }
        // Num servidor com jogador, o anfitrião também tem a sua cor.
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
        {
            Agora[ZRoutedRpc.instance.m_id] = Player.m_localPlayer.GetPlayerName();
        }
        bool mudou = false;
        foreach (long saiu in Dadas.Keys.Where(uid => !Agora.ContainsKey(uid)).ToList())
        {
            Dadas.Remove(saiu);
            mudou = true;
        }
        foreach (KeyValuePair<long, string> jogador in Agora)
        {
            if (Dadas.TryGetValue(jogador.Key, out var dada) && dada.nome == jogador.Value)
            {
                continue;
            }
            // Quem chega recebe o menor índice livre; quem só mudou de nome guarda o seu.
            int indice = dada.nome != null ? dada.indice : Enumerable.Range(0, Dadas.Count + 1).First(i => Dadas.Values.All(d => d.indice != i));
            Dadas[jogador.Key] = (jogador.Value, indice);
            mudou = true;
        }
        return mudou;
    }

    private static void Mandar(long destino)
    {
        ZPackage pacote = new ZPackage();
        pacote.Write(Dadas.Count);
        foreach ((string nome, int indice) in Dadas.Values)
        {
            Color cor = CorDe(indice);
            pacote.Write(nome);
            pacote.Write(new Vector3(cor.r, cor.g, cor.b));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(destino, Rede.RpcCores, pacote);
    }

    // Matizes espalhados pela razão áurea: cores dadas em seguida ficam longe no círculo de cores.
    private static Color CorDe(int indice)
    {
        float h = indice * 0.618034f % 1f * 6f;
        return new Color(Mathf.Clamp01(Mathf.Abs(h - 3f) - 1f), Mathf.Clamp01(2f - Mathf.Abs(h - 2f)), Mathf.Clamp01(2f - Mathf.Abs(h - 4f)));
    }

    // ------------------------------------------------------------------ cliente

    internal static void RPC_Cores(long remetente, ZPackage pacote)
    {
        if (ZNet.instance.IsDedicated())
        {
            return;
        }
        PorNome.Clear();
        int quantos = pacote.ReadInt();
        for (int i = 0; i < quantos; i++)
        {
            string nome = pacote.ReadString();
            Vector3 cor = pacote.ReadVector3();
            PorNome[nome] = new Color(cor.x, cor.y, cor.z);
        }
        if (Minimap.instance != null)
        {
            Minimap.instance.m_pinUpdateRequired = true;
        }
    }

    // Com a configuração ligada, a opção de posição pública fica ligada e travada; desligada, volta
    // a ser do jogador, com a escolha que ele tinha.
    internal static void AtualizarJogador()
    {
        Minimap mapa = Minimap.instance;
        if (mapa == null || mapa.m_publicPosition == null)
        {
            return;
        }
        Toggle opcao = mapa.m_publicPosition;
        bool ligado = Plugin.JogadoresVisiveis.Value;
        if (ligado && travada != opcao)
        {
            escolhaDoJogador = opcao.isOn;
            travada = opcao;
            // The player markers change colour with the setting.
            mapa.m_pinUpdateRequired = true;
        }
        else if (!ligado && travada != null)
        {
            opcao.isOn = escolhaDoJogador;
            opcao.interactable = true;
            travada = null;
            mapa.m_pinUpdateRequired = true;
        }
        if (ligado)
        {
            opcao.isOn = true;
            opcao.interactable = false;
        }
    }

    // Depois que o jogo atualiza os pinos, cada jogador fica com a sua cor.
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    private static class PintarJogadores
    {
        private static void Postfix(Minimap __instance)
        {
            foreach (Minimap.PinData pino in __instance.m_pins)
            {
                if (pino.m_type == Minimap.PinType.Player && pino.m_iconElement != null)
                {
                    pino.m_iconElement.color = Plugin.JogadoresVisiveis.Value && PorNome.TryGetValue(pino.m_name ?? "", out Color cor) ? cor : Color.white;
                }
            }
        }
    }
}
