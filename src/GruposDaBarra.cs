/*
 * Sorts every catalog type into one of ten drawer-bar groups and keeps them in display order. The
 * static constructor walks Ordem and looks each id up in Catalogo.PorId. It appends each type
 * found to its group's Tipos and records it in PorTipo. Any catalog type still unplaced is then
 * routed by DoCatalogo, appended to the end of that group, and a warning is logged. After that,
 * De, Fixo, PorId, Pequena and Icone only read this state; the group lists are filled once, when
 * the class is first used.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cartografo
{
    /// <summary>
    /// Família de tipos numa barra da gaveta. Qualquer tipo do catálogo cabe em alguma;
    /// o que não está na <see cref="Ordem"/> cai em <see cref="DoCatalogo"/>.
    /// </summary>
    internal sealed class GrupoDaBarra
    {
        internal readonly string Id;
        internal readonly string Titulo;

        /// <summary>
        /// Read for any type through GruposDaBarra.Fixo; true for Bases, Portais, Chefes, Missoes
        /// and Mercadores.
        /// </summary>
        internal readonly bool Fixo;

        /// <summary>
        /// Only Estruturas sets this to true.
        /// </summary>
        internal readonly bool Habitantes;

        /// <summary>
        /// Filled only by the GruposDaBarra static constructor: first in Ordem's sequence, then any
        /// leftover catalog types at the end.
        /// </summary>
        internal readonly List<Tipo> Tipos = new List<Tipo>();

        internal GrupoDaBarra(string id, string titulo, bool fixo = false, bool habitantes = false)
        {
            Id = id;
            Titulo = titulo;
            Fixo = fixo;
            Habitantes = habitantes;
        }
    }

    internal static class GruposDaBarra
    {
        internal static readonly GrupoDaBarra Bases = new GrupoDaBarra("bases", "$vc_ui_bases", true);
        internal static readonly GrupoDaBarra Portais = new GrupoDaBarra("portais", "$menu_portals", true);
        internal static readonly GrupoDaBarra Minerios = new GrupoDaBarra("minerios", "$vc_group_ores");
        internal static readonly GrupoDaBarra Coleta = new GrupoDaBarra("coleta", "$vc_group_gathering");
        internal static readonly GrupoDaBarra Masmorras = new GrupoDaBarra("masmorras", "$vc_group_dungeons");
        internal static readonly GrupoDaBarra Chefes = new GrupoDaBarra("chefes", "$vc_group_bosses", true);
        internal static readonly GrupoDaBarra Missoes = new GrupoDaBarra("missoes", "$vc_ui_quests", true);
        internal static readonly GrupoDaBarra Mercadores = new GrupoDaBarra("mercadores", "$vc_ui_merchants", true);
        internal static readonly GrupoDaBarra Estruturas = new GrupoDaBarra("estruturas", "$vc_group_structures", false, true);
        internal static readonly GrupoDaBarra Spawns = new GrupoDaBarra("spawns", "$vc_group_spawns");

        /// <summary>
        /// Same sequence as Ordem; PorId searches this array.
        /// </summary>
        internal static readonly GrupoDaBarra[] Todos =
        {
            Bases, Portais, Minerios, Coleta, Masmorras, Chefes, Missoes, Mercadores, Estruturas, Spawns
        };

        /// <summary>
        /// Matched by type id, independently of group membership; every id here also appears in the
        /// Estruturas entry of Ordem.
        /// </summary>
        internal static readonly HashSet<string> Pequenas = new HashSet<string>
            { "casa", "torre", "ruina", "pedras", "runa", "cabana", "acampamento", "poco", "naufragio", "escavacao" };

        /// <summary>Tipos na ordem que a barra os mostra.</summary>
        private static readonly (GrupoDaBarra grupo, string[] tipos)[] Ordem =
        {
            (Bases, new[] { "base" }),
            (Portais, new[] { "portal" }),
            (Minerios, new[] { "cobre", "estanho", "prata", "obsidiana", "ferro", "marmore", "sucata", "tecido", "flametal", "gammeltroll" }),
            (Coleta, new[] { "ovos", "ninho", "enxofre", "gosma", "piche", "ponte", "seiva" }),
            (Masmorras, new[] { "cripta", "cripta_afundada", "caverna_troll", "caverna_urso", "caverna_gelo", "mina", "buraco", "morkhalla", "tuneis" }),
            (Chefes, new[] { "chefe_eikthyr", "chefe_anciao", "chefe_massa", "chefe_moder", "chefe_yagluth", "cidadela", "chefe_fader", "chefe_kall" }),
            (Missoes, new[] { "hildir_tumba", "hildir_caverna", "hildir_torre", "misterio", "pinos_missao" }),
            (Mercadores, new[] { "comerciante" }),
            (Estruturas, new[] { "casa", "torre", "ruina", "vila", "fuling", "cabana", "dvergr", "acampamento", "pedras", "memorial", "poco", "escavacao", "pinaculo", "fortaleza", "naufragio", "runa" }),
            (Spawns, new[] { "anao", "esqueleto", "draugr", "surtling", "carbonizado", "efigie", "elaking", "massa", "krigen" })
        };

        /// <summary>
        /// Maps each placed type to exactly one group, and doubles as the "already placed" check in
        /// the static constructor.
        /// </summary>
        private static readonly Dictionary<Tipo, GrupoDaBarra> PorTipo = new Dictionary<Tipo, GrupoDaBarra>();

        static GruposDaBarra()
        {
            foreach (var (grupo, tipos) in Ordem)
            {
                foreach (string id in tipos)
                {
                    // Ids absent from the catalog are skipped without a warning. Because of
                    // ContainsKey, an id listed under two groups stays in the first one reached,
                    // so later entries cannot move it.
                    if (!Catalogo.PorId.TryGetValue(id, out Tipo tipo) || PorTipo.ContainsKey(tipo)) continue;
                    grupo.Tipos.Add(tipo);
                    PorTipo[tipo] = grupo;
                }
            }

            // Tipo do catálogo que ficou fora da ordem não pode ficar invisível.
            foreach (Tipo tipo in Catalogo.Lista.Where(tipo => !PorTipo.ContainsKey(tipo)))
            {
                // Leftover types go to the end of the group, after all the types from Ordem.
                GrupoDaBarra grupo = DoCatalogo(tipo);
                grupo.Tipos.Add(tipo);
                PorTipo[tipo] = grupo;
                Plugin.Log.LogWarning("Tipo " + tipo.Id + " fora da ordem da barra: entrou no fim de " + grupo.Id);
            }
        }

        /// <summary>
        /// Picks the group from the type's catalog Grupo. Jogadores splits into Portais for
        /// Catalogo.Portal and Bases otherwise. DoJogo splits into Mercadores for
        /// Catalogo.Comerciante and Missoes otherwise. Any other value falls to Estruturas.
        /// </summary>
        private static GrupoDaBarra DoCatalogo(Tipo tipo)
        {
            switch (tipo.Grupo)
            {
                case Grupo.Minerios: return Minerios;
                case Grupo.Coleta: return Coleta;
                case Grupo.Masmorras: return Masmorras;
                case Grupo.Chefes: return Chefes;
                case Grupo.Spawns: return Spawns;
                case Grupo.Jogadores: return tipo == Catalogo.Portal ? Portais : Bases;
                case Grupo.DoJogo: return tipo == Catalogo.Comerciante ? Mercadores : Missoes;
            }
            return Estruturas;
        }

        internal static GrupoDaBarra De(Tipo tipo)
        {
            // A type never placed, such as one not in Catalogo.Lista, is reported as Estruturas
            // rather than null.
            return PorTipo.TryGetValue(tipo, out GrupoDaBarra grupo) ? grupo : Estruturas;
        }

        internal static GrupoDaBarra PorId(string id)
        {
            // Returns null when no group has that id.
            return Todos.FirstOrDefault(grupo => grupo.Id == id);
        }

        internal static bool Fixo(Tipo tipo)
        {
            return De(tipo).Fixo;
        }

        internal static bool Pequena(Tipo tipo)
        {
            return Pequenas.Contains(tipo.Id);
        }

        /// <summary>Ícone da barra.</summary>
        internal static Sprite Icone(GrupoDaBarra grupo)
        {
            // Minerios prefers the iron pickaxe item icon and uses its first type only if that
            // lookup returns null; this and the fallbacks below need the group to hold at least
            // one type.
            if (grupo == Minerios) return Icones.DeItem("PickaxeIron") ?? Icones.Obter(grupo.Tipos[0]);
            // Coleta, Masmorras, Estruturas and Spawns have a fixed representative id; for any
            // other group id stays null and its first type is used. For example, Chefes shows
            // chefe_eikthyr if the catalog has it.
            string id = grupo == Coleta ? "seiva" : grupo == Masmorras ? "cripta" : grupo == Estruturas ? "torre" : grupo == Spawns ? "draugr" : null;
            return Icones.Obter(id != null && Catalogo.PorId.TryGetValue(id, out Tipo tipo) ? tipo : grupo.Tipos[0]);
        }
    }
}
