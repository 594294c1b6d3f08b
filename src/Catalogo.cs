using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Cartografo
{
    internal static class Catalogo
    {
        /// <summary>
        /// Keyed by type id. Lista keeps the same types in registration order.
        /// </summary>
        internal static readonly Dictionary<string, Tipo> PorId = new Dictionary<string, Tipo>();
        internal static readonly List<Tipo> Lista = new List<Tipo>();
        internal static readonly Dictionary<int, Tipo> PorObjeto = new Dictionary<int, Tipo>();
        internal static readonly Dictionary<string, Tipo> PorLocal = new Dictionary<string, Tipo>();

        internal static Tipo Base;
        internal static Tipo Portal;

        internal static Tipo Comerciante;

        internal static Tipo PinosDeMissao;

        internal static Tipo Tecido;

        /// <summary>
        /// Stable hashes of giant bone and equipment prefabs, filled in the static constructor.
        /// </summary>
        internal static readonly HashSet<int> PartesDeGigante = new HashSet<int>();

        internal const float DistanciaDoCerebro = 25f;
        internal const float FolgaDosRestos = 10f;
        internal static readonly (string antigo, string novo)[] Migracoes = new (string, string)[]
        {
            ("torre", "dvergr"),
            ("ruina", "dvergr"),
            ("escavacao", "dvergr"),
            ("pedras", "memorial"),
            ("vila", "casa"),
        };

        internal const float DistanciaDaMigracao = 2f;

        /// <summary>
        /// Matches an exact ordered pair, comparing strings ordinally and case-sensitively.
        /// Migra("torre", "dvergr") is true; Migra("dvergr", "torre") is false.
        /// </summary>
        internal static bool Migra(string antigo, string novo) => Array.IndexOf(Migracoes, (antigo, novo)) >= 0;

        private static Tipo Novo(string id, string rotulo, string item, Gatilho gatilho, float raio,
            string[] restos = null, CondicaoDoResto condicao = CondicaoDoResto.Existir)
        {
            // The group comes from grupoAtual at the moment of registration, so the constructor
            // must set grupoAtual before each block.
            var tipo = new Tipo(id, rotulo, item, gatilho, raio, restos, condicao) { Grupo = grupoAtual };
            // Ids must be unique: a repeat would replace the PorId entry while Lista kept both.
            PorId[id] = tipo;
            Lista.Add(tipo);
            return tipo;
        }

        private static void Objetos(Tipo tipo, params string[] prefabs)
        {
            // A prefab listed under two types maps to the one registered last. The key is the
            // stable hash of the name, the same form Restos stores.
            foreach (var prefab in prefabs)
                PorObjeto[prefab.GetStableHashCode()] = tipo;
        }

        private static void Locais(Tipo tipo, params string[] prefabs)
        {
            // Keyed by the plain prefab name. A name given twice keeps the last type.
            foreach (var prefab in prefabs)
                PorLocal[prefab] = tipo;
        }

        private static string[] Numerados(string prefixo, int de, int ate, string sufixo = "")
        {
            // Both bounds are inclusive: Numerados("WoodHouse", 1, 13) gives WoodHouse1 to
            // WoodHouse13, 13 names. With ate one below de the result is empty.
            var resultado = new string[ate - de + 1];
            for (var i = de; i <= ate; i++)
                resultado[i - de] = prefixo + i + sufixo;
            return resultado;
        }

        /// <summary>
        /// The ore's own prefabs double as its leftovers, so the _frac pieces left after mining
        /// still count under Existir.
        /// </summary>
        private static void Minerio(string id, string rotulo, string item, float raio, params string[] prefabs) =>
            Objetos(Novo(id, rotulo, item, Gatilho.Mira, raio, prefabs), prefabs);

        private static Tipo Spawn(string id, string rotulo, string item, params string[] prefabs)
        {
            // Spawners also use their own prefabs as leftovers, with a fixed radius of 15.
            var tipo = Novo(id, rotulo, item, Gatilho.Visao, 15f, prefabs);
            Objetos(tipo, prefabs);
            return tipo;
        }

        private static void Local(string id, string rotulo, string item, params string[] prefabs) =>
            Locais(Novo(id, rotulo, item, Gatilho.Visao, 20f), prefabs);

        private static void LocalComRestos(string id, string rotulo, string item, string[] restos,
            CondicaoDoResto condicao, params string[] prefabs) =>
            Locais(Novo(id, rotulo, item, Gatilho.Visao, 20f, restos, condicao), prefabs);

        private static void Chefe(string id, string inimigo, string item, string prefab)
        {
            // Relies on Local having just put id into PorId. The filter shows the bare enemy name,
            // while the label carries the boss prefix.
            Local(id, "$vc_boss " + inimigo, item, prefab);
            PorId[id].NomeNoFiltro = inimigo;
        }

        /// <summary>
        /// Pseudo types have no item, no trigger and a radius of 0. They never enter PorObjeto or
        /// PorLocal, so no world object or location resolves to them.
        /// </summary>
        private static Tipo Pseudo(string id, string nome) => Novo(id, nome, null, Gatilho.Nenhum, 0f);

        private static readonly Dictionary<string, HashSet<int>> RestosPorTipo = new Dictionary<string, HashSet<int>>();

        internal static HashSet<int> Restos(Tipo tipo)
        {
            // This also returns null while no scene exists. Nothing is cached in that case, so a
            // call after the scene loads builds the set.
            if (tipo.Restos == null || ZNetScene.instance == null)
                return null;

            if (!RestosPorTipo.TryGetValue(tipo.Id, out var conjunto))
            {
                conjunto = new HashSet<int>();
                foreach (var prefab in tipo.Restos)
                {
                    // Prefabs the running game lacks are logged and skipped. The result is stored
                    // until EsquecerRestos, so each type warns once per cache build.
                    if (ZNetScene.instance.GetPrefab(prefab) != null)
                        conjunto.Add(prefab.GetStableHashCode());
                    else
                        Plugin.Log.LogWarning("Tipo " + tipo.Id + ": prefab " + prefab + " não existe no jogo");
                }
                RestosPorTipo[tipo.Id] = conjunto;
            }

            // An empty set becomes null, so callers need only one check: null means there are no
            // leftovers to look for.
            return conjunto.Count > 0 ? conjunto : null;
        }

        private static HashSet<int> restosDeLocais;

        private static readonly HashSet<int> Nenhum = new HashSet<int>();

        internal static HashSet<int> RestosDeLocais()
        {
            if (restosDeLocais == null && ZNetScene.instance != null)
            {
                restosDeLocais = new HashSet<int>();
                // Many location names point to the same type, and Distinct visits each type once.
                // The union covers every location type with leftovers, e.g. tecido's brain pieces,
                // pinaculo's chest, ninho's egg and ponte's iron pieces.
                foreach (var tipo in PorLocal.Values.Distinct())
                {
                    var restos = Restos(tipo);
                    if (restos != null)
                        restosDeLocais.UnionWith(restos);
                }
            }
            // Before the scene exists this returns the shared empty set without caching, so the
            // union is retried on the next call. The returned sets are shared caches, and callers
            // must not modify them.
            return restosDeLocais ?? Nenhum;
        }

        internal static void EsquecerRestos()
        {
            RestosPorTipo.Clear();
            // Both caches must be cleared together, because restosDeLocais is built from
            // RestosPorTipo. The next calls rebuild them against the current ZNetScene.
            restosDeLocais = null;
        }

        internal static bool Vivo(Tipo tipo, ZDO zdo)
        {
            switch (tipo.Condicao)
            {
                case CondicaoDoResto.NaoColhido:
                    // A nest stays present until its egg is picked.
                    return !zdo.GetBool(ZDOVars.s_picked);
                case CondicaoDoResto.BauComItens:
                    // A chest whose default items were never added has not been filled yet and
                    // counts as present. Once filled, it stays present only while at least one
                    // item remains.
                    return !zdo.GetBool(ZDOVars.s_addedDefaultItems) || ItensNoBau(zdo) > 0;
                default:
                    return true;
            }
        }

        private static int ItensNoBau(ZDO zdo)
        {
            var dados = zdo.GetByteArray(ZDOVars.s_items, null);
            // Under four bytes there is no room even for the leading int, so the chest is treated
            // as empty.
            if (dados == null || dados.Length < 4)
                return 0;
            try
            {
                var pacote = new ZPackage(dados);
                // The first int decides how the count after it is read: 108 or above reads a
                // ushort, anything lower reads an int.
                return pacote.ReadInt() >= 108 ? pacote.ReadUShort() : pacote.ReadInt();
            }
            catch (Exception)
            {
                // A payload that fails to parse reports one item, so an unreadable chest keeps its
                // place counted as present instead of dropping it.
                return 1;
            }
        }

        private static Grupo grupoAtual;

        /// <summary>
        /// Read only through ClasseDe. An entry takes effect only if PorLocal also registers the
        /// same prefab name, so keys must match those names exactly.
        /// </summary>
        internal static readonly Dictionary<string, Classe> ClassePorLocal = new Dictionary<string, Classe>
        {
            ["Mistlands_Swords1"] = Classe.Carbonizado,
            ["Mistlands_Swords2"] = Classe.Carbonizado,
            ["Mistlands_Swords3"] = Classe.Carbonizado,
            ["Mistlands_Giant1"] = Classe.Draugr,
            ["DN_gammeltrollFrac01"] = Classe.Carbonizado,
            ["DN_gammeltrollFrac02"] = Classe.Carbonizado,

            ["Crypt2"] = Classe.Draugr,
            ["Crypt3"] = Classe.Draugr,
            ["Crypt4"] = Classe.Draugr,
            ["SunkenCrypt4"] = Classe.Draugr,
            ["TrollCave02"] = Classe.Draugr,
            ["BearCave"] = Classe.Draugr,
            ["MountainCave01"] = Classe.Draugr,
            ["MountainCave02"] = Classe.Draugr,
            ["Mistlands_DvergrTownEntrance1"] = Classe.Draugr,
            ["Mistlands_DvergrTownEntrance2"] = Classe.Draugr,
            ["Mistlands_DvergrBossEntrance1"] = Classe.Draugr,
            ["MorgenHole1"] = Classe.Draugr,
            ["MorgenHole2"] = Classe.Draugr,
            ["MorgenHole3"] = Classe.Draugr,
            ["MorkBorg"] = Classe.Draugr,
            ["TheHole01"] = Classe.Draugr,
            ["Hildir_crypt"] = Classe.Draugr,
            ["Hildir_cave"] = Classe.Draugr,
            ["Hildir_plainsfortress"] = Classe.Draugr,

            ["StoneHouse3"] = Classe.Draugr,
            ["StoneHouse4"] = Classe.Draugr,
            ["DN_hut01"] = Classe.Carbonizado,
            ["LumberCamp"] = Classe.Carbonizado,
            ["AbandonedLogCabin02"] = Classe.Draugr,
            ["AbandonedLogCabin03"] = Classe.Draugr,
            ["AbandonedLogCabin04"] = Classe.Draugr,

            ["WoodHouse1"] = Classe.Carbonizado,
            ["WoodHouse2"] = Classe.Carbonizado,
            ["WoodHouse3"] = Classe.Carbonizado,
            ["WoodHouse4"] = Classe.Carbonizado,
            ["WoodHouse5"] = Classe.Carbonizado,
            ["WoodHouse6"] = Classe.Carbonizado,
            ["WoodHouse7"] = Classe.Carbonizado,
            ["WoodHouse8"] = Classe.Carbonizado,
            ["WoodHouse9"] = Classe.Carbonizado,
            ["WoodHouse10"] = Classe.Carbonizado,
            ["WoodHouse11"] = Classe.Carbonizado,
            ["WoodHouse12"] = Classe.Carbonizado,
            ["WoodHouse13"] = Classe.Carbonizado,
            ["SwampHut1"] = Classe.Carbonizado,
            ["SwampHut2"] = Classe.Carbonizado,
            ["SwampHut3"] = Classe.Carbonizado,
            ["SwampHut4"] = Classe.Draugr,
            ["SwampHut5"] = Classe.Carbonizado,
            ["SwampHut1_1"] = Classe.Carbonizado,
            ["SwampHut2_1"] = Classe.Carbonizado,
            ["SwampHut3_1"] = Classe.Carbonizado,

            ["StoneTowerRuins03"] = Classe.Draugr,
            ["StoneTowerRuins04"] = Classe.Draugr,
            ["StoneTowerRuins05"] = Classe.Draugr,
            ["StoneTowerRuins07"] = Classe.Draugr,
            ["StoneTowerRuins08"] = Classe.Draugr,
            ["StoneTowerRuins09"] = Classe.Draugr,
            ["StoneTowerRuins10"] = Classe.Draugr,
            ["StoneTower1"] = Classe.Draugr,
            ["StoneTower3"] = Classe.Draugr,
            ["CharredTowerRuins1"] = Classe.Carbonizado,
            ["CharredTowerRuins2"] = Classe.Carbonizado,
            ["CharredTowerRuins3"] = Classe.Draugr,
            ["Mistlands_GuardTower1_ruined_new"] = Classe.Draugr,
            ["Mistlands_GuardTower1_ruined_new2"] = Classe.Draugr,
            ["Mistlands_GuardTower3_ruined_new"] = Classe.Draugr,
            ["StoneTowerRuins07_sunk"] = Classe.Carbonizado,
            ["StoneTowerRuins08_sunk"] = Classe.Carbonizado,
            ["StoneTowerRuins09_sunk"] = Classe.Carbonizado,
            ["StoneTowerRuins10_sunk"] = Classe.Carbonizado,
            ["StoneTowerRuins05_leet"] = Classe.Draugr,

            ["CombatRuin01"] = Classe.Draugr,
            ["Ruin1"] = Classe.Draugr,
            ["Ruin2"] = Classe.Draugr,
            ["Ruin3"] = Classe.Draugr,
            ["SwampRuin1"] = Classe.Draugr,
            ["SwampRuin2"] = Classe.Draugr,
            ["AshlandRuins"] = Classe.Draugr,
            ["CharredRuins1"] = Classe.Carbonizado,
            ["CharredRuins2"] = Classe.Carbonizado,
            ["CharredRuins3"] = Classe.Carbonizado,
            ["CharredRuins4"] = Classe.Carbonizado,
            ["FortressRuins"] = Classe.Draugr,

            ["WoodVillage1"] = Classe.Draugr,
            ["WoodVillage2"] = Classe.Draugr,
            ["WoodFarm1"] = Classe.Draugr,
            ["NorthVillage"] = Classe.Draugr,

            ["GoblinCamp2"] = Classe.Draugr,
            ["GoblinCamp2_1"] = Classe.Draugr,

            ["GoblinHut01"] = Classe.Draugr,
            ["GoblinHut02"] = Classe.Draugr,
            ["GoblinHut03"] = Classe.Draugr,

            ["Mistlands_GuardTower1_new"] = Classe.Surtling,
            ["Mistlands_GuardTower2_new"] = Classe.Surtling,
            ["Mistlands_GuardTower3_new"] = Classe.Surtling,
            ["Mistlands_Lighthouse1_new"] = Classe.Surtling,
            ["Mistlands_Harbour1"] = Classe.Surtling,
            ["Mistlands_Excavation1"] = Classe.Surtling,
            ["Mistlands_Excavation2"] = Classe.Surtling,
            ["CharredTowerRuins1_dvergr"] = Classe.Surtling,

            ["Greydwarf_camp1"] = Classe.Draugr,

            ["StoneCircle"] = Classe.Carbonizado,
            ["Dolmen01"] = Classe.Draugr,
            ["Dolmen02"] = Classe.Draugr,
            ["Dolmen03"] = Classe.Draugr,
            ["ShipSetting01"] = Classe.Draugr,
            ["ShipSetting02"] = Classe.Carbonizado,
            ["ShipSetting03"] = Classe.Carbonizado,
            ["StoneHenge1"] = Classe.Draugr,
            ["StoneHenge2"] = Classe.Draugr,
            ["StoneHenge3"] = Classe.Draugr,
            ["StoneHenge4"] = Classe.Draugr,
            ["StoneHenge5"] = Classe.Draugr,
            ["StoneHenge6"] = Classe.Carbonizado,
            ["NorthMemorialPlace"] = Classe.Carbonizado,

            ["SwampWell1"] = Classe.Draugr,
            ["MountainWell1"] = Classe.Carbonizado,

            ["Mistlands_Excavation3"] = Classe.Draugr,
            ["Mistlands_RockSpire1"] = Classe.Draugr,
            ["CharredFortress"] = Classe.Draugr,

            ["ShipWreck01"] = Classe.Carbonizado,
            ["ShipWreck02"] = Classe.Carbonizado,
            ["ShipWreck03"] = Classe.Carbonizado,
            ["ShipWreck04"] = Classe.Carbonizado,
            ["ShipWreck01_DN"] = Classe.Carbonizado,
            ["ShipWreck02_DN"] = Classe.Carbonizado,
            ["FrozenShip01_DN"] = Classe.Carbonizado,
            ["FrozenShip02_DN"] = Classe.Carbonizado,
            ["FrozenShip03_DN"] = Classe.Carbonizado,

            ["Runestone_Boars"] = Classe.Draugr,
            ["Runestone_Meadows"] = Classe.Carbonizado,
            ["Runestone_BlackForest"] = Classe.Carbonizado,
            ["Runestone_Greydwarfs"] = Classe.Carbonizado,
            ["Runestone_Draugr"] = Classe.Draugr,
            ["Runestone_Swamps"] = Classe.Carbonizado,
            ["Runestone_Mountains"] = Classe.Carbonizado,
            ["Runestone_Plains"] = Classe.Carbonizado,
            ["Runestone_Ashlands"] = Classe.Carbonizado,
            ["Runestone_DeepNorth"] = Classe.Carbonizado,
            ["Runestone_Mistlands"] = Classe.Carbonizado,
            ["DrakeLorestone"] = Classe.Carbonizado,

            ["PlaceofMystery1"] = Classe.Draugr,
            ["PlaceofMystery2"] = Classe.Draugr,
            ["PlaceofMystery3"] = Classe.Draugr,

            ["DrakeNest01"] = Classe.Draugr,
            ["VoltureNest"] = Classe.Draugr,
            ["SulfurArch"] = Classe.Carbonizado,
            ["InfestedTree01"] = Classe.Carbonizado,
            ["TarPit1"] = Classe.Draugr,
            ["TarPit2"] = Classe.Draugr,
            ["TarPit3"] = Classe.Draugr,
            ["TarPit1_1"] = Classe.Draugr,
            ["TarPit2_1"] = Classe.Draugr,
            ["TarPit3_1"] = Classe.Draugr,
            ["Mistlands_Viaduct1"] = Classe.Carbonizado,
            ["Mistlands_Viaduct2"] = Classe.Carbonizado,

            ["Eikthyrnir"] = Classe.Sozinho,
            ["GDKing"] = Classe.Sozinho,
            ["Bonemass"] = Classe.Sozinho,
            ["Dragonqueen"] = Classe.Sozinho,
            ["GoblinKing"] = Classe.Sozinho,
            ["FaderLocation"] = Classe.Sozinho,
            ["DN_Bossroom"] = Classe.Sozinho,

            ["Grave1"] = Classe.Draugr,
            ["FireHole"] = Classe.Draugr,
            ["CharredStone_Spawner"] = Classe.Draugr,
        };

        /// <summary>
        /// Keys are type ids, applied once at the end of the static constructor. An id that is
        /// never registered is skipped silently, and unlisted types keep their own ClassePadrao.
        /// </summary>
        private static readonly Dictionary<string, Classe> ClassesPadrao = new Dictionary<string, Classe>
        {
            ["sucata"] = Classe.Carbonizado,
            ["tecido"] = Classe.Draugr,
            ["gammeltroll"] = Classe.Carbonizado,
            ["cripta"] = Classe.Draugr,
            ["cripta_afundada"] = Classe.Draugr,
            ["caverna_troll"] = Classe.Draugr,
            ["caverna_urso"] = Classe.Draugr,
            ["caverna_gelo"] = Classe.Draugr,
            ["mina"] = Classe.Draugr,
            ["cidadela"] = Classe.Draugr,
            ["buraco"] = Classe.Draugr,
            ["morkhalla"] = Classe.Draugr,
            ["tuneis"] = Classe.Draugr,
            ["hildir_tumba"] = Classe.Draugr,
            ["hildir_caverna"] = Classe.Draugr,
            ["hildir_torre"] = Classe.Draugr,
            ["casa"] = Classe.Draugr,
            ["torre"] = Classe.Draugr,
            ["ruina"] = Classe.Draugr,
            ["vila"] = Classe.Draugr,
            ["fuling"] = Classe.Draugr,
            ["cabana"] = Classe.Draugr,
            ["dvergr"] = Classe.Surtling,
            ["acampamento"] = Classe.Draugr,
            ["pedras"] = Classe.Draugr,
            ["memorial"] = Classe.Carbonizado,
            ["poco"] = Classe.Draugr,
            ["escavacao"] = Classe.Draugr,
            ["pinaculo"] = Classe.Draugr,
            ["fortaleza"] = Classe.Draugr,
            ["naufragio"] = Classe.Carbonizado,
            ["runa"] = Classe.Carbonizado,
            ["misterio"] = Classe.Draugr,
            ["ovos"] = Classe.Draugr,
            ["ninho"] = Classe.Draugr,
            ["enxofre"] = Classe.Carbonizado,
            ["gosma"] = Classe.Carbonizado,
            ["piche"] = Classe.Draugr,
            ["ponte"] = Classe.Carbonizado,

            ["chefe_eikthyr"] = Classe.Sozinho,
            ["chefe_anciao"] = Classe.Sozinho,
            ["chefe_massa"] = Classe.Sozinho,
            ["chefe_moder"] = Classe.Sozinho,
            ["chefe_yagluth"] = Classe.Sozinho,
            ["chefe_fader"] = Classe.Sozinho,
            ["chefe_kall"] = Classe.Sozinho,

            ["draugr"] = Classe.Draugr,
            ["surtling"] = Classe.Draugr,
            ["carbonizado"] = Classe.Draugr,
        };

        internal static Classe ClasseDe(Tipo tipo, string prefabDoLocal)
        {
            // Types without a class get Nenhuma whatever prefab is passed.
            if (!tipo.TemClasse)
                return Classe.Nenhuma;
            // The specific class applies only when PorLocal maps this prefab to this same type.
            // For example, casa with "SwampHut4" gives Draugr and casa with "SwampHut1" gives
            // Carbonizado. Casa with "Crypt2", which cripta owns, falls back to casa's
            // ClassePadrao. A null prefab also falls back.
            return prefabDoLocal != null && PorLocal.TryGetValue(prefabDoLocal, out var dono) && dono == tipo
                && ClassePorLocal.TryGetValue(prefabDoLocal, out var especifica)
                ? especifica : tipo.ClassePadrao;
        }

        static Catalogo()
        {
            // A PorId lookup below with a missing id throws inside the static constructor and
            // leaves the whole class unusable. Every such lookup must come after the registration
            // it reads.
            grupoAtual = Grupo.Minerios;

            Minerio("cobre", "$vc_copper", "CopperOre", 15f, "rock4_copper", "rock4_copper_frac");
            Minerio("estanho", "$vc_tin", "TinOre", 30f, "MineRock_Tin");
            Minerio("prata", "$vc_silver", "SilverOre", 15f, "silvervein", "silvervein_frac", "rock3_silver",
                "rock3_silver_frac");
            Minerio("obsidiana", "$vc_obsidian", "Obsidian", 30f, "MineRock_Obsidian");
            Minerio("ferro", "$vc_iron", "IronScrap", 15f, "mudpile_beacon", "mudpile", "mudpile_frac", "mudpile2",
                "mudpile2_frac", "mudpile_old");
            // These arrays serve twice: as the objects and leftovers of marmore and sucata, and
            // below as the contents of PartesDeGigante.
            var ossos = new[] { "giant_ribs", "giant_ribs_frac", "giant_skull", "giant_skull_frac" };
            var pecas = new[]
            {
                "giant_helmet1", "giant_helmet1_destruction", "giant_helmet2", "giant_helmet2_destruction",
                "giant_sword1", "giant_sword1_destruction", "giant_sword2", "giant_sword2_destruction",
            };
            Minerio("marmore", "$vc_marble", "BlackMarble", 15f, ossos);
            Minerio("sucata", "$vc_scrap", "CopperScrap", 15f, pecas);

            Minerio("tecido", "$vc_tissue", "Softtissue", 15f, "giant_brain", "giant_brain_frac");

            Minerio("flametal", "$vc_flametal", "FlametalOreNew", 20f, "MineRock_Meteorite", "LeviathanLava");
            Minerio("gammeltroll", "$vc_gammeltroll", "GoldOre", 15f, "goldvein", "goldvein_frac", "TrollFrost_Frac",
                "TrollFrost_Frac_arm", "TrollFrost_Frac_legs");

            // Must follow Minerio("tecido"), which creates the entry.
            Tecido = PorId["tecido"];
            Locais(Tecido, "Mistlands_Giant1");
            Locais(PorId["sucata"], "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3");
            Locais(PorId["gammeltroll"], "DN_gammeltrollFrac01", "DN_gammeltrollFrac02");
            // The brain prefabs are left out of this set; it holds only ribs, skull, helmets and
            // swords.
            foreach (var prefab in ossos.Concat(pecas))
                PartesDeGigante.Add(prefab.GetStableHashCode());

            grupoAtual = Grupo.Masmorras;
            Local("cripta", "$vc_crypt", null, "Crypt2", "Crypt3", "Crypt4");
            Local("cripta_afundada", "$vc_crypt", null, "SunkenCrypt4");
            Local("caverna_troll", "$vc_cave", null, "TrollCave02");
            Local("caverna_urso", "$vc_cave", null, "BearCave");
            Local("caverna_gelo", "$vc_cave", null, "MountainCave01", "MountainCave02");

            PorId["cripta"].NomeNoFiltro = "$location_forestcrypt";
            PorId["cripta_afundada"].NomeNoFiltro = "$location_sunkencrypt";
            PorId["caverna_troll"].NomeNoFiltro = "$location_forestcave";
            PorId["caverna_urso"].NomeNoFiltro = "$location_bearcave";
            PorId["caverna_gelo"].NomeNoFiltro = "$location_mountaincave";

            Local("mina", "$vc_mine", null, "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2");
            Local("cidadela", "$vc_citadel", null, "Mistlands_DvergrBossEntrance1");
            Local("buraco", "$vc_hole", null, Numerados("MorgenHole", 1, 3));
            Local("morkhalla", "$vc_morkhalla", null, "MorkBorg");
            Local("tuneis", "$vc_tunnels", null, "TheHole01");
            Local("hildir_tumba", "$npc_hildir", "chest_hildir1", "Hildir_crypt");
            Local("hildir_caverna", "$npc_hildir", "chest_hildir2", "Hildir_cave");
            Local("hildir_torre", "$npc_hildir", "chest_hildir3", "Hildir_plainsfortress");

            PorId["hildir_tumba"].NomeNoFiltro = "$hud_pin_hildir1";
            PorId["hildir_caverna"].NomeNoFiltro = "$hud_pin_hildir2";
            PorId["hildir_torre"].NomeNoFiltro = "$hud_pin_hildir3";

            grupoAtual = Grupo.Estruturas;
            Local("casa", "$vc_structure", null, "StoneHouse3", "StoneHouse4", "DN_hut01", "LumberCamp",
                "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04");
            PorId["casa"].NomeNoFiltro = "$vc_house";

            // The numbered houses and huts join the casa type. Numerados("SwampHut", 1, 5) yields
            // SwampHut1 to SwampHut5.
            Locais(PorId["casa"], Numerados("WoodHouse", 1, 13));
            Locais(PorId["casa"], Numerados("SwampHut", 1, 5));
            Locais(PorId["casa"], "SwampHut1_1", "SwampHut2_1", "SwampHut3_1");

            Local("torre", "$vc_structure", null, "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05",
                "StoneTowerRuins07", "StoneTowerRuins08", "StoneTowerRuins09", "StoneTowerRuins10", "StoneTower1",
                "StoneTower3", "CharredTowerRuins1", "CharredTowerRuins2", "CharredTowerRuins3",
                "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2",
                "Mistlands_GuardTower3_ruined_new");
            PorId["torre"].NomeNoFiltro = "$vc_tower";

            Locais(PorId["torre"], "StoneTowerRuins07_sunk", "StoneTowerRuins08_sunk", "StoneTowerRuins09_sunk",
                "StoneTowerRuins10_sunk", "StoneTowerRuins05_leet");

            Local("ruina", "$vc_structure", null, "CombatRuin01", "Ruin1", "Ruin2", "Ruin3", "SwampRuin1",
                "SwampRuin2", "AshlandRuins", "CharredRuins1", "CharredRuins2", "CharredRuins3",
                "CharredRuins4", "FortressRuins");
            PorId["ruina"].NomeNoFiltro = "$vc_ruin";

            Local("vila", "$vc_village", null, "WoodVillage1", "WoodVillage2", "WoodFarm1", "NorthVillage");

            Local("fuling", "$enemy_goblin", "GoblinTotem", "GoblinCamp2", "GoblinCamp2_1");

            Local("cabana", "$vc_hut", null, "GoblinHut01", "GoblinHut02", "GoblinHut03");

            Local("dvergr", "$enemy_dvergrs", null, "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new",
                "Mistlands_GuardTower3_new", "Mistlands_Lighthouse1_new", "Mistlands_Harbour1",
                "Mistlands_Excavation1", "Mistlands_Excavation2", "CharredTowerRuins1_dvergr");

            Local("acampamento", "$vc_camp", null, "Greydwarf_camp1");

            Local("pedras", "$vc_stones", null, "StoneCircle", "Dolmen01", "Dolmen02", "Dolmen03", "ShipSetting01",
                "ShipSetting02", "ShipSetting03");
            Locais(PorId["pedras"], Numerados("StoneHenge", 1, 6));

            Local("memorial", "$vc_memorial", null, "NorthMemorialPlace");
            PorId["memorial"].NomeNoFiltro = "$memorialplace";

            Local("poco", "$vc_well", null, "SwampWell1", "MountainWell1");

            Local("escavacao", "$vc_dig", null, "Mistlands_Excavation3");

            // The spire keeps counting while its chest is unfilled or still holds items.
            LocalComRestos("pinaculo", "$vc_spire", null, new[] { "TreasureChest_dvergrtower" },
                CondicaoDoResto.BauComItens, "Mistlands_RockSpire1");

            Local("fortaleza", "$vc_fortress", null, "CharredFortress");

            Local("naufragio", "$vc_wreck", null, "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04",
                "ShipWreck01_DN", "ShipWreck02_DN", "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN");

            Local("runa", "$vc_rune", null, "Runestone_Boars", "Runestone_Meadows", "Runestone_BlackForest",
                "Runestone_Greydwarfs", "Runestone_Draugr", "Runestone_Swamps", "Runestone_Mountains",
                "Runestone_Plains", "Runestone_Ashlands", "Runestone_DeepNorth", "Runestone_Mistlands",
                "DrakeLorestone");

            Local("misterio", "$vc_mystery", null, Numerados("PlaceofMystery", 1, 3));

            grupoAtual = Grupo.Coleta;
            Local("ovos", "$vc_eggs", "DragonEgg", "DrakeNest01");
            // Built with Novo directly to get leftovers with a radius of 15, since LocalComRestos
            // fixes the radius at 20.
            Locais(Novo("ninho", "$vc_nest", "VoltureEgg", Gatilho.Visao, 15f, new[] { "Pickable_VoltureEgg" },
                CondicaoDoResto.NaoColhido), "VoltureNest");
            Local("enxofre", "$vc_sulfur", "SulfurStone", "SulfurArch");
            Local("gosma", "$vc_guck", "Guck", "InfestedTree01");

            Local("piche", "$vc_tar", "Tar", "TarPit1", "TarPit2", "TarPit3", "TarPit1_1", "TarPit2_1", "TarPit3_1");

            // Under Existir, Vivo is true for any iron floor or wall piece found.
            LocalComRestos("ponte", "$vc_bridge", "Iron", new[] { "iron_floor_2x2", "iron_wall_2x2" },
                CondicaoDoResto.Existir, "Mistlands_Viaduct1", "Mistlands_Viaduct2");

            // No leftovers: this entry is found only through its object, with the Mira trigger.
            Objetos(Novo("seiva", "$item_sap", "Sap", Gatilho.Mira, 30f), "YggdrasilRoot");

            grupoAtual = Grupo.Chefes;
            Chefe("chefe_eikthyr", "$enemy_eikthyr", "TrophyEikthyr", "Eikthyrnir");
            Chefe("chefe_anciao", "$enemy_gdking", "TrophyTheElder", "GDKing");
            Chefe("chefe_massa", "$enemy_bonemass", "TrophyBonemass", "Bonemass");
            Chefe("chefe_moder", "$enemy_dragon", "TrophyDragonQueen", "Dragonqueen");
            Chefe("chefe_yagluth", "$enemy_goblinking", "TrophyGoblinKing", "GoblinKing");
            Chefe("chefe_fader", "$enemy_fader", "TrophyFader", "FaderLocation");
            Chefe("chefe_kall", "$enemy_frozenking", "FrozenKingDrop", "DN_Bossroom");

            grupoAtual = Grupo.Spawns;
            Spawn("anao", "$vc_spawn_greydwarf", "TrophyGreydwarf", "Spawner_GreydwarfNest");
            Spawn("esqueleto", "$vc_spawn_skeleton", "TrophySkeleton", "BonePileSpawner", "BonePileSpawner_swamp");
            // Spawn returns the type, so Grave1 can be added as a location of the same draugr
            // type.
            Locais(Spawn("draugr", "$vc_spawn_draugr", "TrophyDraugrElite", "Spawner_DraugrPile"), "Grave1");
            Local("surtling", "$vc_spawn_surtling", "TrophySurtling", "FireHole");
            Locais(Spawn("carbonizado", "$vc_spawn_charred", "TrophyCharredMelee", "Spawner_CharredStone",
                "Spawner_CharredStone_Elite", "Spawner_CharredStone_event"), "CharredStone_Spawner");
            Spawn("efigie", "$vc_spawn_charred", null, "Spawner_CharredCross");
            PorId["efigie"].NomeNoFiltro = "$enemy_charredspawnercross";
            Spawn("elaking", "$vc_spawn_elaking", "TrophyElaking", "Spawner_Hole", "Spawner_Hole_double");
            Spawn("massa", "$vc_spawn_pulp", "TrophyBlob_Morkhalla", "BlobMorkBig");
            Spawn("krigen", "$vc_spawn_krigen", "TrophyJotunWarrior", "BlackIce_Core");

            grupoAtual = Grupo.Jogadores;
            // Base gets a radius but is mapped to no object or location here.
            Base = Novo("base", "$vc_base", null, Gatilho.Visao, 30f);
            Portal = Pseudo("portal", "$menu_portals");

            grupoAtual = Grupo.DoJogo;
            Comerciante = Pseudo("comerciante", "$vc_ui_merchants");
            PinosDeMissao = Pseudo("pinos_missao", "$vc_quest_pins");

            // Runs last, so every type is registered before its default class is looked up.
            foreach (var par in ClassesPadrao)
                if (PorId.TryGetValue(par.Key, out var tipo))
                    tipo.ClassePadrao = par.Value;
        }
    }
}
