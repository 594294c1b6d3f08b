/*
 * Keeps a server-side snapshot of the world's teleport portals and sends the whole list to clients
 * in chunks whenever it changes. Clients put the chunks back together and notify subscribers. On
 * the server, IniciarServidor resets the snapshot and hooks the map option. Option changes and
 * Destruido only set a flag, which AtualizarServidor acts on. The Game.ConnectPortals postfix and
 * a joining player trigger an immediate check. Retratar compares a fresh snapshot with the stored
 * one, so Enviar broadcasts only on a real change. On the client, RPC_Portais buffers chunks until
 * the last one, then swaps the list, rebuilds PorId and raises Mudou.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cartografo;

// Os portais de teletransporte: onde estão, que nome têm, que ícone usam, e qual é o outro lado.
//
// O servidor tira um retrato dos portais do mundo e, quando algo muda, manda a lista inteira aos
// jogadores, em pedaços. O cliente junta os pedaços e avisa quem acompanha a lista.
static class Portais
{
    // O texto de cada portal é cortado neste tamanho.
    private const int MaximoDoTexto = 100;

    // Quantos portais vão em cada mensagem.
    private const int PortaisPorMensagem = 250;

    /// <summary>
    /// Last snapshot taken, keyed by ZDO id; Enviar serialises from it, so it must be refreshed by
    /// Retratar before sending.
    /// </summary>
    private static Dictionary<ZDOID, Portal> retrato = new Dictionary<ZDOID, Portal>();
    /// <summary>
    /// Set by option changes and Destruido and cleared in Conferir, so several changes between
    /// updates cause a single rebuild.
    /// </summary>
    private static bool refazer;
    /// <summary>
    /// Client buffer for a transfer in progress; null means none is under way, and non-initial
    /// chunks arriving then are dropped.
    /// </summary>
    private static List<Portal> chegando;

    internal sealed class Portal
    {
        internal ZDOID Id;
        internal int Prefab;
        internal Vector3 Pos;
        internal string Nome;
        internal string Autor;
        internal ZDOID Par;

        internal bool Igual(Portal outro)
        {
            // Id is left out because Iguais already pairs portals by key. Unity's Vector3 == is
            // approximate, so tiny position jitter does not count as a change.
            return Prefab == outro.Prefab && Pos == outro.Pos && Nome == outro.Nome && Autor == outro.Autor && Par == outro.Par;
        }
    }

    internal static void IniciarServidor()
    {
        // With an empty snapshot, the first check after start counts every existing portal as a
        // change and broadcasts.
        retrato = new Dictionary<ZDOID, Portal>();
        refazer = false;

        // Removing before adding keeps a single handler if IniciarServidor runs again in the same
        // session.
        Plugin.PortaisNoMapa.SettingChanged -= AoMudarConfiguracao;
        Plugin.PortaisNoMapa.SettingChanged += AoMudarConfiguracao;
    }

    private static void AoMudarConfiguracao(object remetente, EventArgs e)
    {
        refazer = true;
    }

    internal static void Destruido()
    {
        refazer = true;
    }

    internal static void AtualizarServidor()
    {
        if (refazer)
        {
            Conferir();
        }
    }

    // Confere se os portais mudaram (posição, nome, ícone, ou o portal em que foram ligados) e, se
    // sim, manda a lista refeita a todos.
    private static void Conferir()
    {
        // Cleared before rebuilding, so any request already pending is covered by this check.
        refazer = false;
        if (Retratar())
        {
            Enviar(ZRoutedRpc.Everybody);
        }
    }

    // Manda a situação atual a um jogador que entra; se algo mudou, manda a todos.
    internal static void EnviarAoQueEntrou(long destino)
    {
        // After a change everyone, the newcomer included, needs the new list. Otherwise only the
        // newcomer gets the unchanged list.
        if (Retratar())
        {
            Enviar(ZRoutedRpc.Everybody);
        }
        else
        {
            Enviar(destino);
        }
    }

    private static bool Retratar()
    {
        var novo = new Dictionary<ZDOID, Portal>();
        // With the option off, or without ZDOMan, novo stays empty. If the stored snapshot had
        // portals, that is a change, and the empty list sent clears them from clients.
        if (Plugin.PortaisNoMapa.Value && ZDOMan.instance != null)
        {
            foreach (List<ZDO> lista in ZDOMan.instance.GetPortals().Values)
            {
                foreach (ZDO zdo in lista)
                {
                    if (zdo == null)
                    {
                        continue;
                    }
                    // The indexer overwrites, so a ZDO listed twice yields one entry instead of
                    // throwing.
                    novo[zdo.m_uid] = new Portal
                    {
                        Id = zdo.m_uid,
                        Prefab = zdo.GetPrefab(),
                        Pos = zdo.GetPosition(),
                        Nome = Cortar(zdo.GetString(ZDOVars.s_tag)),
                        Autor = Cortar(zdo.GetString(ZDOVars.s_tagauthor)),
                        Par = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)
                    };
                }
            }
            // O outro lado de um portal que já não está na lista é desfeito.
            foreach (Portal portal in novo.Values)
            {
                // A link to a portal outside the snapshot becomes None, so clients never receive
                // an id they cannot look up.
                if (!portal.Par.IsNone() && !novo.ContainsKey(portal.Par))
                {
                    portal.Par = ZDOID.None;
                }
            }
        }

        if (Iguais(novo, retrato))
        {
            return false;
        }
        retrato = novo;
        return true;
    }

    private static bool Iguais(Dictionary<ZDOID, Portal> a, Dictionary<ZDOID, Portal> b)
    {
        // Equal counts, plus every key of a found in b with equal data, means identical contents
        // because keys are unique.
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (KeyValuePair<ZDOID, Portal> par in a)
        {
            Portal outro;
            if (!b.TryGetValue(par.Key, out outro) || !par.Value.Igual(outro))
            {
                return false;
            }
        }
        return true;
    }

    private static string Cortar(string texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return "";
        }
        // A 130-character name keeps its first 100 UTF-16 characters.
        return texto.Length > MaximoDoTexto ? texto.Substring(0, MaximoDoTexto) : texto;
    }

    private static void Enviar(long destino)
    {
        List<Portal> portais = new List<Portal>(retrato.Values);
        int posicao = 0;
        // Sempre manda ao menos uma mensagem, mesmo sem nenhum portal.
        do
        {
            // With 600 portals the chunks carry 250, 250 and 100, flagged (start, not end),
            // (neither) and (end). With none, a single empty chunk flagged both start and end lets
            // clients clear their list.
            int quantos = Mathf.Min(PortaisPorMensagem, portais.Count - posicao);
            ZPackage pacote = new ZPackage();
            pacote.Write(posicao == 0);
            pacote.Write(posicao + quantos >= portais.Count);
            pacote.Write(quantos);
            for (int i = posicao; i < posicao + quantos; i++)
            {
                Portal portal = portais[i];
                pacote.Write(portal.Id);
                pacote.Write(portal.Prefab);
                pacote.Write(portal.Pos);
                pacote.Write(portal.Nome);
                pacote.Write(portal.Autor);
                pacote.Write(portal.Par);
            }
            // Field order must match the reads in RPC_Portais exactly.
            ZRoutedRpc.instance.InvokeRoutedRPC(destino, Rede.RpcPortais, pacote);
            posicao += quantos;
        } while (posicao < portais.Count);
    }

    // ------------------------------------------------------------------ cliente

    private static List<Portal> lista = new List<Portal>();
    /// <summary>
    /// Rebuilt from lista on each complete transfer; with duplicate ids, the later entry wins here
    /// while lista keeps both.
    /// </summary>
    private static readonly Dictionary<ZDOID, Portal> PorId = new Dictionary<ZDOID, Portal>();

    // Os portais como chegaram do servidor.
    internal static IReadOnlyList<Portal> Lista => lista;

    internal static event Action Mudou;

    internal static Portal Achar(ZDOID id)
    {
        Portal portal;
        return PorId.TryGetValue(id, out portal) ? portal : null;
    }

    // O outro lado do portal, conferindo se os dois se apontam mesmo.
    internal static Portal ParDe(Portal portal)
    {
        Portal outro = portal.Par.IsNone() ? null : Achar(portal.Par);
        // Both must point at each other; if A.Par is B but B.Par is C, A has no pair.
        return outro != null && outro.Par == portal.Id ? outro : null;
    }

    internal static void Limpar()
    {
        chegando = null;
        // Already empty means nothing to announce, so listeners are not called.
        if (lista.Count == 0)
        {
            return;
        }
        // A new list instead of Clear leaves any list previously read from Lista untouched.
        lista = new List<Portal>();
        PorId.Clear();
        AvisarMudanca();
    }

    // A lista refeita do servidor.
    internal static void RPC_Portais(long remetente, ZPackage pacote)
    {
        if (ZNet.instance.IsDedicated())
        {
            return;
        }
        bool inicio = pacote.ReadBool();
        bool fim = pacote.ReadBool();
        int quantos = pacote.ReadInt();

        // A start chunk discards any half-finished transfer. A later chunk with no buffer (for
        // example, after Limpar) is ignored unread.
        if (inicio)
        {
            chegando = new List<Portal>();
        }
        if (chegando == null)
        {
            return;
        }
        for (int i = 0; i < quantos; i++)
        {
            var portal = new Portal();
            portal.Id = pacote.ReadZDOID();
            portal.Prefab = pacote.ReadInt();
            portal.Pos = pacote.ReadVector3();
            portal.Nome = pacote.ReadString();
            portal.Autor = pacote.ReadString();
            portal.Par = pacote.ReadZDOID();
            chegando.Add(portal);
        }
        if (!fim)
        {
            return;
        }
        // The visible list is swapped only on the last chunk, so readers never see a partial list.
        lista = chegando;
        chegando = null;
        PorId.Clear();
        foreach (Portal portal in lista)
        {
            PorId[portal.Id] = portal;
        }
        AvisarMudanca();
    }

    private static void AvisarMudanca()
    {
        if (Mudou == null)
        {
            return;
        }
        // Each listener is called separately, so one that throws is logged without stopping the
        // rest.
        foreach (Delegate ouvinte in Mudou.GetInvocationList())
        {
            try
            {
                ((Action)ouvinte)();
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Erro ao atualizar os portais: {error}");
            }
        }
    }

    [HarmonyPatch(typeof(Game), "ConnectPortals")]
    private static class VigiarPortais
    {
        private static void Postfix()
        {
            try
            {
                // Runs the check right away instead of flagging it, and only while the server part
                // is active; errors are logged so they don't reach the game method's caller.
                if (Servidor.Ativo)
                {
                    Conferir();
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Não consegui conferir os portais: {error}");
            }
        }
    }
}
