/*
 * Builds a static catalogue of entry types (Tipo) for a game mod built on BepInEx, Harmony and
 * Jotunn, with lookups that map game objects and locations to those types. The static constructor
 * registers each type through small helpers. They stamp the current group, store the type by id
 * and in registration order, and map object prefab hashes or location prefab names to it; per-id
 * default classes are applied last. At runtime, callers look types up through the dictionaries and
 * ask Restos or RestosDeLocais for leftover prefab hashes, which are resolved against ZNetScene on
 * first use and cached until EsquecerRestos. Vivo judges a leftover's ZDO state, and ClasseDe
 * picks the class for a location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Cartografo
{
    /// <summary>
    /// All state is static and filled by the static constructor, so the first access to any member
    /// runs the full registration below.
    /// </summary>
    internal static class Catalogo
    {
        /// <summary>
        /// Keyed by type id; Novo overwrites an existing entry with the same id, so the last
        /// registration of an id wins here.
        /// </summary>
        internal static readonly Dictionary<string, Tipo> PorId = new Dictionary<string, Tipo>();
        /// <summary>
        /// Holds every type in registration order, which follows the group blocks of the static
        /// constructor; unlike PorId it would keep both entries if an id were registered twice.
        /// </summary>
        internal static readonly List<Tipo> Lista = new List<Tipo>();
        /// <summary>
        /// Keyed by GetStableHashCode of an object prefab name, not by the name itself, so lookups
        /// must hash the prefab name the same way.
        /// </summary>
        internal static readonly Dictionary<int, Tipo> PorObjeto = new Dictionary<int, Tipo>();
        /// <summary>
        /// Keyed by the plain location prefab name; several names usually map to one type, for
        /// example Crypt2, Crypt3 and Crypt4 all map to cripta.
        /// </summary>
        internal static readonly Dictionary<string, Tipo> PorLocal = new Dictionary<string, Tipo>();

        /// <summary>
        /// Base and Portal are registered in the Jogadores group; neither is mapped in PorObjeto or
        /// PorLocal, so they are reached only through these fields, PorId or Lista.
        /// </summary>
        internal static Tipo Base;
        internal static Tipo Portal;

        /// <summary>
        /// Pseudo type in the DoJogo group, with no trigger, no item and radius 0.
        /// </summary>
        internal static Tipo Comerciante;

        /// <summary>
        /// Also a pseudo type in the DoJogo group; like Comerciante it has no prefab mapping.
        /// </summary>
        internal static Tipo PinosDeMissao;

        /// <summary>
        /// Same instance as PorId["tecido"], taken after the ore block registers it; it is also the
        /// type of location Mistlands_Giant1.
        /// </summary>
        internal static Tipo Tecido;

        /// <summary>
        /// Hashes of the giant bone and giant gear prefabs, that is, the marmore and sucata
        /// objects; the brain prefabs of tecido are not included.
        /// </summary>
        internal static readonly HashSet<int> PartesDeGigante = new HashSet<int>();

        internal const float DistanciaDoCerebro = 25f;
        internal const float FolgaDosRestos = 10f;
        /// <summary>
        /// Each pair names an old type id and the id that replaces it; a pair is directional and
        /// matched exactly by Migra.
        /// </summary>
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
        /// Array.IndexOf compares the value tuples with ordinal string equality on both parts, so
        /// Migra("vila", "casa") is true while Migra("casa", "vila") or a pair with different
        /// casing is false.
        /// </summary>
        internal static bool Migra(string antigo, string novo) => Array.IndexOf(Migracoes, (antigo, novo)) >= 0;

        /// <summary>
        /// Reads grupoAtual, so the static constructor must set the group before each block of
        /// registrations. The new type goes into PorId under its id and is appended to Lista; a
        /// null restos makes Restos return null for this type.
        /// </summary>
        private static Tipo Novo(string id, string rotulo, string item, Gatilho gatilho, float raio,
            string[] restos = null, CondicaoDoResto condicao = CondicaoDoResto.Existir)
        {
            var tipo = new Tipo(id, rotulo, item, gatilho, raio, restos, condicao) { Grupo = grupoAtual };
            PorId[id] = tipo;
            Lista.Add(tipo);
            return tipo;
        }

        /// <summary>
        /// Several names can map to one type; a name already hashed for another type is
        /// overwritten, so the last call wins.
        /// </summary>
        private static void Objetos(Tipo tipo, params string[] prefabs)
        {
            foreach (var prefab in prefabs)
                PorObjeto[prefab.GetStableHashCode()] = tipo;
        }

        /// <summary>
        /// Stores names unhashed; as in Objetos, a name registered again points to the last type
        /// given.
        /// </summary>
        private static void Locais(Tipo tipo, params string[] prefabs)
        {
            foreach (var prefab in prefabs)
                PorLocal[prefab] = tipo;
        }

        /// <summary>
        /// Builds consecutive names from de to ate inclusive, for example ("SwampHut", 1, 5) yields
        /// SwampHut1 through SwampHut5; ate equal to de gives a single name.
        /// </summary>
        private static string[] Numerados(string prefixo, int de, int ate, string sufixo = "")
        {
            var resultado = new string[ate - de + 1];
            for (var i = de; i <= ate; i++)
                resultado[i - de] = prefixo + i + sufixo;
            return resultado;
        }

        /// <summary>
        /// Ore types use an aim trigger and pass the same prefab names twice, as the objects that
        /// identify the type and as its restos, so Restos later yields the hashes of these very
        /// objects.
        /// </summary>
        private static void Minerio(string id, string rotulo, string item, float raio, params string[] prefabs) =>
            Objetos(Novo(id, rotulo, item, Gatilho.Mira, raio, prefabs), prefabs);

        /// <summary>
        /// Like Minerio but with a sight trigger and a fixed radius of 15; the type is returned so
        /// the caller can also map locations to it, as done for draugr and carbonizado.
        /// </summary>
        private static Tipo Spawn(string id, string rotulo, string item, params string[] prefabs)
        {
            var tipo = Novo(id, rotulo, item, Gatilho.Visao, 15f, prefabs);
            Objetos(tipo, prefabs);
            return tipo;
        }

        /// <summary>
        /// Location types get a sight trigger, radius 20 and no restos, so Restos returns null for
        /// them.
        /// </summary>
        private static void Local(string id, string rotulo, string item, params string[] prefabs) =>
            Locais(Novo(id, rotulo, item, Gatilho.Visao, 20f), prefabs);

        /// <summary>
        /// Same as Local but with restos and the condition that Vivo uses to judge them.
        /// </summary>
        private static void LocalComRestos(string id, string rotulo, string item, string[] restos,
            CondicaoDoResto condicao, params string[] prefabs) =>
            Locais(Novo(id, rotulo, item, Gatilho.Visao, 20f, restos, condicao), prefabs);

        /// <summary>
        /// The label prefixes the enemy token with "$vc_boss " and the filter name is the bare
        /// enemy token; PorId[id] is read right after Local registers it.
        /// </summary>
        private static void Chefe(string id, string inimigo, string item, string prefab)
        {
            Local(id, "$vc_boss " + inimigo, item, prefab);
            PorId[id].NomeNoFiltro = inimigo;
        }

        /// <summary>
        /// Pseudo types have no item, no trigger and radius 0, and get no object or location
        /// mapping.
        /// </summary>
        private static Tipo Pseudo(string id, string nome) => Novo(id, nome, null, Gatilho.Nenhum, 0f);

        /// <summary>
        /// Resolved restos hashes by type id, filled by Restos and cleared by EsquecerRestos.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> RestosPorTipo = new Dictionary<string, HashSet<int>>();

        /// <summary>
        /// Returns null when the type has no restos or ZNetScene is not up yet; in that case
        /// nothing is cached, so a later call tries again.
        /// </summary>
        internal static HashSet<int> Restos(Tipo tipo)
        {
            if (tipo.Restos == null || ZNetScene.instance == null)
                return null;

            // Names are resolved once per id: each name missing from ZNetScene is logged once and
            // dropped, and the set is cached even when empty so the warnings do not repeat.
            if (!RestosPorTipo.TryGetValue(tipo.Id, out var conjunto))
            {
                conjunto = new HashSet<int>();
                foreach (var prefab in tipo.Restos)
                {
                    if (ZNetScene.instance.GetPrefab(prefab) != null)
                        conjunto.Add(prefab.GetStableHashCode());
                    else
                        Plugin.Log.LogWarning("Tipo " + tipo.Id + ": prefab " + prefab + " não existe no jogo");
                }
                RestosPorTipo[tipo.Id] = conjunto;
            }

            // An empty cached set is reported as null, so callers need one check only; a non-empty
            // result is the cached instance itself, so changing it changes later results.
            return conjunto.Count > 0 ? conjunto : null;
        }

        /// <summary>
        /// Union of the restos of all location types; null until built.
        /// </summary>
        private static HashSet<int> restosDeLocais;

        /// <summary>
        /// Shared empty set returned while ZNetScene is missing, so RestosDeLocais never returns
        /// null.
        /// </summary>
        private static readonly HashSet<int> Nenhum = new HashSet<int>();

        /// <summary>
        /// Distinct visits each type once even though many location names map to it. Contributors
        /// are the location types built with restos, such as pinaculo, ninho, ponte and the spawns
        /// draugr and carbonizado, plus tecido, sucata and gammeltroll, whose restos are their own
        /// object prefabs.
        /// </summary>
        internal static HashSet<int> RestosDeLocais()
        {
            if (restosDeLocais == null && ZNetScene.instance != null)
            {
                restosDeLocais = new HashSet<int>();
                foreach (var tipo in PorLocal.Values.Distinct())
                {
                    var restos = Restos(tipo);
                    if (restos != null)
                        restosDeLocais.UnionWith(restos);
                }
            }
            // While ZNetScene is null the cache stays unset, so a call after the scene loads
            // builds it.
            return restosDeLocais ?? Nenhum;
        }

        /// <summary>
        /// Clearing both caches makes the next Restos or RestosDeLocais call resolve prefab names
        /// against the current ZNetScene again.
        /// </summary>
        internal static void EsquecerRestos()
        {
            RestosPorTipo.Clear();
            restosDeLocais = null;
        }

        /// <summary>
        /// A leftover counts as alive, for NaoColhido, while it is not picked; for BauComItens,
        /// while default items have not been added or the stored items number above zero; for
        /// Existir or any other condition, always.
        /// </summary>
        internal static bool Vivo(Tipo tipo, ZDO zdo)
        {
            switch (tipo.Condicao)
            {
                case CondicaoDoResto.NaoColhido:
                    return !zdo.GetBool(ZDOVars.s_picked);
                case CondicaoDoResto.BauComItens:
                    // The flag check comes first, so a chest that never received its default items
                    // counts as alive whatever its stored data holds.
                    return !zdo.GetBool(ZDOVars.s_addedDefaultItems) || ItensNoBau(zdo) > 0;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Reads only the head of the serialized inventory; missing data or fewer than 4 bytes
        /// gives 0 items.
        /// </summary>
        private static int ItensNoBau(ZDO zdo)
        {
            var dados = zdo.GetByteArray(ZDOVars.s_items, null);
            if (dados == null || dados.Length < 4)
                return 0;
            try
            {
                var pacote = new ZPackage(dados);
                // The first int selects the layout: at 108 or more the count is read as a ushort,
                // otherwise as a second int. For example, a leading 106 followed by the int 3
                // returns 3.
                return pacote.ReadInt() >= 108 ? pacote.ReadUShort() : pacote.ReadInt();
            }
            catch (Exception)
            {
                // Data that cannot be parsed counts as holding items, so Vivo keeps such a chest
                // alive.
                return 1;
            }
        }

        /// <summary>
        /// Group stamped by Novo onto each new type; only the static constructor changes it.
        /// </summary>
        private static Grupo grupoAtual;

        /// <summary>
        /// Per-location-prefab class overrides; ClasseDe uses an entry only when PorLocal maps that
        /// same prefab to the type asked about, otherwise the type's ClassePadrao applies.
        /// </summary>
        internal static readonly Dictionary<string, Classe> ClassePorLocal = new Dictionary<string, Classe>
        {
            ["Mistlands_Swords1"] = Classe.Vazio,
            ["Mistlands_Swords2"] = Classe.Vazio,
            ["Mistlands_Swords3"] = Classe.Vazio,
            ["Mistlands_Giant1"] = Classe.Inimigos,
            ["DN_gammeltrollFrac01"] = Classe.Vazio,
            ["DN_gammeltrollFrac02"] = Classe.Vazio,

            ["Crypt2"] = Classe.Inimigos,
            ["Crypt3"] = Classe.Inimigos,
            ["Crypt4"] = Classe.Inimigos,
            ["SunkenCrypt4"] = Classe.Inimigos,
            ["TrollCave02"] = Classe.Inimigos,
            ["BearCave"] = Classe.Inimigos,
            ["MountainCave01"] = Classe.Inimigos,
            ["MountainCave02"] = Classe.Inimigos,
            ["Mistlands_DvergrTownEntrance1"] = Classe.Inimigos,
            ["Mistlands_DvergrTownEntrance2"] = Classe.Inimigos,
            ["Mistlands_DvergrBossEntrance1"] = Classe.Inimigos,
            ["MorgenHole1"] = Classe.Inimigos,
            ["MorgenHole2"] = Classe.Inimigos,
            ["MorgenHole3"] = Classe.Inimigos,
            ["MorkBorg"] = Classe.Inimigos,
            ["TheHole01"] = Classe.Inimigos,
            ["Hildir_crypt"] = Classe.Inimigos,
            ["Hildir_cave"] = Classe.Inimigos,
            ["Hildir_plainsfortress"] = Classe.Inimigos,

            ["StoneHouse3"] = Classe.Inimigos,
            ["StoneHouse4"] = Classe.Inimigos,
            ["DN_hut01"] = Classe.Vazio,
            ["LumberCamp"] = Classe.Vazio,
            ["AbandonedLogCabin02"] = Classe.Inimigos,
            ["AbandonedLogCabin03"] = Classe.Inimigos,
            ["AbandonedLogCabin04"] = Classe.Inimigos,

            ["WoodHouse1"] = Classe.Vazio,
            ["WoodHouse2"] = Classe.Vazio,
            ["WoodHouse3"] = Classe.Vazio,
            ["WoodHouse4"] = Classe.Vazio,
            ["WoodHouse5"] = Classe.Vazio,
            ["WoodHouse6"] = Classe.Vazio,
            ["WoodHouse7"] = Classe.Vazio,
            ["WoodHouse8"] = Classe.Vazio,
            ["WoodHouse9"] = Classe.Vazio,
            ["WoodHouse10"] = Classe.Vazio,
            ["WoodHouse11"] = Classe.Vazio,
            ["WoodHouse12"] = Classe.Vazio,
            ["WoodHouse13"] = Classe.Vazio,
            ["SwampHut1"] = Classe.Vazio,
            ["SwampHut2"] = Classe.Vazio,
            ["SwampHut3"] = Classe.Vazio,
            ["SwampHut4"] = Classe.Inimigos,
            ["SwampHut5"] = Classe.Vazio,
            ["SwampHut1_1"] = Classe.Vazio,
            ["SwampHut2_1"] = Classe.Vazio,
            ["SwampHut3_1"] = Classe.Vazio,

            ["StoneTowerRuins03"] = Classe.Inimigos,
            ["StoneTowerRuins04"] = Classe.Inimigos,
            ["StoneTowerRuins05"] = Classe.Inimigos,
            ["StoneTowerRuins07"] = Classe.Inimigos,
            ["StoneTowerRuins08"] = Classe.Inimigos,
            ["StoneTowerRuins09"] = Classe.Inimigos,
            ["StoneTowerRuins10"] = Classe.Inimigos,
            ["StoneTower1"] = Classe.Inimigos,
            ["StoneTower3"] = Classe.Inimigos,
            ["CharredTowerRuins1"] = Classe.Vazio,
            ["CharredTowerRuins2"] = Classe.Vazio,
            ["CharredTowerRuins3"] = Classe.Inimigos,
            ["Mistlands_GuardTower1_ruined_new"] = Classe.Inimigos,
            ["Mistlands_GuardTower1_ruined_new2"] = Classe.Inimigos,
            ["Mistlands_GuardTower3_ruined_new"] = Classe.Inimigos,
            ["StoneTowerRuins07_sunk"] = Classe.Vazio,
            ["StoneTowerRuins08_sunk"] = Classe.Vazio,
            ["StoneTowerRuins09_sunk"] = Classe.Vazio,
            ["StoneTowerRuins10_sunk"] = Classe.Vazio,
            ["StoneTowerRuins05_leet"] = Classe.Inimigos,

            ["CombatRuin01"] = Classe.Inimigos,
            ["Ruin1"] = Classe.Inimigos,
            ["Ruin2"] = Classe.Inimigos,
            ["Ruin3"] = Classe.Inimigos,
            ["SwampRuin1"] = Classe.Inimigos,
            ["SwampRuin2"] = Classe.Inimigos,
            ["AshlandRuins"] = Classe.Inimigos,
            ["CharredRuins1"] = Classe.Vazio,
            ["CharredRuins2"] = Classe.Vazio,
            ["CharredRuins3"] = Classe.Vazio,
            ["CharredRuins4"] = Classe.Vazio,
            ["FortressRuins"] = Classe.Inimigos,

            ["WoodVillage1"] = Classe.Inimigos,
            ["WoodVillage2"] = Classe.Inimigos,
            ["WoodFarm1"] = Classe.Inimigos,
            ["NorthVillage"] = Classe.Inimigos,

            ["GoblinCamp2"] = Classe.Inimigos,
            ["GoblinCamp2_1"] = Classe.Inimigos,

            ["GoblinHut01"] = Classe.Inimigos,
            ["GoblinHut02"] = Classe.Inimigos,
            ["GoblinHut03"] = Classe.Inimigos,

            ["Mistlands_GuardTower1_new"] = Classe.Neutros,
            ["Mistlands_GuardTower2_new"] = Classe.Neutros,
            ["Mistlands_GuardTower3_new"] = Classe.Neutros,
            ["Mistlands_Lighthouse1_new"] = Classe.Neutros,
            ["Mistlands_Harbour1"] = Classe.Neutros,
            ["Mistlands_Excavation1"] = Classe.Neutros,
            ["Mistlands_Excavation2"] = Classe.Neutros,
            ["CharredTowerRuins1_dvergr"] = Classe.Neutros,

            ["Greydwarf_camp1"] = Classe.Inimigos,

            ["StoneCircle"] = Classe.Vazio,
            ["Dolmen01"] = Classe.Inimigos,
            ["Dolmen02"] = Classe.Inimigos,
            ["Dolmen03"] = Classe.Inimigos,
            ["ShipSetting01"] = Classe.Inimigos,
            ["ShipSetting02"] = Classe.Vazio,
            ["ShipSetting03"] = Classe.Vazio,
            ["StoneHenge1"] = Classe.Inimigos,
            ["StoneHenge2"] = Classe.Inimigos,
            ["StoneHenge3"] = Classe.Inimigos,
            ["StoneHenge4"] = Classe.Inimigos,
            ["StoneHenge5"] = Classe.Inimigos,
            ["StoneHenge6"] = Classe.Vazio,
            ["NorthMemorialPlace"] = Classe.Vazio,

            ["SwampWell1"] = Classe.Inimigos,
            ["MountainWell1"] = Classe.Vazio,

            ["Mistlands_Excavation3"] = Classe.Inimigos,
            ["Mistlands_RockSpire1"] = Classe.Inimigos,
            ["CharredFortress"] = Classe.Inimigos,

            ["ShipWreck01"] = Classe.Vazio,
            ["ShipWreck02"] = Classe.Vazio,
            ["ShipWreck03"] = Classe.Vazio,
            ["ShipWreck04"] = Classe.Vazio,
            ["ShipWreck01_DN"] = Classe.Vazio,
            ["ShipWreck02_DN"] = Classe.Vazio,
            ["FrozenShip01_DN"] = Classe.Vazio,
            ["FrozenShip02_DN"] = Classe.Vazio,
            ["FrozenShip03_DN"] = Classe.Vazio,

            ["Runestone_Boars"] = Classe.Inimigos,
            ["Runestone_Meadows"] = Classe.Vazio,
            ["Runestone_BlackForest"] = Classe.Vazio,
            ["Runestone_Greydwarfs"] = Classe.Vazio,
            ["Runestone_Draugr"] = Classe.Inimigos,
            ["Runestone_Swamps"] = Classe.Vazio,
            ["Runestone_Mountains"] = Classe.Vazio,
            ["Runestone_Plains"] = Classe.Vazio,
            ["Runestone_Ashlands"] = Classe.Vazio,
            ["Runestone_DeepNorth"] = Classe.Vazio,
            ["Runestone_Mistlands"] = Classe.Vazio,
            ["DrakeLorestone"] = Classe.Vazio,

            ["PlaceofMystery1"] = Classe.Inimigos,
            ["PlaceofMystery2"] = Classe.Inimigos,
            ["PlaceofMystery3"] = Classe.Inimigos,

            ["DrakeNest01"] = Classe.Inimigos,
            ["VoltureNest"] = Classe.Inimigos,
            ["SulfurArch"] = Classe.Vazio,
            ["InfestedTree01"] = Classe.Vazio,
            ["TarPit1"] = Classe.Inimigos,
            ["TarPit2"] = Classe.Inimigos,
            ["TarPit3"] = Classe.Inimigos,
            ["TarPit1_1"] = Classe.Inimigos,
            ["TarPit2_1"] = Classe.Inimigos,
            ["TarPit3_1"] = Classe.Inimigos,
            ["Mistlands_Viaduct1"] = Classe.Vazio,
            ["Mistlands_Viaduct2"] = Classe.Vazio,

            ["Eikthyrnir"] = Classe.Sozinho,
            ["GDKing"] = Classe.Sozinho,
            ["Bonemass"] = Classe.Sozinho,
            ["Dragonqueen"] = Classe.Sozinho,
            ["GoblinKing"] = Classe.Sozinho,
            ["FaderLocation"] = Classe.Sozinho,
            ["DN_Bossroom"] = Classe.Sozinho,

            ["Grave1"] = Classe.Inimigos,
            ["FireHole"] = Classe.Inimigos,
            ["CharredStone_Spawner"] = Classe.Inimigos,
        };

        /// <summary>
        /// Default class per type id, copied onto the matching types at the end of the static
        /// constructor; types with no entry here, such as the ores cobre or ferro and the spawns
        /// anao or krigen, keep the ClassePadrao the Tipo starts with.
        /// </summary>
        private static readonly Dictionary<string, Classe> ClassesPadrao = new Dictionary<string, Classe>
        {
            ["sucata"] = Classe.Vazio,
            ["tecido"] = Classe.Inimigos,
            ["gammeltroll"] = Classe.Vazio,
            ["cripta"] = Classe.Inimigos,
            ["cripta_afundada"] = Classe.Inimigos,
            ["caverna_troll"] = Classe.Inimigos,
            ["caverna_urso"] = Classe.Inimigos,
            ["caverna_gelo"] = Classe.Inimigos,
            ["mina"] = Classe.Inimigos,
            ["cidadela"] = Classe.Inimigos,
            ["buraco"] = Classe.Inimigos,
            ["morkhalla"] = Classe.Inimigos,
            ["tuneis"] = Classe.Inimigos,
            ["hildir_tumba"] = Classe.Inimigos,
            ["hildir_caverna"] = Classe.Inimigos,
            ["hildir_torre"] = Classe.Inimigos,
            ["casa"] = Classe.Inimigos,
            ["torre"] = Classe.Inimigos,
            ["ruina"] = Classe.Inimigos,
            ["vila"] = Classe.Inimigos,
            ["fuling"] = Classe.Inimigos,
            ["cabana"] = Classe.Inimigos,
            ["dvergr"] = Classe.Neutros,
            ["acampamento"] = Classe.Inimigos,
            ["pedras"] = Classe.Inimigos,
            ["memorial"] = Classe.Vazio,
            ["poco"] = Classe.Inimigos,
            ["escavacao"] = Classe.Inimigos,
            ["pinaculo"] = Classe.Inimigos,
            ["fortaleza"] = Classe.Inimigos,
            ["naufragio"] = Classe.Vazio,
            ["runa"] = Classe.Vazio,
            ["misterio"] = Classe.Inimigos,
            ["ovos"] = Classe.Inimigos,
            ["ninho"] = Classe.Inimigos,
            ["enxofre"] = Classe.Vazio,
            ["gosma"] = Classe.Vazio,
            ["piche"] = Classe.Inimigos,
            ["ponte"] = Classe.Vazio,

            ["chefe_eikthyr"] = Classe.Sozinho,
            ["chefe_anciao"] = Classe.Sozinho,
            ["chefe_massa"] = Classe.Sozinho,
            ["chefe_moder"] = Classe.Sozinho,
            ["chefe_yagluth"] = Classe.Sozinho,
            ["chefe_fader"] = Classe.Sozinho,
            ["chefe_kall"] = Classe.Sozinho,

            ["draugr"] = Classe.Inimigos,
            ["surtling"] = Classe.Inimigos,
            ["carbonizado"] = Classe.Inimigos,
        };

        /// <summary>
        /// Returns Nenhuma for types without classes; otherwise a per-prefab override or the type
        /// default, by the rule below.
        /// </summary>
        internal static Classe ClasseDe(Tipo tipo, string prefabDoLocal)
        {
            if (!tipo.TemClasse)
                return Classe.Nenhuma;
            // The specific class applies only when PorLocal maps this prefab to this same type.
            // For example, casa with "SwampHut4" gives Inimigos and casa with "SwampHut1" gives
            // Vazio. Casa with "Crypt2", which cripta owns, falls back to casa's
            // ClassePadrao. A null prefab also falls back.
            return prefabDoLocal != null && PorLocal.TryGetValue(prefabDoLocal, out var dono) && dono == tipo
                && ClassePorLocal.TryGetValue(prefabDoLocal, out var especifica)
                ? especifica : tipo.ClassePadrao;
        }

        /// <summary>
        /// Order matters here: each block sets grupoAtual before the helpers call Novo, the PorId
        /// lookups assume the id was registered just before, and the ClassesPadrao pass must run
        /// after every type exists.
        /// </summary>
        static Catalogo()
        {
            grupoAtual = Grupo.Minerios;

            // Each ore maps its object prefab names, fractured variants included, to one type;
            // estanho and obsidiana use radius 30, flametal 20 and the others 15.
            Minerio("cobre", "$vc_copper", "CopperOre", 15f, "rock4_copper", "rock4_copper_frac");
            Minerio("estanho", "$vc_tin", "TinOre", 30f, "MineRock_Tin");
            Minerio("prata", "$vc_silver", "SilverOre", 15f, "silvervein", "silvervein_frac", "rock3_silver",
                "rock3_silver_frac");
            Minerio("obsidiana", "$vc_obsidian", "Obsidian", 30f, "MineRock_Obsidian");
            Minerio("ferro", "$vc_iron", "IronScrap", 15f, "mudpile_beacon", "mudpile", "mudpile_frac", "mudpile2",
                "mudpile2_frac", "mudpile_old");
            // Kept in local arrays because they are used twice: as the marmore and sucata objects
            // and, below, to fill PartesDeGigante.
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

            // Besides their objects, tecido, sucata and gammeltroll are also mapped as location
            // types, so they appear in PorLocal and their restos feed RestosDeLocais.
            Tecido = PorId["tecido"];
            Locais(Tecido, "Mistlands_Giant1");
            Locais(PorId["sucata"], "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3");
            Locais(PorId["gammeltroll"], "DN_gammeltrollFrac01", "DN_gammeltrollFrac02");
            // Stores the same stable hashes that Objetos used for these names.
            foreach (var prefab in ossos.Concat(pecas))
                PartesDeGigante.Add(prefab.GetStableHashCode());

            grupoAtual = Grupo.Masmorras;
            Local("cripta", "$vc_crypt", null, "Crypt2", "Crypt3", "Crypt4");
            Local("cripta_afundada", "$vc_crypt", null, "SunkenCrypt4");
            Local("caverna_troll", "$vc_cave", null, "TrollCave02");
            Local("caverna_urso", "$vc_cave", null, "BearCave");
            Local("caverna_gelo", "$vc_cave", null, "MountainCave01", "MountainCave02");

            // Three cave types share the label $vc_cave and two crypt types share $vc_crypt, so
            // each gets its own filter name to tell them apart.
            PorId["cripta"].NomeNoFiltro = "$location_forestcrypt";
            PorId["cripta_afundada"].NomeNoFiltro = "$location_sunkencrypt";
            PorId["caverna_troll"].NomeNoFiltro = "$location_forestcave";
            PorId["caverna_urso"].NomeNoFiltro = "$location_bearcave";
            PorId["caverna_gelo"].NomeNoFiltro = "$location_mountaincave";

            Local("mina", "$vc_mine", null, "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2");
            Local("cidadela", "$vc_citadel", null, "Mistlands_DvergrBossEntrance1");
            // Numerados expands to MorgenHole1, MorgenHole2 and MorgenHole3.
            Local("buraco", "$vc_hole", null, Numerados("MorgenHole", 1, 3));
            Local("morkhalla", "$vc_morkhalla", null, "MorkBorg");
            Local("tuneis", "$vc_tunnels", null, "TheHole01");
            Local("hildir_tumba", "$npc_hildir", "chest_hildir1", "Hildir_crypt");
            Local("hildir_caverna", "$npc_hildir", "chest_hildir2", "Hildir_cave");
            Local("hildir_torre", "$npc_hildir", "chest_hildir3", "Hildir_plainsfortress");

            // The three Hildir types share the label $npc_hildir and differ by item and filter
            // name.
            PorId["hildir_tumba"].NomeNoFiltro = "$hud_pin_hildir1";
            PorId["hildir_caverna"].NomeNoFiltro = "$hud_pin_hildir2";
            PorId["hildir_torre"].NomeNoFiltro = "$hud_pin_hildir3";

            grupoAtual = Grupo.Estruturas;
            // casa gathers many houses and huts whose class differs by prefab through
            // ClassePorLocal; for example SwampHut4 is Inimigos while the other SwampHut names are
            // Vazio.
            Local("casa", "$vc_structure", null, "StoneHouse3", "StoneHouse4", "DN_hut01", "LumberCamp",
                "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04");
            PorId["casa"].NomeNoFiltro = "$vc_house";

            // Adds WoodHouse1 to WoodHouse13 and SwampHut1 to SwampHut5 to the casa locations.
            Locais(PorId["casa"], Numerados("WoodHouse", 1, 13));
            Locais(PorId["casa"], Numerados("SwampHut", 1, 5));
            Locais(PorId["casa"], "SwampHut1_1", "SwampHut2_1", "SwampHut3_1");

            // torre, ruina, vila, pedras and escavacao appear as the first element of Migracoes
            // pairs, yet are still registered with their own locations.
            Local("torre", "$vc_structure", null, "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05",
                "StoneTowerRuins07", "StoneTowerRuins08", "StoneTowerRuins09", "StoneTowerRuins10", "StoneTower1",
                "StoneTower3", "CharredTowerRuins1", "CharredTowerRuins2", "CharredTowerRuins3",
                "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2",
                "Mistlands_GuardTower3_ruined_new");
            PorId["torre"].NomeNoFiltro = "$vc_tower";

            // Sunken and variant tower names share the torre type; ClassePorLocal marks the _sunk
            // ones Vazio and StoneTowerRuins05_leet Inimigos.
            Locais(PorId["torre"], "StoneTowerRuins07_sunk", "StoneTowerRuins08_sunk", "StoneTowerRuins09_sunk",
                "StoneTowerRuins10_sunk", "StoneTowerRuins05_leet");

            Local("ruina", "$vc_structure", null, "CombatRuin01", "Ruin1", "Ruin2", "Ruin3", "SwampRuin1",
                "SwampRuin2", "AshlandRuins", "CharredRuins1", "CharredRuins2", "CharredRuins3",
                "CharredRuins4", "FortressRuins");
            PorId["ruina"].NomeNoFiltro = "$vc_ruin";

            Local("vila", "$vc_village", null, "WoodVillage1", "WoodVillage2", "WoodFarm1", "NorthVillage");

            Local("fuling", "$enemy_goblin", "GoblinTotem", "GoblinCamp2", "GoblinCamp2_1");

            Local("cabana", "$vc_hut", null, "GoblinHut01", "GoblinHut02", "GoblinHut03");

            // dvergr is the only type whose default class in ClassesPadrao is Neutros.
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

            // pinaculo stays alive while its chest was never filled or still holds items, through
            // CondicaoDoResto.BauComItens in Vivo.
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
            // ninho is built with Novo directly to use radius 15 instead of the 20 that Local
            // gives; its restos is the pickable egg, alive while not picked.
            Locais(Novo("ninho", "$vc_nest", "VoltureEgg", Gatilho.Visao, 15f, new[] { "Pickable_VoltureEgg" },
                CondicaoDoResto.NaoColhido), "VoltureNest");
            Local("enxofre", "$vc_sulfur", "SulfurStone", "SulfurArch");
            Local("gosma", "$vc_guck", "Guck", "InfestedTree01");

            Local("piche", "$vc_tar", "Tar", "TarPit1", "TarPit2", "TarPit3", "TarPit1_1", "TarPit2_1", "TarPit3_1");

            // The viaduct's restos are its iron floor and wall pieces, which only need to exist.
            LocalComRestos("ponte", "$vc_bridge", "Iron", new[] { "iron_floor_2x2", "iron_wall_2x2" },
                CondicaoDoResto.Existir, "Mistlands_Viaduct1", "Mistlands_Viaduct2");

            // seiva is an object type with an aim trigger, radius 30 and no restos; YggdrasilRoot
            // is its only prefab.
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
            // Spawner types are found by object prefab; draugr and carbonizado also map one
            // location each, and surtling is a location type only.
            Spawn("anao", "$vc_spawn_greydwarf", "TrophyGreydwarf", "Spawner_GreydwarfNest");
            Spawn("esqueleto", "$vc_spawn_skeleton", "TrophySkeleton", "BonePileSpawner", "BonePileSpawner_swamp");
            Locais(Spawn("draugr", "$vc_spawn_draugr", "TrophyDraugrElite", "Spawner_DraugrPile"), "Grave1");
            Local("surtling", "$vc_spawn_surtling", "TrophySurtling", "FireHole");
            Locais(Spawn("carbonizado", "$vc_spawn_charred", "TrophyCharredMelee", "Spawner_CharredStone",
                "Spawner_CharredStone_Elite", "Spawner_CharredStone_event"), "CharredStone_Spawner");
            // efigie shares the charred label with carbonizado and has no item, so it gets its own
            // filter name.
            Spawn("efigie", "$vc_spawn_charred", null, "Spawner_CharredCross");
            PorId["efigie"].NomeNoFiltro = "$enemy_charredspawnercross";
            Spawn("elaking", "$vc_spawn_elaking", "TrophyElaking", "Spawner_Hole", "Spawner_Hole_double");
            Spawn("massa", "$vc_spawn_pulp", "TrophyBlob_Morkhalla", "BlobMorkBig");
            Spawn("krigen", "$vc_spawn_krigen", "TrophyJotunWarrior", "BlackIce_Core");

            grupoAtual = Grupo.Jogadores;
            // Base has a sight trigger with radius 30 but no prefab mapping.
            Base = Novo("base", "$vc_base", null, Gatilho.Visao, 30f);
            Portal = Pseudo("portal", "$menu_portals");

            grupoAtual = Grupo.DoJogo;
            Comerciante = Pseudo("comerciante", "$vc_ui_merchants");
            PinosDeMissao = Pseudo("pinos_missao", "$vc_quest_pins");

            // Runs last so every id in ClassesPadrao is already registered; an id not found is
            // skipped without notice.
            foreach (var par in ClassesPadrao)
                if (PorId.TryGetValue(par.Key, out var tipo))
                    tipo.ClassePadrao = par.Value;
        }
    }
}
