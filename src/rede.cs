/*
 * Defines the mod's routed message names, registers their handlers, builds the packages a client
 * sends, and applies the server's messages on the client. When a game starts, a patch registers
 * every name, resets client state, and starts the server part if this instance hosts. ZNet
 * shutdown or destruction ends it. A client first waits until network, player and minimap exist,
 * then sends a hello with the protocol and user id. Next it uploads its non-empty exploration
 * slices. After that, Achei, Acabou, MudarX, MudarExclusao and Explorei report single changes.
 * Marker lists arrive through RPC_Tudo in chunks, and the other handlers apply single updates.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cartografo;

// Um canal de comunicação entre o servidor e os jogadores.

static class Rede
{
    /// <summary>
    /// Written first in the hello package, ahead of the user id.
    /// </summary>
    private const int Protocolo = 5;
    internal const int PontosPorMensagem = 1000;

    /// <summary>
    /// Client-to-server names, handled by Servidor; both sides must register identical strings.
    /// </summary>
    internal const string RpcOla = "VC_Hello";
    internal const string RpcParteDoMapa = "VC_MapPart";
    internal const string RpcAchei = "VC_Found";
    internal const string RpcAcabou = "VC_Gone";
    internal const string RpcExplorei = "VC_Explored";
    internal const string RpcMudarX = "VC_Cross";
    internal const string RpcMudarExclusao = "VC_Hide";

    /// <summary>
    /// Server-to-client names, handled here, in Cores and in Portais.
    /// </summary>
    internal const string RpcTudo = "VC_All";
    internal const string RpcFatia = "VC_MapSlice";
    internal const string RpcNovo = "VC_New";
    internal const string RpcSumiu = "VC_Removed";
    internal const string RpcExplorado = "VC_ExploredAll";
    internal const string RpcCores = "VC_Colors";
    internal const string RpcXMudou = "VC_Crossed";
    internal const string RpcPortais = "VC_Portals";

    /// <summary>
    /// Makes the hello and initial upload happen once per session; Reiniciar clears it so a new
    /// world sends them again.
    /// </summary>
    private static bool olaEnviado;

    // O servidor já mandou a lista inteira de pontos.
    internal static bool Pronto { get; private set; }

    // Registra as mensagens do mod. Quem participa da partida, cliente ou servidor, tem que
    // registrar as mesmas mensagens pelo mesmo nome.
    internal static void Registrar()
    {
        ZRoutedRpc route = ZRoutedRpc.instance;
        route.Register<ZPackage>(RpcOla, Servidor.RPC_Ola);
        route.Register<ZPackage>(RpcParteDoMapa, Servidor.RPC_ParteDoMapa);
        route.Register<ZPackage>(RpcAchei, Servidor.RPC_Achei);
        route.Register<ZPackage>(RpcAcabou, Servidor.RPC_Acabou);
        route.Register<ZPackage>(RpcExplorei, Servidor.RPC_Explorei);
        route.Register<ZPackage>(RpcMudarX, Servidor.RPC_MudarX);
        route.Register<ZPackage>(RpcMudarExclusao, Servidor.RPC_MudarExclusao);
        route.Register<ZPackage>(RpcTudo, RPC_Tudo);
        route.Register<ZPackage>(RpcFatia, RPC_Fatia);
        route.Register<ZPackage>(RpcNovo, RPC_Novo);
        route.Register<ZPackage>(RpcSumiu, RPC_Sumiu);
        route.Register<ZPackage>(RpcExplorado, RPC_Explorado);
        route.Register<ZPackage>(RpcCores, Cores.RPC_Cores);
        route.Register<ZPackage>(RpcXMudou, RPC_XMudou);
        route.Register<ZPackage>(RpcPortais, Portais.RPC_Portais);
    }

    /// <summary>
    /// Clears the previous world's state and closes open UI, so markers, portals and exploration
    /// from an old session never leak into the next.
    /// </summary>
    internal static void Reiniciar()
    {
        olaEnviado = false;
        Pronto = false;
        MenuDoPonto.Fechar();
        BarraDeGrupos.Fechar();
        DicaDoMapa.Esconder();
        GavetaDePortais.Fechar();
        Marcadores.Limpar();
        Portais.Limpar();
        Exploracao.Reiniciar();
        Detector.Reiniciar();
        Cores.Reiniciar();
    }

    // Manda a saudação e o que o jogador explorou até agora. A espera repete todo frame até ter
    // rede, jogador e mapa prontos.
    internal static void AtualizarCliente()
    {
        // Any missing piece just returns, so the check is retried on the next call until all are
        // ready.
        if (olaEnviado || ZRoutedRpc.instance == null || Player.m_localPlayer == null
            || Minimap.instance == null || !Minimap.instance.m_hasGenerated)
        {
            return;
        }
        // Set before sending, so the hello and upload are not repeated even if the slicing below
        // returns early.
        olaEnviado = true;

        ZPackage pacote = new ZPackage();
        pacote.Write(Protocolo);
        pacote.Write(UserInfo.GetLocalUser().UserId.ToString());
        // With no target given, the call goes to the server.
        ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcOla, pacote);

        // O que o jogador já tinha explorado vai em fatias, pulando as vazias.
        byte[] bits = Plugin.MapaCompartilhado.Value ? Exploracao.BitsLocais() : null;
        // Null when map sharing is off, in which case only the hello is sent.
        if (bits is null)
        {
            return;
        }
        for (int fatia = 0; fatia < Exploracao.Fatias; fatia++)
        {
            if (Exploracao.FatiaVazia(bits, fatia))
            {
                continue;
            }
            // Uploads are marked non-initial with a total of 0; those two fields carry meaning
            // only in slices the server sends.
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcParteDoMapa, Fatia(fatia, false, 0, Exploracao.Recortar(bits, fatia)));
        }
    }

    internal static void Achei(Tipo tipo, Vector3 posicao)
    {
        ZPackage pacote = new ZPackage();
        pacote.Write(tipo.Id);
        pacote.Write(posicao);
        ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcAchei, pacote);
    }

    internal static void Acabou(int id)
    {
        ZPackage pacote = new ZPackage();
        pacote.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcAcabou, pacote);
    }

    internal static void MudarX(int id, bool comX)
    {
        // Marca builds the same id-plus-flag package for both the X mark and exclusion changes.
        ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcMudarX, Marca(id, comX));
    }

    internal static void MudarExclusao(int id, bool excluido)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcMudarExclusao, Marca(id, excluido));
    }

    internal static ZPackage Marca(int id, bool valor)
    {
        ZPackage pacote = new ZPackage();
        pacote.Write(id);
        pacote.Write(valor);
        return pacote;
    }

    // Manda o que o jogador acabou de descobrir no mapa, em mensagens de até 10 mil setores.
    internal static void Explorei(List<int> indices)
    {
        // With 25,000 indices and a per-message limit of 10,000, messages start at 0, 10,000 and
        // 20,000, the last carrying 5,000. An empty list sends nothing.
        for (int inicio = 0; inicio < indices.Count; inicio += Exploracao.IndicesPorMensagem)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(Rede.RpcExplorei, Indices(indices, inicio));
        }
    }

    internal static ZPackage Indices(List<int> indices, int inicio)
    {
        // The last message carries only what remains.
        int quantos = Mathf.Min(Exploracao.IndicesPorMensagem, indices.Count - inicio);
        ZPackage dentro = new ZPackage();
        dentro.Write(quantos);
        for (int i = inicio; i < inicio + quantos; i++)
        {
            dentro.Write(indices[i]);
        }
        ZPackage pacote = new ZPackage();
        // Count and indices go into an inner package that is sent compressed; LerIndices reads it
        // back in the same order.
        pacote.WriteCompressed(dentro);
        return pacote;
    }

    internal static List<int> LerIndices(ZPackage pacote)
    {
        ZPackage dentro = pacote.ReadCompressedPackage();
        int quantos = dentro.ReadInt();
        // The capacity is clamped so a negative or huge count read from the wire cannot cause a
        // bad allocation. A negative count simply reads nothing.
        var indices = new List<int>(Mathf.Clamp(quantos, 0, Exploracao.IndicesPorMensagem));
        for (int i = 0; i < quantos; i++)
        {
            indices.Add(dentro.ReadInt());
        }
        return indices;
    }

    internal static ZPackage Bytes(byte[] bytes)
    {
        ZPackage pacote = new ZPackage();
        pacote.Write(bytes);
        return pacote;
    }

    internal static ZPackage Fatia(int fatia, bool inicial, int totalInicial, byte[] dados)
    {
        var pacote = new ZPackage();
        pacote.Write(fatia);
        pacote.Write(inicial);
        pacote.Write(totalInicial);
        // Field order is slice, initial flag, total, then the compressed bytes, matching
        // RPC_Fatia's reads.
        pacote.WriteCompressed(Bytes(dados));
        return pacote;
    }

    // ------------------------------------------------------------------ cliente

    private static void RPC_Tudo(long remetente, ZPackage pacote)
    {
        if (ZNet.instance.IsDedicated())
        {
            return;
        }
        bool inicio = pacote.ReadBool();
        bool fim = pacote.ReadBool();
        // A start chunk clears existing markers before the new ones are added.
        if (inicio)
        {
            Marcadores.Limpar();
        }
        int quantos = pacote.ReadInt();
        for (int i = 0; i < quantos; i++)
        {
            int id = pacote.ReadInt();
            string tipo = pacote.ReadString();
            Vector3 posicao = pacote.ReadVector3();
            bool comX = pacote.ReadBool();
            bool excluido = pacote.ReadBool();
            Classe classe = LerClasse(pacote);
            Marcadores.Adicionar(id, tipo, posicao, comX, excluido, classe);
        }
        // Pronto becomes true only after the last chunk, once the full marker list is in.
        if (fim)
        {
            Pronto = true;
            Plugin.Log.LogInfo($"Servidor mandou {Marcadores.Pontos.Count} pontos");
        }
    }

    private static void RPC_Fatia(long remetente, ZPackage pacote)
    {
        // With sharing off, incoming slices are ignored entirely.
        if (ZNet.instance.IsDedicated() || !Plugin.MapaCompartilhado.Value)
        {
            return;
        }
        int fatia = pacote.ReadInt();
        bool inicial = pacote.ReadBool();
        int total = pacote.ReadInt();
        Exploracao.ReceberFatia(fatia, inicial, total, pacote.ReadCompressedPackage().ReadByteArray());
    }

    private static void RPC_Novo(long remetente, ZPackage pacote)
    {
        if (ZNet.instance.IsDedicated())
        {
            return;
        }
        int id = pacote.ReadInt();
        string tipoId = pacote.ReadString();
        Vector3 posicao = pacote.ReadVector3();
        long criador = pacote.ReadLong();
        Classe classe = LerClasse(pacote);
        Marcadores.Adicionar(id, tipoId, posicao, false, false, classe);
        // Só quem descobriu o ponto recebe o aviso.
        if (criador == ZRoutedRpc.instance.m_id
            && Plugin.AvisoAoDescobrir.Value
            && Player.m_localPlayer != null
            && Catalogo.PorId.TryGetValue(tipoId, out Tipo tipo)
            && !Marcadores.Oculto(tipo, classe))
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                "$msg_pin_added: " + tipo.Rotulo, 0, Icones.Obter(tipo));
        }
    }

    private static Classe LerClasse(ZPackage pacote)
    {
        byte valor = pacote.ReadByte();
        // Byte values outside Classe's defined members become Classe.Nenhuma.
        return Enum.IsDefined(typeof(Classe), valor) ? (Classe)valor : Classe.Nenhuma;
    }

    private static void RPC_Sumiu(long remetente, ZPackage pacote)
    {
        if (!ZNet.instance.IsDedicated())
        {
            Marcadores.Remover(pacote.ReadInt());
        }
    }

    private static void RPC_XMudou(long remetente, ZPackage pacote)
    {
        if (!ZNet.instance.IsDedicated())
        {
            Marcadores.MudarX(pacote.ReadInt(), pacote.ReadBool());
        }
    }

    private static void RPC_Explorado(long remetente, ZPackage pacote)
    {
        if (!ZNet.instance.IsDedicated() && Plugin.MapaCompartilhado.Value)
        {
            Exploracao.AplicarIndices(LerIndices(pacote));
        }
    }

}

// Registra as mensagens quando o jogo começa e, no servidor, inicia a parte do servidor.
[HarmonyPatch(typeof(Game), "Start")]
static class RegistrarRede
{
    private static void Postfix()
    {
        // Registration comes first. Reiniciar then clears leftover client state, and only a
        // hosting instance starts the server part.
        Rede.Registrar();
        Rede.Reiniciar();
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            Servidor.Iniciar();
        }
    }
}

// Encerra a parte do servidor ao desligar ou sair do mundo.
[HarmonyPatch(typeof(ZNet), "Shutdown")]
static class SalvarAoDesligar
{
    private static void Prefix()
    {
        // Shutdown and destruction both end the server part, covering either way of leaving the
        // world.
        Servidor.Encerrar();
    }
}

[HarmonyPatch(typeof(ZNet), "OnDestroy")]
static class SalvarAoSair
{
    private static void Prefix()
    {
        Servidor.Encerrar();
    }
}
