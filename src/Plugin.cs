/*
 * Sets up the mod: binds every configuration entry, hooks other classes to events, applies all
 * Harmony patches, then drives per-frame updates. Entries built with SoAdmin are admin-only:
 * Jotunn keeps them in step with the server. Display entries stay local to each player. Awake
 * binds entries before the Ligar and Registrar calls, which subscribe to those entries' events.
 * Update waits for a network session. Servidor.Atualizar then runs on every instance, while client
 * work runs only where the instance is not a dedicated server.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;

namespace Cartografo
{
    /// <summary>
    /// BepInEx loads and identifies the plugin by Guid, Nome and Versao. Jotunn refuses peers that
    /// lack the mod or whose version differs up to the minor number.
    /// </summary>
    [BepInPlugin(Guid, Nome, Versao)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance below, so every patch this mod applies is grouped under
        /// this id.
        /// </summary>
        public const string Guid = "evlalin.sharedmap";
        public const string Nome = "Shared Map and Auto Discover";
        public const string Versao = "1.4.0";
        internal const string PastaDeDados = "SharedMapAndAutoDiscover";

        /// <summary>
        /// Set first in Awake, before the Ligar calls, since other classes such as Mesa write
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> MapaCompartilhado;
        /// <summary>
        /// Mesa subscribes to this entry's SettingChanged and to Jotunn's configuration sync, so a
        /// change here removes or restores the table without a restart.
        /// </summary>
        internal static ConfigEntry<bool> RemoverMesa;
        internal static ConfigEntry<bool> JogadoresVisiveis;
        internal static ConfigEntry<bool> PortaisNoMapa;
        internal static ConfigEntry<float> TempoOlhando;
        internal static ConfigEntry<float> TamanhoContrasteAlto;
        internal static ConfigEntry<float> TamanhoContrasteNormal;
        internal static ConfigEntry<float> TamanhoContrasteBaixo;
        internal static ConfigEntry<float> CentroDaTela;
        internal static ConfigEntry<float> DistanciaDeSpawn;
        internal static ConfigEntry<bool> NomesNoMinimapa;
        internal static ConfigEntry<bool> AvisoAoDescobrir;
        internal static ConfigEntry<string> TiposOcultos;
        internal static ConfigEntry<string> ClassesOcultas;
        internal static ConfigEntry<string> GruposOcultos;
        internal static ConfigEntry<string> TiposDestacados;
        internal static ConfigEntry<bool> DetalhePeloZoom;
        internal static ConfigEntry<float> VistaDeLonge;
        internal static ConfigEntry<float> VistaDePerto;
        internal static ConfigEntry<bool> CapturaInvertida;
        internal static ConfigEntry<bool> LogDeDescobertas;

        private readonly Harmony harmony = new Harmony(Guid);

        /// <summary>
        /// With faixa left null the entry has no range. IsAdminOnly makes Jotunn take the server's
        /// value and lock the entry for players who are not admins.
        /// </summary>
        private static ConfigDescription SoAdmin(string descricao, AcceptableValueBase faixa = null)
        {
            return new ConfigDescription(descricao, faixa, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private void Awake()
        {
            Log = Logger;
            MapaCompartilhado = Config.Bind("1 - Shared map", "Shared explored map", true,
                SoAdmin("Everything any player explores shows up explored for everyone. The server keeps the combined map."));
            RemoverMesa = Config.Bind("1 - Shared map", "Remove cartography table", true,
                SoAdmin("Removes the Cartography Table from the build menu, since the map is already shared. Tables already built stay in the world."));
            JogadoresVisiveis = Config.Bind("1 - Shared map", "Players always visible on map", true,
                SoAdmin("Turns on the map's \"Visible to other players\" option for every player and keeps it locked on, so everyone sees everyone. Each person always shows in their own color, given by the server."));
            PortaisNoMapa = Config.Bind("1 - Shared map", "Portals on map", true,
                SoAdmin("Every portal built in the world shows on everyone's map and minimap with its current tag, and the window for setting a portal tag lists them all. Turn off to keep portals private: the server then sends no portals."));
            // BepInEx clamps values outside an AcceptableValueRange to its nearest bound. For
            // example, 20 seconds is stored as 10, and 0.1 seconds as 0.25.
            TempoOlhando = Config.Bind("2 - Visibility", "Seconds looking", 1.5f,
                SoAdmin("How long a place must stay clearly visible, without interruption, before it is marked.",
                    new AcceptableValueRange<float>(0.25f, 10f)));
            TamanhoContrasteAlto = Config.Bind("2 - Visibility", "Minimum size, high contrast (%)", 1.5f,
                SoAdmin("Minimum on-screen size (percent of the screen height) for a place that stands out strongly from its surroundings, like a drake nest on snow or a tower against the sky.",
                    new AcceptableValueRange<float>(0.1f, 50f)));
            TamanhoContrasteNormal = Config.Bind("2 - Visibility", "Minimum size, normal contrast (%)", 5f,
                SoAdmin("Minimum on-screen size (percent of the screen height) for a place with normal contrast.",
                    new AcceptableValueRange<float>(0.1f, 50f)));
            TamanhoContrasteBaixo = Config.Bind("2 - Visibility", "Minimum size, low contrast (%)", 8f,
                SoAdmin("Minimum on-screen size (percent of the screen height) for a place that blends in: camouflaged, at night or in fog.",
                    new AcceptableValueRange<float>(0.1f, 50f)));
            // At 50, the counting area is the middle half of the screen in width and in height. At
            // 100 it is the whole screen.
            CentroDaTela = Config.Bind("2 - Visibility", "Screen center area (%)", 50f,
                SoAdmin("Width and height of the central screen area, in percent of the screen, where a place must be to count as looked at.",
                    new AcceptableValueRange<float>(10f, 100f)));
            DistanciaDeSpawn = Config.Bind("2 - Visibility", "Spawner and bed distance (m)", 10f,
                SoAdmin("Getting this close to a monster spawner or to a base bed marks it even without looking.",
                    new AcceptableValueRange<float>(1f, 50f)));
            // Plain string descriptions carry no admin attribute, so each player sets these on
            // their own machine.
            NomesNoMinimapa = Config.Bind("3 - Display", "Names on minimap", false,
                "Also shows the marker names on the small minimap. They always show on the large map.");
            AvisoAoDescobrir = Config.Bind("3 - Display", "Message on discovery", true,
                "Shows the game's \"Map location added\" message when you discover a new point.");
            // These three lists are comma-separated names that the group bar on the large map
            // edits. An empty string hides nothing.
            TiposOcultos = Config.Bind("3 - Display", "Hidden marker types", "",
                "Marker types hidden on your map, separated by commas. The group lists on the bar at the bottom of the large map edit this list.");
            ClassesOcultas = Config.Bind("3 - Display", "Hidden inhabitant classes", "",
                "Structures hidden on your map by who lives there, separated by commas: inimigos (hostile), neutros (neutral), vazio (empty). Dungeons are never hidden by this. The Structures list on the bar at the bottom of the large map edits this list.");
            GruposOcultos = Config.Bind("3 - Display", "Hidden marker groups", "",
                "Groups turned off on the bar at the bottom of the large map, separated by commas: bases, portais, minerios, coleta, masmorras, chefes, missoes, mercadores, estruturas, spawns. Clicking a group on the bar edits this list.");
            TiposDestacados = Config.Bind("3 - Display", "Highlighted marker types", "",
                "Marker types with a star in the group lists of the large map, separated by commas. With the map zoomed out, when not everything fits, a starred type keeps its place.");
            DetalhePeloZoom = Config.Bind("3 - Display", "Detail by zoom", true,
                "With the large map zoomed out, markers of the same type close together become one icon in their middle, with the count, and no icon is drawn over another: what does not fit shows when you zoom in. Turn off to always show every marker with its name.");
            // Built with ConfigDescription directly rather than SoAdmin, so the range applies but
            // the value stays per player.
            VistaDeLonge = Config.Bind("3 - Display", "Far view (m)", 1500f,
                new ConfigDescription("Height of the large map view, in meters, above which markers of the same type join over larger areas.",
                    new AcceptableValueRange<float>(200f, 20000f)));
            VistaDePerto = Config.Bind("3 - Display", "Near view (m)", 750f,
                new ConfigDescription("Height of the large map view, in meters, at or below which every marker shows with its name. The game opens the map at about 2,450 m.",
                    new AcceptableValueRange<float>(100f, 10000f)));
            CapturaInvertida = Config.Bind("3 - Display", "Flip screen capture", false,
                "Only for troubleshooting the contrast check: turn on if the sm_capture console command saves an upside-down image.");
            LogDeDescobertas = Config.Bind("4 - Troubleshooting", "Log discoveries", true,
                "Writes each discovery to the BepInEx log with how it was found: distance, on-screen size, required size, contrast and visible parts.");

            // Runs after every Bind, because these hooks subscribe to entries and events that must
            // already exist. Runs before PatchAll, so subscriptions are in place when patched game
            // methods first fire.
            Marcadores.LigarFiltro();
            PinosDePortal.Ligar();
            IconesDoJogo.Ligar();
            Agrupamento.Ligar();
            BarraDeGrupos.Ligar();
            Traducoes.Registrar();
            Comandos.Registrar();
            Mesa.Ligar();
            // Scans this assembly for every HarmonyPatch class, including private nested ones such
            // as MenuDoPonto.CliqueDireito and Mesa.AoAbrir, and applies them.
            harmony.PatchAll();
            Log.LogInfo(Nome + " " + Versao + " carregado");
        }

        private void Update()
        {
            // There is no ZNet instance outside a game session, such as in the main menu, so no
            // per-frame work runs there.
            if (ZNet.instance == null)
            {
                return;
            }
            // Runs on dedicated servers and on hosts alike, ahead of the client updates in the
            // same frame.
            Servidor.Atualizar();
            // A dedicated server has no local player, map or screen, so the exploration, capture,
            // pin and menu updates only run elsewhere.
            if (!ZNet.instance.IsDedicated())
            {
                Rede.AtualizarCliente();
                Exploracao.Atualizar();
                Detector.Atualizar();
                Captura.Atualizar();
                Cores.AtualizarJogador();
                PinosDePortal.Atualizar();
                // Each frame this also clears the remembered closing button once it is released,
                // so a later click reaches the map again.
                MenuDoPonto.Atualizar();
                BarraDeGrupos.Atualizar();
                DicaDoMapa.Atualizar();
            }
        }

        /// <summary>
        /// Saves on quit so server state kept in memory is not lost when the process ends.
        /// </summary>
        private void OnApplicationQuit()
        {
            Servidor.Salvar();
        }
    }
}
