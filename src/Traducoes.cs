/*
 * Keeps display texts for eight languages as arrays that line up by position with one shared key
 * array, and feeds them into Jotunn's localization. Registrar is the only method. It takes the
 * mod's CustomLocalization from LocalizationManager and walks the language table. For each
 * language it checks the text count against the key count, pairs key and text by index into a new
 * dictionary, and hands that to AddTranslation under the language name. The two static arrays are
 * the only state: they are filled when the type initializes and only read afterwards, so each
 * entry's position is the whole contract between them.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Cartografo
{
    // Registra no Jotunn os textos do mod em cada idioma. Cada lista traz um texto
    // por chave, na mesma ordem; um idioma com outra contagem é ignorado.
    internal static class Traducoes
    {
        /// <summary>
        /// Every language shares this key list, and its order defines what each index means. It
        /// holds 92 keys, so index 0 is vc_copper and index 91 is vc_ui_tip_portals; in the English
        /// list those become Copper and {0} portals. Adding a key means inserting its text at the
        /// same index in every language array. A language that misses it fails the length check in
        /// Registrar and is dropped whole. Keys must stay distinct, because a repeated key would
        /// make the later text overwrite the earlier one in the per-language dictionary.
        /// </summary>
        private static readonly string[] Chaves =
        {
            "vc_copper", "vc_tin", "vc_silver", "vc_obsidian", "vc_iron", "vc_marble", "vc_scrap",
            "vc_tissue", "vc_flametal", "vc_gammeltroll", "vc_crypt", "vc_cave", "vc_mine",
            "vc_citadel", "vc_hole", "vc_morkhalla", "vc_tunnels", "vc_structure", "vc_village",
            "vc_camp", "vc_stones", "vc_well", "vc_dig", "vc_fortress", "vc_wreck", "vc_rune",
            "vc_mystery", "vc_eggs", "vc_nest", "vc_sulfur", "vc_guck", "vc_tar", "vc_boss",
            "vc_spawn_greydwarf", "vc_spawn_skeleton", "vc_spawn_draugr", "vc_spawn_surtling",
            "vc_spawn_charred", "vc_spawn_elaking", "vc_spawn_pulp", "vc_spawn_krigen",
            "vc_base", "vc_ui_cross", "vc_ui_uncross", "vc_ui_hide", "vc_ui_restore",
            "vc_ui_filters", "vc_ui_filters_title",
            "vc_group_ores", "vc_group_dungeons", "vc_group_structures", "vc_group_gathering", "vc_group_bosses", "vc_group_spawns",
            "vc_house", "vc_tower", "vc_ruin", "vc_bridge", "vc_hut", "vc_spire", "vc_memorial",
            "vc_ui_show", "vc_ui_all",
            "vc_ui_quests", "vc_ui_merchants", "vc_ui_bases", "vc_ui_inhabitants", "vc_ui_hostile", "vc_ui_neutral", "vc_ui_empty",
            "vc_group_players", "vc_group_game",
            "vc_quest_pins",
            "vc_portal_available", "vc_portal_pairs", "vc_portal_repeated", "vc_portal_leftover", "vc_portal_this", "vc_portal_noname", "vc_portal_hint", "vc_ui_none", "vc_ui_list_hint", "vc_ui_list_hint_small",
            "vc_ui_only_group", "vc_ui_all_types", "vc_ui_tile_click", "vc_ui_tile_right", "vc_ui_tile_partial",
            "vc_ui_tip_center", "vc_ui_tip_waiting", "vc_ui_tip_zoom", "vc_ui_tip_portals"
        };

        /// <summary>
        /// Each entry's key is passed unchanged as the language name to AddTranslation, so its
        /// spelling decides which game language the texts attach to. Each array is read purely by
        /// position against Chaves. The length check in Registrar catches a missing or extra entry,
        /// but not two entries swapped or shifted by one; after a shift, every later key would show
        /// its neighbour's text. The tip_center and tip_portals texts carry a {0} placeholder, and
        /// every language here keeps it, placed wherever that language's word order needs it.
        /// </summary>
        private static readonly Dictionary<string, string[]> Textos = new Dictionary<string, string[]>
        {
            ["English"] = new[]
            {
                "Copper", "Tin", "Silver", "Obsidian", "Iron", "Marble", "Scrap", "Tissue", "Flametal",
                "Gammeltroll", "Crypt", "Cave", "Mine", "Citadel", "Hole", "Mörkhalla", "Tunnels", "Structure", "Village", "Camp", "Stones", "Well", "Dig site",
                "Fortress", "Wreck", "Rune", "Mystery", "Eggs", "Nest",
                "Sulfur", "Guck", "Tar",
                "Boss",
                "Spawn Greydwarf", "Spawn Skeleton", "Spawn Draugr", "Spawn Surtling", "Spawn Charred", "Spawn Elaking", "Spawn Pulp", "Spawn Krigen",
                "Base",
                "Cross off (for everyone)", "Remove the X (for everyone)", "Hide for me", "Restore", "Filters", "Map filters",
                "Ores", "Dungeons", "Structures", "Gathering", "Bosses", "Spawners",
                "House", "Tower", "Ruin", "Bridge", "Hut", "Spire", "Memorial", "Show", "All",
                "Quests", "Merchants", "Bases", "Inhabitants", "Hostile", "Neutral", "Empty", "Players", "Game icons", "Quest pins",
                "Available", "Pairs", "Repeated", "leftover", "(this)", "(no name)", "Click an available one to use its name · Esc cancels", "None",
                "Click a name to hide or show it. With the star, the type keeps its place when not everything fits.",
                "From afar, small buildings only show where there is room.", "Show only this group", "Show all types", "Click: shows or hides the group", "Right-click or the arrow: the list of types", "Some types of the group are hidden.", "The icon sits in the middle of the {0} points", "Didn't fit here:", "Right-click zooms in", "{0} portals"
            },
            ["Portuguese_Brazilian"] = new[]
            {
                "Cobre", "Estanho", "Prata", "Obsidiana", "Ferro", "Mármore", "Sucata", "Tecido", "Flametal",
                "Gammeltroll", "Cripta", "Caverna", "Mina", "Cidadela", "Buraco", "Mörkhalla", "Túneis", "Estrutura", "Vila", "Acampamento", "Pedras", "Poço", "Escavação",
                "Fortaleza", "Naufrágio", "Runa", "Mistério", "Ovos", "Ninho",
                "Enxofre", "Gosma", "Piche",
                "Chefe",
                "Spawn Anão", "Spawn Esqueleto", "Spawn Draugr", "Spawn Surtling", "Spawn Carbonizado", "Spawn Elaking", "Spawn Massa", "Spawn Krigen",
                "Base",
                "Marcar com X (para todos)", "Tirar o X (para todos)", "Excluir para mim", "Restaurar", "Filtros", "Filtros do mapa",
                "Minérios", "Masmorras", "Estruturas", "Coleta", "Chefes", "Spawns",
                "Casa", "Torre", "Ruína", "Ponte", "Cabana", "Pináculo", "Memorial", "Mostrar", "Tudo",
                "Missões", "Mercadores", "Bases", "Habitantes", "Com inimigos", "Neutros", "Sem habitantes", "Jogadores", "Ícones do jogo", "Pinos de missão",
                "Disponíveis", "Pares", "Repetidos", "sobra", "(este)", "(sem nome)", "Clique num disponível para dar o nome · Esc cancela", "Nada",
                "Clique no nome para esconder ou mostrar. Com a estrela, o tipo fica com o lugar quando não cabem todos.",
                "De longe, as construções pequenas só aparecem onde sobra espaço.", "Ver só este grupo", "Mostrar todos os tipos", "Clique: mostra ou esconde o grupo", "Botão direito ou a setinha: a lista dos tipos", "Há tipos escondidos dentro do grupo.", "O ícone fica no meio dos {0} pontos", "Não couberam aqui:", "Botão direito aproxima", "{0} portais"
            },
            ["Spanish"] = new[]
            {
                "Cobre", "Estaño", "Plata", "Obsidiana", "Hierro", "Mármol", "Chatarra", "Tejido", "Flametal",
                "Gammeltroll", "Cripta", "Cueva", "Mina", "Ciudadela", "Agujero", "Mörkhalla", "Túneles", "Estructura", "Aldea", "Campamento", "Piedras", "Pozo", "Excavación",
                "Fortaleza", "Naufragio", "Runa", "Misterio", "Huevos", "Nido",
                "Azufre", "Viscosidad", "Brea",
                "Jefe",
                "Spawn Grisucio", "Spawn Esqueleto", "Spawn Draugr", "Spawn Surtling", "Spawn Carbonizado", "Spawn Elaking", "Spawn Pulpa", "Spawn Krigen",
                "Base",
                "Tachar (para todos)", "Quitar la X (para todos)", "Ocultar para mí", "Restaurar", "Filtros", "Filtros del mapa",
                "Minerales", "Mazmorras", "Estructuras", "Recolección", "Jefes", "Spawns",
                "Casa", "Torre", "Ruina", "Puente", "Cabaña", "Pináculo", "Memorial", "Mostrar", "Todo",
                "Misiones", "Comerciantes", "Bases", "Habitantes", "Con enemigos", "Neutrales", "Sin habitantes", "Jugadores", "Iconos del juego", "Marcas de misión",
                "Disponibles", "Pares", "Repetidos", "sobrante", "(este)", "(sin nombre)", "Haz clic en uno disponible para usar su nombre · Esc cancela", "Nada",
                "Haz clic en un nombre para ocultarlo o mostrarlo. Con la estrella, el tipo conserva su lugar cuando no cabe todo.",
                "De lejos, las construcciones pequeñas solo aparecen donde queda espacio.", "Ver solo este grupo", "Mostrar todos los tipos", "Clic: muestra u oculta el grupo", "Clic derecho o la flecha: la lista de tipos", "Hay tipos ocultos en el grupo.", "El icono está en medio de los {0} puntos", "No cupieron aquí:", "Clic derecho acerca", "{0} portales"
            },
            ["French"] = new[]
            {
                "Cuivre", "Étain", "Argent", "Obsidienne", "Fer", "Marbre", "Ferraille", "Tissu", "Flametal",
                "Gammeltroll", "Crypte", "Grotte", "Mine", "Citadelle", "Trou", "Mörkhalla", "Tunnels", "Structure", "Village", "Camp", "Pierres", "Puits", "Fouilles",
                "Forteresse", "Épave", "Rune", "Mystère", "Œufs", "Nid",
                "Soufre", "Viscosité", "Goudron",
                "Boss",
                "Spawn Naingris", "Spawn Squelette", "Spawn Draugr", "Spawn Surtling", "Spawn Calciné", "Spawn Elaking", "Spawn Pâte", "Spawn Krigen",
                "Base",
                "Barrer (pour tous)", "Retirer le X (pour tous)", "Masquer pour moi", "Restaurer", "Filtres", "Filtres de la carte",
                "Minerais", "Donjons", "Structures", "Récolte", "Boss", "Spawns",
                "Maison", "Tour", "Ruine", "Pont", "Cabane", "Aiguille", "Mémorial", "Afficher", "Tout",
                "Quêtes", "Marchands", "Bases", "Habitants", "Hostiles", "Neutres", "Sans habitants", "Joueurs", "Icônes du jeu", "Repères de quête",
                "Disponibles", "Paires", "Doublons", "en trop", "(celui-ci)", "(sans repère)", "Cliquez sur un portail disponible pour prendre son repère · Échap annule", "Rien",
                "Cliquez sur un nom pour le masquer ou l'afficher. Avec l'étoile, le type garde sa place quand tout ne tient pas.",
                "De loin, les petites constructions n'apparaissent que là où il reste de la place.", "Afficher seulement ce groupe", "Afficher tous les types", "Clic : affiche ou masque le groupe", "Clic droit ou la flèche : la liste des types", "Certains types du groupe sont masqués.", "L'icône est au milieu des {0} points", "N'ont pas tenu ici :", "Clic droit pour zoomer", "{0} portails"
            },
            ["German"] = new[]
            {
                "Kupfer", "Zinn", "Silber", "Obsidian", "Eisen", "Marmor", "Schrott", "Gewebe", "Flammenkern",
                "Gammeltroll", "Krypta", "Höhle", "Mine", "Zitadelle", "Loch", "Mörkhalla", "Tunnel", "Bauwerk", "Dorf", "Lager", "Steine", "Brunnen", "Grabung",
                "Festung", "Wrack", "Rune", "Mysterium", "Eier", "Nest",
                "Schwefel", "Glibber", "Teer",
                "Boss",
                "Spawn Grauzwerg", "Spawn Skelett", "Spawn Draugr", "Spawn Surtling", "Spawn Verkohlter", "Spawn Elaking", "Spawn Brei", "Spawn Krigen",
                "Basis",
                "Abhaken (für alle)", "Haken entfernen (für alle)", "Für mich ausblenden", "Wiederherstellen", "Filter", "Kartenfilter",
                "Erze", "Dungeons", "Bauwerke", "Sammeln", "Bosse", "Spawns",
                "Haus", "Turm", "Ruine", "Brücke", "Hütte", "Felsnadel", "Gedenkstätte", "Anzeigen", "Alle",
                "Aufgaben", "Händler", "Basen", "Bewohner", "Mit Gegnern", "Neutral", "Unbewohnt", "Spieler", "Spielsymbole", "Aufgabenmarker",
                "Verfügbar", "Paare", "Doppelt", "übrig", "(dieses)", "(ohne Kennung)", "Klicke auf ein verfügbares Portal, um seine Portalkennung zu übernehmen · Esc bricht ab", "Keine",
                "Klicke auf einen Namen, um ihn aus- oder einzublenden. Mit dem Stern behält der Typ seinen Platz, wenn nicht alles passt.",
                "Aus der Ferne erscheinen kleine Bauwerke nur, wo Platz ist.", "Nur diese Gruppe zeigen", "Alle Typen zeigen", "Klick: Gruppe ein- oder ausblenden", "Rechtsklick oder Pfeil: Liste der Typen", "Einige Typen der Gruppe sind ausgeblendet.", "Das Symbol liegt in der Mitte der {0} Punkte", "Hier kein Platz für:", "Rechtsklick zoomt heran", "{0} Portale"
            },
            ["Russian"] = new[]
            {
                "Медь", "Олово", "Серебро", "Обсидиан", "Железо", "Мрамор", "Лом", "Ткань", "Огнеметалл",
                "Гаммельтролль", "Склеп", "Пещера", "Шахта", "Цитадель", "Дыра", "Мёркхалла", "Тоннели", "Строение", "Деревня", "Лагерь", "Камни", "Колодец", "Раскопки",
                "Крепость", "Обломки", "Руна", "Тайна", "Яйца", "Гнездо",
                "Сера", "Слизь", "Деготь",
                "Босс",
                "Спавн Грейдворф", "Спавн Скелет", "Спавн Драугр", "Спавн Суртлинг", "Спавн Обугленный", "Спавн Элакинг", "Спавн Масса", "Спавн Криген",
                "База",
                "Зачеркнуть (для всех)", "Убрать зачёркивание (для всех)", "Скрыть для меня", "Вернуть", "Фильтры", "Фильтры карты",
                "Руды", "Подземелья", "Строения", "Сбор", "Боссы", "Спавны",
                "Дом", "Башня", "Руины", "Мост", "Хижина", "Шпиль", "Мемориал", "Показать", "Все",
                "Задания", "Торговцы", "Базы", "Обитатели", "С врагами", "Нейтральные", "Пустые", "Игроки", "Значки игры", "Метки заданий",
                "Свободные", "Пары", "Повторы", "лишний", "(этот)", "(без метки)", "Нажмите на свободный портал, чтобы взять его метку · Esc — отмена", "Ничего",
                "Нажмите на название, чтобы скрыть или показать тип. Со звёздочкой тип сохраняет место, когда всё не помещается.",
                "Издалека мелкие постройки видны только там, где есть место.", "Только эта группа", "Показать все типы", "Клик: показать или скрыть группу", "Правый клик или стрелка: список типов", "Некоторые типы группы скрыты.", "Значок стоит посередине точек ({0})", "Не поместились здесь:", "Правый клик приближает", "Порталов: {0}"
            },
            ["Polish"] = new[]
            {
                "Miedź", "Cyna", "Srebro", "Obsydian", "Żelazo", "Marmur", "Złom", "Tkanka", "Ogniometal",
                "Gammeltroll", "Krypta", "Jaskinia", "Kopalnia", "Cytadela", "Dziura", "Mörkhalla", "Tunele", "Budowla", "Wioska", "Obóz", "Kamienie", "Studnia", "Wykopalisko",
                "Forteca", "Wrak", "Runa", "Tajemnica", "Jaja", "Gniazdo",
                "Siarka", "Maź", "Smoła",
                "Boss",
                "Spawn Szarzeł", "Spawn Szkielet", "Spawn Draugr", "Spawn Pomiot Surtra", "Spawn Zwęglony", "Spawn Elaking", "Spawn Pulpa", "Spawn Krigen",
                "Baza",
                "Skreśl (dla wszystkich)", "Usuń skreślenie (dla wszystkich)", "Ukryj dla mnie", "Przywróć", "Filtry", "Filtry mapy",
                "Rudy", "Lochy", "Budowle", "Zbieractwo", "Bossowie", "Spawny",
                "Dom", "Wieża", "Ruina", "Most", "Chata", "Iglica", "Pomnik", "Pokaż", "Wszystko",
                "Misje", "Handlarze", "Bazy", "Mieszkańcy", "Z wrogami", "Neutralne", "Puste", "Gracze", "Ikony gry", "Pinezki misji",
                "Dostępne", "Pary", "Powtórzone", "nadmiarowy", "(ten)", "(bez znacznika)", "Kliknij dostępny portal, aby użyć jego znacznika · Esc anuluje", "Nic",
                "Kliknij nazwę, aby ukryć lub pokazać typ. Z gwiazdką typ zachowuje miejsce, gdy nie wszystko się mieści.",
                "Z daleka małe budowle pojawiają się tylko tam, gdzie jest miejsce.", "Pokaż tylko tę grupę", "Pokaż wszystkie typy", "Kliknięcie: pokazuje lub ukrywa grupę", "Prawy przycisk lub strzałka: lista typów", "Niektóre typy grupy są ukryte.", "Ikona jest pośrodku punktów ({0})", "Nie zmieściły się tu:", "Prawy przycisk przybliża", "Portale: {0}"
            },
            ["Chinese"] = new[]
            {
                "铜", "锡", "银", "黑曜石", "铁", "大理石", "废料", "软组织", "焰金属",
                "石化巨魔", "墓穴", "洞穴", "矿井", "要塞", "坑洞", "魔阁哈拉", "隧道", "建筑", "村庄", "营地", "石阵", "水井", "挖掘场",
                "堡垒", "沉船", "符文", "神秘之地", "蛋", "巢穴",
                "硫磺", "树脓", "沥青",
                "首领",
                "刷怪点 灰矮人", "刷怪点 骷髅怪", "刷怪点 尸鬼", "刷怪点 焰灵", "刷怪点 灰烬亡灵", "刷怪点 厄妖", "刷怪点 浆块", "刷怪点 巨人战士",
                "基地",
                "标记 X(所有人)", "取消 X(所有人)", "对我隐藏", "恢复", "筛选", "地图筛选",
                "矿石", "地牢", "建筑", "采集", "首领", "刷怪点",
                "房屋", "塔楼", "废墟", "桥", "棚屋", "岩柱", "纪念地", "显示", "全部",
                "任务", "商人", "基地", "居民", "敌对", "中立", "无人", "玩家", "游戏图标", "任务标记",
                "可用", "成对", "重复", "多余", "（当前）", "（无标签）", "点击可用的传送门以使用其标签 · Esc 取消", "无",
                "点击名称可隐藏或显示该类型。带星标的类型在放不下时优先保留位置。",
                "远处时，小型建筑只在有空位的地方显示。", "只显示此组", "显示所有类型", "点击：显示或隐藏此组", "右键或箭头：类型列表", "此组中有隐藏的类型。", "图标位于这 {0} 个点的中间", "此处放不下：", "右键放大", "{0} 个传送门"
            }
        };

        /// <summary>
        /// Registers each language whose text count equals the key count and skips the rest with a
        /// logged error. For English, with 92 texts against 92 keys, it builds a dictionary running
        /// from vc_copper to Copper through vc_ui_tip_portals to {0} portals and passes it on. A
        /// list with 91 entries would be logged and left out, while the remaining languages still
        /// register. Nothing is returned, so the log is the only sign that a language was skipped.
        /// </summary>
        internal static void Registrar()
        {
            // Fetched once before the loop and shared by all languages, so every translation goes
            // into the same localization object that Jotunn hands out for this mod.
            CustomLocalization localizacao = LocalizationManager.Instance.GetLocalization();
            // Each language is handled on its own with no shared counters, so the order in which
            // the dictionary yields languages does not change the outcome.
            foreach (KeyValuePair<string, string[]> idioma in Textos)
            {
                // Guards the index loop below. With fewer texts than keys, idioma.Value[i] would
                // run past the end of the array; with more, the extra texts would go unused
                // without notice. Equal lengths are the only shape accepted.
                if (idioma.Value.Length != Chaves.Length)
                {
                    // The message names the language and both counts, for example German with 91
                    // texts against 92 keys, which shows where to look when a language stops
                    // appearing in game.
                    Plugin.Log.LogError(string.Format("Tradução {0}: {1} textos para {2} chaves; idioma ignorado.", idioma.Key, idioma.Value.Length, Chaves.Length));
                    // Skips only this language; the loop goes on, so one malformed list never
                    // blocks the others from registering.
                    continue;
                }

                // A fresh dictionary per language keeps one language's entries out of another.
                // Assignment through the indexer, rather than Add, means a duplicated key would
                // not throw; the last text seen for it would be kept.
                var traducao = new Dictionary<string, string>();
                // Pairs by index, with Chaves[i] receiving idioma.Value[i]. The read stays in
                // range because the check above has just shown both arrays to be the same length.
                for (int i = 0; i < Chaves.Length; i++)
                    traducao[Chaves[i]] = idioma.Value[i];

                // Hands the finished key-to-text map to Jotunn under the language name taken from
                // the table key, for example Portuguese_Brazilian.
                localizacao.AddTranslation(idioma.Key, traducao);
            }
        }
    }
}
