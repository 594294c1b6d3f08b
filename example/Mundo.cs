using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Exemplo
{
    /// <summary>
    /// O papel do carregador e do jogo: monta um mundo pequeno como o jogo monta, com servidor local,
    /// jogador, mapa, locais, minério, spawner, cama com conforto e dois portais. Os testes usam o mesmo.
    /// </summary>
    public sealed class Mundo
    {
        private static GameObject plugin;
        private readonly List<GameObject> objetos = new List<GameObject>();

        public ZNet Rede;
        public ZNetScene Cena;
        public ZoneSystem Zonas;
        public ObjectDB Banco;
        public Minimap Mapa;
        public Player Jogador;
        public Camera Camera;
        public TextInput Janela;
        public Game Jogo;
        public PieceTable Menu;
        public GameObject Mesa;

        /// <summary>
        /// Como o BepInEx: um GameObject com o Plugin, uma vez por processo.
        /// </summary>
        public static void CarregarPlugin(string pastaDeConfiguracao)
        {
            if (plugin != null)
            {
                return;
            }
            Paths.ConfigPath = pastaDeConfiguracao;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            plugin = new GameObject("BepInEx_Manager");
            plugin.AddComponent<Cartografo.Plugin>();
        }

        /// <summary>
        /// Um mundo novo, como ao entrar numa partida: o anterior é desligado antes.
        /// </summary>
        public static Mundo Novo(string nome = "Exemplo", long uid = 4242, bool vazio = false)
        {
            Mundo mundo = new Mundo();
            ZNet.World = new World { m_name = nome, m_uid = uid };
            mundo.Rede = mundo.Criar<ZNet>("ZNet");
            mundo.Cena = mundo.Criar<ZNetScene>("ZNetScene");
            mundo.Zonas = mundo.Criar<ZoneSystem>("ZoneSystem");
            foreach (string prefab in new[] { "rock4_copper", "Spawner_GreydwarfNest", "bed", "fire_pit", "chair", "giant_ribs", "giant_brain" })
            {
                mundo.Prefab(prefab);
            }
            Piece portal = mundo.Prefab("portal_wood", typeof(TeleportWorld)).AddComponent<Piece>();
            portal.m_name = "$piece_portal";
            portal.m_icon = Icone();
            mundo.Prefab("bed").AddComponent<Bed>();

            // O banco de itens: a marreta e o seu menu de construção, com a mesa de cartografia.
            mundo.Menu = mundo.Criar<PieceTable>("_HammerPieceTable");
            mundo.Mesa = mundo.Prefab("piece_cartographytable");
            mundo.Menu.m_pieces.Add(mundo.Prefab("piece_workbench"));
            mundo.Menu.m_pieces.Add(mundo.Mesa);
            GameObject marreta = mundo.Prefab("Hammer", typeof(ItemDrop));
            marreta.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = mundo.Menu;
            GameObject cobre = mundo.Prefab("CopperOre", typeof(ItemDrop));
            cobre.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icone() };
            GameObject trofeu = mundo.Prefab("TrophyGreydwarf", typeof(ItemDrop));
            trofeu.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icone() };

            GameObject banco = new GameObject("ObjectDB");
            banco.SetActive(false);
            mundo.Banco = banco.AddComponent<ObjectDB>();
            mundo.Banco.m_items.AddRange(new[] { marreta, cobre, trofeu });
            mundo.objetos.Add(banco);
            // O jogo acorda o ObjectDB com os itens já no lugar.
            banco.SetActive(true);

            mundo.Mapa = mundo.Criar<Minimap>("Minimap");
            mundo.Janela = mundo.Criar<TextInput>("TextInput");
            mundo.Jogador = mundo.Criar<Player>("Player");
            Player.m_localPlayer = mundo.Jogador;
            mundo.Camera = mundo.Criar<Camera>("Main Camera");
            mundo.Olhar(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f));

            if (!vazio)
            {
                mundo.Local("Crypt2", new Vector3(0f, 0f, 300f), new Vector3(12f, 8f, 12f));
                mundo.Local("Vendor_BlackForest", new Vector3(-600f, 0f, 200f), new Vector3(6f, 4f, 6f));
                mundo.Local("StoneCircle", new Vector3(250f, 0f, 0f), new Vector3(10f, 4f, 10f));
                mundo.Objeto("rock4_copper", new Vector3(4f, 0f, 6f), new Vector3(3f, 2f, 3f));
                mundo.Objeto("Spawner_GreydwarfNest", new Vector3(-120f, 0f, 60f), new Vector3(3f, 3f, 3f));
                mundo.Cama(new Vector3(100f, 0f, -100f), 1);
                mundo.Portal(new Vector3(30f, 0f, 30f), "casa");
                mundo.Portal(new Vector3(-400f, 0f, 500f), "casa");
            }

            // O jogo começa: Game.Start roda no primeiro quadro, com tudo já no lugar.
            mundo.Jogo = mundo.Criar<Game>("_GameMain");
            Engine.Frame();
            return mundo;
        }

        private static Sprite Icone() => Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(16f, 16f));

        private T Criar<T>(string nome) where T : Component
        {
            GameObject objeto = new GameObject(nome);
            objetos.Add(objeto);
            return objeto.AddComponent<T>();
        }

        /// <summary>
        /// Um prefab: um molde inativo que a cena conhece pelo nome.
        /// </summary>
        public GameObject Prefab(string nome, params Type[] componentes)
        {
            GameObject prefab = Cena.GetPrefab(nome);
            if (prefab == null)
            {
                prefab = new GameObject(nome, componentes);
                prefab.SetActive(false);
                Cena.m_prefabs.Add(prefab);
                objetos.Add(prefab);
            }
            return prefab;
        }

        /// <summary>
        /// Um objeto da rede, com uma caixa de colisão do tamanho dado apoiada no chão.
        /// </summary>
        public GameObject Objeto(string prefab, Vector3 onde, Vector3 tamanho, params Type[] componentes)
        {
            GameObject objeto = new GameObject(prefab + "(Clone)");
            objeto.transform.position = onde;
            BoxCollider caixa = objeto.AddComponent<BoxCollider>();
            caixa.size = tamanho;
            caixa.center = new Vector3(0f, tamanho.y / 2f, 0f);
            objeto.AddComponent<ZNetView>();
            foreach (Type componente in componentes)
            {
                objeto.AddComponent(componente);
            }
            objetos.Add(objeto);
            return objeto;
        }

        public Location Local(string prefab, Vector3 onde, Vector3 tamanho)
        {
            GameObject objeto = new GameObject(prefab);
            objeto.transform.position = onde;
            BoxCollider caixa = new GameObject("Entrada").AddComponent<BoxCollider>();
            caixa.transform.SetParent(objeto.transform, false);
            caixa.size = tamanho;
            caixa.center = new Vector3(0f, tamanho.y / 2f, 0f);
            Location local = objeto.AddComponent<Location>();
            local.m_exteriorRadius = Mathf.Max(tamanho.x, tamanho.z);
            Zonas.RegisterLocation(prefab, onde);
            objetos.Add(objeto);
            return local;
        }

        /// <summary>
        /// Uma cama com a fogueira e tantas cadeiras de conforto em volta (abrigada, a cama dá 2 e a fogueira 1).
        /// </summary>
        public GameObject Cama(Vector3 onde, int conforto)
        {
            GameObject cama = Objeto("bed", onde, new Vector3(2f, 1f, 3f), typeof(Bed), typeof(Piece));
            Peca(Objeto("fire_pit", onde + new Vector3(3f, 0f, 0f), new Vector3(2f, 1f, 2f), typeof(Piece)), 1, Piece.ComfortGroup.Fire);
            if (conforto > 0)
            {
                Peca(Objeto("chair", onde + new Vector3(-3f, 0f, 0f), new Vector3(1f, 1f, 1f), typeof(Piece)), conforto, Piece.ComfortGroup.Chair);
            }
            return cama;
        }

        private static void Peca(GameObject objeto, int conforto, Piece.ComfortGroup grupo)
        {
            Piece peca = objeto.GetComponent<Piece>();
            peca.m_comfort = conforto;
            peca.m_comfortGroup = grupo;
        }

        public TeleportWorld Portal(Vector3 onde, string nome)
        {
            GameObject objeto = Objeto("portal_wood", onde, new Vector3(3f, 4f, 1f), typeof(TeleportWorld));
            TeleportWorld portal = objeto.GetComponent<TeleportWorld>();
            portal.m_nview.GetZDO().Set(ZDOVars.s_tag, nome);
            return portal;
        }

        /// <summary>
        /// O jogador vai até ali e a câmera olha para a direção dada, da altura dos olhos.
        /// </summary>
        public void Olhar(Vector3 onde, Vector3 direcao)
        {
            Jogador.transform.position = onde;
            Camera.transform.position = onde + new Vector3(0f, 1.8f, 0f);
            Camera.transform.rotation = Quaternion.LookRotation(direcao);
        }

        public void Quadros(float segundos, float passo = 0.05f)
        {
            for (float t = 0f; t < segundos; t += passo)
            {
                Engine.Frame(passo);
            }
        }

        /// <summary>
        /// Sai do mundo como o jogo sai: salva e desliga a rede, e os objetos do mundo somem.
        /// </summary>
        public void Sair()
        {
            Rede.Shutdown();
            foreach (GameObject objeto in objetos)
            {
                UnityEngine.Object.Destroy(objeto);
            }
            objetos.Clear();
        }
    }
}
