/*
 * Keeps the server's shared-map state for one world at a time: discovered points, per-account
 * marks, and a bitset of explored area. This state is loaded from files when a world appears and
 * saved on world save or shutdown. Client RPCs change the state and the server broadcasts the
 * changes. Atualizar, called repeatedly, batches exploration updates, checks destroyed objects
 * after a delay and runs a periodic sweep that removes points whose objects are gone. Points live
 * in a binary .vcmap file and marks in a separate text file matched to points by id, type and
 * position, so points must be loaded first. Every entry point does nothing until Iniciar sets
 * ativo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Cartografo;

internal static class Servidor
{
    /// <summary>
    /// One discovered point. Id is its key in Pontos and in the marks file, and Migrar can rewrite
    /// Tipo in place. Quem and Quando go into the .vcmap, while ComX is stored only in the marks
    /// file.
    /// </summary>
    private sealed class Ponto
    {
        internal int Id;
        internal string Tipo;
        internal Vector3 Pos;
        internal string Quem;
        /// <summary>
        /// UTC ticks taken when RPC_Achei created the point.
        /// </summary>
        internal long Quando;
        /// <summary>
        /// The X is shared by all accounts, unlike exclusions, which are kept per account in
        /// Excluidos.
        /// </summary>
        internal bool ComX;
    }

    internal static bool Ativo => ativo;

    /// <summary>
    /// Account name to the ids of the points that account excluded; ExcluidosDe creates the sets on
    /// demand, and they may stay empty after removals.
    /// </summary>
    private static readonly Dictionary<string, HashSet<int>> Excluidos = new();
    /// <summary>
    /// Sender peer id to the account name it gave in RPC_Ola; only names without TAB, CR or LF are
    /// stored.
    /// </summary>
    private static readonly Dictionary<long, string> Contas = new();
    private static readonly Dictionary<int, Ponto> Pontos = new();
    /// <summary>
    /// Exploration bitset: bit i lives in byte i &gt;&gt; 3 at position i &amp; 7. Its length is
    /// fixed; Ler rejects a file whose array length differs, and Zerar replaces it with a fresh
    /// zeroed array.
    /// </summary>
    private static byte[] explorado = new byte[524288];
    /// <summary>
    /// Next id handed out by RPC_Achei; it is stored in the .vcmap, so ids are not reused after a
    /// reload.
    /// </summary>
    private static int proximoId = 1;
    /// <summary>
    /// Bit indices newly set by RPC_Explorei since the last broadcast in Atualizar.
    /// </summary>
    private static readonly List<int> NovosExplorados = new();
    /// <summary>
    /// Slices changed by RPC_ParteDoMapa since the last broadcast; being a set, a slice touched
    /// several times is sent once.
    /// </summary>
    private static readonly HashSet<int> FatiasNovas = new();
    /// <summary>
    /// Destroyed watched objects as (time, position, prefab hash). Entries are enqueued with the
    /// current Time.time, so the head is always the oldest, which Atualizar relies on when it stops
    /// at the first entry that is too young.
    /// </summary>
    private static readonly Queue<(float, Vector3, int)> AConferir = new();
    /// <summary>
    /// Union of all watched prefab hashes, built lazily by AoDestruirZdo and cleared by Iniciar.
    /// </summary>
    private static readonly HashSet<int> Vigiados = new();
    /// <summary>
    /// Search buffers for Existe, cleared at the start of every call.
    /// </summary>
    private static readonly List<ZDO> Achados = new();
    private static readonly HashSet<ZoneSystem.SectorIndex> Visitados = new();

    private static string mundo;
    private static long idDoMundo;
    /// <summary>
    /// True when the .vcmap must be rewritten on the next Salvar; it stays true when a save fails,
    /// so the next save retries.
    /// </summary>
    private static bool sujo;
    /// <summary>
    /// Set by Iniciar and cleared by Encerrar; RPC handlers and Atualizar return at once while it
    /// is false.
    /// </summary>
    private static bool ativo;
    private static float proximoMapa;
    private static float proximaVarredura;
    /// <summary>
    /// Seconds a destroyed object waits in AConferir before the points near it are checked.
    /// </summary>
    private const float EsperaParaConferir = 10f;
    /// <summary>
    /// Seconds between full sweeps; Iniciar schedules the first one 60 seconds after start.
    /// </summary>
    private const float IntervaloDaVarredura = 600f;
    /// <summary>
    /// Minimum seconds between two broadcasts of exploration updates.
    /// </summary>
    private const float IntervaloDoMapa = 5f;
    /// <summary>
    /// A sweep that finds more missing points than this removes none of them.
    /// </summary>
    private const int MaximoPorVarredura = 10;

    // As marcas (X e quem excluiu) ficam num arquivo à parte do .vcmap. O arquivo tem um cabeçalho
    // com o id do mundo, uma linha "X<TAB>ponto" por ponto com X, e uma linha "E<TAB>conta<TAB>ponto"
    // por exclusão.
    private const string LinhaDoMundo = "mundo";
    private const string LinhaDoX = "X";
    private const string LinhaExcluido = "E";
    /// <summary>
    /// A mark matches a point only if both x and z differ from the stored values by at most this
    /// many units.
    /// </summary>
    private const float ToleranciaDaPosicao = 1f;
    /// <summary>
    /// Like sujo, but for the marks file; it is also set when a mark was read under an older type,
    /// so the file is rewritten with the current one.
    /// </summary>
    private static bool marcasSujas;
    /// <summary>
    /// True once the type migration has run, or was found unnecessary, for the loaded world; Zerar
    /// resets it.
    /// </summary>
    private static bool migrado;
    /// <summary>
    /// Set when a client said hello before migration could run, so that Migrar resends the points
    /// to every registered account afterwards.
    /// </summary>
    private static bool olaAntesDaMigracao;

    /// <summary>
    /// Derived from the .vcmap path: "Mundo.vcmap" becomes "Mundo.marcas.txt", since
    /// ChangeExtension replaces only the last extension.
    /// </summary>
    private static string ArquivoDeMarcas() => Path.ChangeExtension(Arquivo(mundo), ".marcas.txt");

    /// <summary>
    /// Clears the X on every point and drops all exclusions; the points themselves are untouched.
    /// </summary>
    private static void ZerarMarcas()
    {
        foreach (Ponto p in Pontos.Values)
        {
            p.ComX = false;
        }
        Excluidos.Clear();
        marcasSujas = false;
    }

    /// <summary>
    /// A missing file means no marks. On any read error, the bad file is copied aside and the .bak
    /// is tried. Marks recovered from the .bak set marcasSujas, so the main file is rewritten on
    /// the next save. If the .bak fails too, marks start empty.
    /// </summary>
    private static void CarregarMarcas()
    {
        string p = ArquivoDeMarcas();
        if (!File.Exists(p))
        {
            return;
        }
        try
        {
            LerMarcas(p);
        }
        catch (Exception e)
        {
            Guardar(p, "corrompido");
            Plugin.Log.LogError($"Não consegui ler {p} ({e.Message}); tentando o .bak. Os pontos não são afetados.");
            // LerMarcas may have applied some lines before throwing, so they are undone before the
            // .bak is read.
            ZerarMarcas();
            try
            {
                if (File.Exists(p + ".bak"))
                {
                    LerMarcas(p + ".bak");
                    marcasSujas = true;
                }
            }
            catch (Exception e2)
            {
                Plugin.Log.LogError($"O .bak das marcas também falhou ({e2.Message}); começando sem marcas.");
                ZerarMarcas();
            }
        }
    }

    /// <summary>
    /// Splits each line on TAB and dispatches on the first field. Any other first field, such as
    /// the "#" header or a blank line, is ignored. A malformed number or too few fields throws, and
    /// CarregarMarcas handles it. Marks whose point is missing or has moved are only counted, so a
    /// later rewrite leaves them out.
    /// </summary>
    private static void LerMarcas(string caminho)
    {
        int aplicadas = 0;
        int semPonto = 0;
        foreach (string linha in File.ReadAllLines(caminho))
        {
            string[] p = linha.Split('\t');
            if (p[0] == LinhaDoMundo)
            {
                // A header with another world id stops the read: the file is copied aside and no
                // line after the header is applied.
                if (long.Parse(p[1], CultureInfo.InvariantCulture) != idDoMundo)
                {
                    Guardar(caminho, $"outro-mundo-{p[1]}");
                    Plugin.Log.LogWarning($"{caminho} é de outro mundo com o mesmo nome; arquivo posto de lado, começando sem marcas");
                    return;
                }
                continue;
            }
            if (p[0] == LinhaDoX)
            {
                // X line layout: X, id, type, x, z, so the point fields start at index 1.
                Ponto ponto = Achar(p, 1);
                if (ponto != null)
                {
                    ponto.ComX = true;
                    aplicadas++;
                }
                else
                {
                    semPonto++;
                }
                continue;
            }
            if (p[0] == LinhaExcluido)
            {
                // E line layout: E, account, id, type, x, z, so the account is p[1] and the point
                // fields start at index 2.
                Ponto ponto = Achar(p, 2);
                if (ponto != null)
                {
                    ExcluidosDe(p[1]).Add(ponto.Id);
                    aplicadas++;
                }
                else
                {
                    semPonto++;
                }
            }
        }
        Plugin.Log.LogInfo($"Mundo {mundo}: {aplicadas} marcas carregadas, {semPonto} sem ponto correspondente");
    }

    // Acha o ponto pelo id, conferindo a posição e o tipo (ou um tipo que migra para ele).
    private static Ponto Achar(string[] partes, int inicio)
    {
        // Returns null when the id is unknown or the point is more than ToleranciaDaPosicao away
        // on x or z. For example, a stored x of 100.4 matches a point at 101.2 but not one at
        // 101.6. A different type is still accepted when a migration links the two types in either
        // direction.
        int id = int.Parse(partes[inicio], CultureInfo.InvariantCulture);
        string tipo = partes[inicio + 1];
        float x = float.Parse(partes[inicio + 2], CultureInfo.InvariantCulture);
        float z = float.Parse(partes[inicio + 3], CultureInfo.InvariantCulture);
        if (!Pontos.TryGetValue(id, out Ponto ponto) || Mathf.Abs(ponto.Pos.x - x) > ToleranciaDaPosicao || Mathf.Abs(ponto.Pos.z - z) > ToleranciaDaPosicao)
        {
            return null;
        }
        if (ponto.Tipo == tipo)
        {
            return ponto;
        }
        if (!Catalogo.Migra(tipo, ponto.Tipo) && !Catalogo.Migra(ponto.Tipo, tipo))
        {
            return null;
        }
        // O arquivo é de antes do ponto mudar de tipo; reescrever com os tipos de hoje.
        marcasSujas = true;
        return ponto;
    }

    /// <summary>
    /// Counts how many accounts excluded the point by scanning every account's set; Migrar uses the
    /// count for its log and to decide whether marks need rewriting.
    /// </summary>
    private static int ExclusoesDe(Ponto ponto)
    {
        int n = 0;
        foreach (HashSet<int> s in Excluidos.Values)
        {
            if (s.Contains(ponto.Id))
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Returns the account's set, creating and storing an empty one on first use, so callers can
    /// add to it directly.
    /// </summary>
    private static HashSet<int> ExcluidosDe(string conta)
    {
        if (!Excluidos.TryGetValue(conta, out HashSet<int> s))
        {
            s = new HashSet<int>();
            Excluidos[conta] = s;
        }
        return s;
    }

    // A posição vai junto do id para uma marca não se colar em outro ponto com o mesmo número.
    private static string Local(Ponto ponto) => string.Join("\t", ponto.Id.ToString(CultureInfo.InvariantCulture), ponto.Tipo, ponto.Pos.x.ToString("R", CultureInfo.InvariantCulture), ponto.Pos.z.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Rewrites the whole marks file from memory, and only when marcasSujas is set; exclusions
    /// whose point no longer exists are left out. The old file first gets its daily copy. The new
    /// content goes to a .tmp file that Trocar swaps in, and marcasSujas is cleared only after the
    /// swap succeeds.
    /// </summary>
    private static void SalvarMarcas()
    {
        if (!marcasSujas)
        {
            return;
        }
        try
        {
            // The "#" line is skipped on read; the world id line is what LerMarcas checks.
            List<string> linhas = new List<string>
            {
                $"# {LinhaDoX} nos pontos e pontos excluidos por conta. Os pontos em si ficam no .vcmap.",
                $"{LinhaDoMundo}\t{idDoMundo.ToString(CultureInfo.InvariantCulture)}"
            };
            foreach (Ponto ponto in Pontos.Values)
            {
                if (ponto.ComX)
                {
                    linhas.Add($"{LinhaDoX}\t{Local(ponto)}");
                }
            }
            foreach (KeyValuePair<string, HashSet<int>> par in Excluidos)
            {
                foreach (int id in par.Value)
                {
                    if (Pontos.TryGetValue(id, out Ponto ponto))
                    {
                        linhas.Add($"{LinhaExcluido}\t{par.Key}\t{Local(ponto)}");
                    }
                }
            }
            string arquivo = ArquivoDeMarcas();
            CopiaDoDia(arquivo);
            string tmp = arquivo + ".tmp";
            File.WriteAllLines(tmp, linhas);
            Trocar(tmp, arquivo);
            marcasSujas = false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Não consegui gravar as marcas do mundo {mundo}: {e.Message}");
        }
    }

    // Quando o ponto some, as marcas dele vão junto.
    private static void EsquecerMarcas(Ponto ponto)
    {
        // The flag itself needs no clearing, since the point is about to go; the file just has to
        // be rewritten without it.
        if (ponto.ComX)
        {
            marcasSujas = true;
        }
        // Every account's set is scanned, because any number of accounts may have excluded the
        // same point.
        foreach (HashSet<int> s in Excluidos.Values)
        {
            if (s.Remove(ponto.Id))
            {
                marcasSujas = true;
            }
        }
    }

    /// <summary>
    /// Sets or clears the shared X and tells every client. Unknown ids and requests that would not
    /// change the flag are ignored and not rebroadcast.
    /// </summary>
    internal static void RPC_MudarX(long remetente, ZPackage pacote)
    {
        if (!ativo)
        {
            return;
        }
        int id = pacote.ReadInt();
        bool com = pacote.ReadBool();
        if (Pontos.TryGetValue(id, out Ponto ponto) && ponto.ComX != com)
        {
            ponto.ComX = com;
            marcasSujas = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rede.RpcXMudou, Rede.Marca(id, com));
        }
    }

    /// <summary>
    /// Records one account's exclusion of a point. Nothing is broadcast; the account sees the
    /// exclusion through the flag sent by EnviarPontos.
    /// </summary>
    internal static void RPC_MudarExclusao(long remetente, ZPackage pacote)
    {
        if (!ativo)
        {
            return;
        }
        int id = pacote.ReadInt();
        bool excluido = pacote.ReadBool();
        // O nome da conta que manda é o que o servidor guarda quando ela entra; não confiar no que o cliente diria.
        if (!Contas.TryGetValue(remetente, out string conta) || !Pontos.ContainsKey(id))
        {
            return;
        }
        HashSet<int> s = ExcluidosDe(conta);
        // HashSet Add and Remove report whether the set changed, so repeating a request leaves
        // marcasSujas untouched.
        bool mudou = excluido ? s.Add(id) : s.Remove(id);
        if (mudou)
        {
            marcasSujas = true;
        }
    }

    // Se algum ponto ainda está num tipo que a migração troca.
    private static bool TemPontoAMigrar()
    {
        // True as soon as one point's type is the source side of any migration pair; the target
        // side is not checked.
        foreach (Ponto p in Pontos.Values)
        {
            foreach ((string de, string para) in Catalogo.Migracoes)
            {
                if (p.Tipo == de)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // O local da zona em que a posição está: o prefab do local e a posição dele.
    private static bool LocalDaZona(Vector3 pos, out string prefab, out Vector3 onde)
    {
        // Fails when the zone system is not up, the zone holds no location instance, or the
        // location has no prefab name. onde is the location's own position, not the point's.
        prefab = null;
        onde = Vector3.zero;
        ZoneSystem zs = ZoneSystem.instance;
        if (!zs || !zs.m_locationInstances.TryGetValue(ZoneSystem.GetZone(pos), out ZoneSystem.LocationInstance l) || l.m_location == null)
        {
            return false;
        }
        prefab = l.m_location.m_prefabName;
        onde = l.m_position;
        return !string.IsNullOrEmpty(prefab);
    }

    // A classe de um ponto para mandar ao cliente: pelo tipo e pelo local da zona, se houver.
    private static Classe ClasseDe(Ponto ponto)
    {
        // Unknown types get Classe.Nenhuma; otherwise the zone's location prefab, or null when
        // there is none, goes to Catalogo.ClasseDe.
        if (!Catalogo.PorId.TryGetValue(ponto.Tipo, out Tipo tipo))
        {
            return Classe.Nenhuma;
        }
        string local = LocalDaZona(ponto.Pos, out string prefab, out _) ? prefab : null;
        return Catalogo.ClasseDe(tipo, local);
    }

    /// <summary>
    /// Runs at most once per loaded world: it waits until the world and its location instances
    /// exist, and sets migrado before the loop so later calls return at once. A point changes type
    /// when its zone's location maps to a catalog type, the migration is allowed and the point lies
    /// within DistanciaDaMigracao of the location. The id is kept, so marks follow the point.
    /// </summary>
    private static void Migrar()
    {
        if (migrado || string.IsNullOrEmpty(mundo) || !ZoneSystem.instance || ZoneSystem.instance.m_locationInstances.Count == 0)
        {
            return;
        }
        migrado = true;
        // Quantos pontos havia de cada tipo da migração, para o balanço no log.
        Dictionary<string, int> antes = ContarTiposDaMigracao();
        Dictionary<string, int> contagem = new Dictionary<string, int>();
        HashSet<int> trocados = new HashSet<int>();
        int marcasX = 0;
        int migradosComMarcaDeExclusao = 0;
        foreach (Ponto ponto in Pontos.Values)
        {
            // A point is skipped unless all three lookups succeed: a location in its zone, a
            // catalog type for that prefab, and an allowed migration from the current type to it.
            if (!LocalDaZona(ponto.Pos, out string prefab, out Vector3 onde) || !Catalogo.PorLocal.TryGetValue(prefab, out Tipo novo) || !Catalogo.Migra(ponto.Tipo, novo.Id))
            {
                continue;
            }
            float distancia = Utils.DistanceXZ(ponto.Pos, onde);
            if (distancia > Catalogo.DistanciaDaMigracao)
            {
                // O ponto está longe do local que a zona diz: fica como está.
                Plugin.Log.LogWarning($"Migração: o ponto {ponto.Id} ({ponto.Tipo}) está a {distancia:0.0} m do {prefab}, longe demais; continua {ponto.Tipo}");
                continue;
            }
            string tipoAntigo = ponto.Tipo;
            ponto.Tipo = novo.Id;
            trocados.Add(ponto.Id);
            string passo = $"{tipoAntigo} → {novo.Id}";
            // Counts each "old → new" step for the summary; for example, two points moving from A
            // to B give the entry "A → B 2".
            contagem[passo] = contagem.TryGetValue(passo, out int n) ? n + 1 : 1;
            int excluidosPor = ExclusoesDe(ponto);
            if (ponto.ComX || excluidosPor > 0)
            {
                // The marks file stores each point's type, so marked points need it rewritten.
                marcasSujas = true;
            }
            marcasX += ponto.ComX ? 1 : 0;
            migradosComMarcaDeExclusao += excluidosPor;
            Plugin.Log.LogInfo($"Migração: ponto {ponto.Id} de {tipoAntigo} para {novo.Id} ({prefab} em {ponto.Pos.x:0}, {ponto.Pos.z:0})" + (ponto.ComX ? ", com X" : "") + (excluidosPor > 0 ? $", excluído por {excluidosPor} conta(s)" : ""));
        }
        if (trocados.Count == 0)
        {
            Plugin.Log.LogInfo($"Mundo {mundo}: migração de tipos da 1.3.0 conferida, nenhum ponto mudou de tipo");
            return;
        }
        // Types changed, so the .vcmap must be rewritten even if nothing else did.
        sujo = true;
        Dictionary<string, int> depois = ContarTiposDaMigracao();
        // No balanço só entram os tipos cuja contagem mudou.
        IEnumerable<string> trocas = antes.Where(par => depois[par.Key] != par.Value).Select(par => $"{par.Key} {par.Value} → {depois[par.Key]}");
        Plugin.Log.LogInfo($"Mundo {mundo}: a migração de tipos da 1.3.0 trocou {trocados.Count} pontos " + $"({string.Join(", ", contagem.Select(par => $"{par.Key} {par.Value}"))}). " + $"Pontos por tipo: {string.Join(", ", trocas)}. " + $"Marcas que acompanharam: {marcasX} X e {migradosComMarcaDeExclusao} exclusões.");
        AvisarVizinhos(trocados);
        // Quem entrou antes de os locais carregarem recebeu os pontos no tipo antigo; mandar de novo.
        if (olaAntesDaMigracao)
        {
            // Only registered accounts are resent the list; a sender whose name was rejected in
            // RPC_Ola is not in Contas.
            foreach (KeyValuePair<long, string> conta in Contas)
            {
                EnviarPontos(conta.Key, conta.Value);
            }
        }
    }

    // Quantos pontos de cada tipo da migração há. Os dois lados da troca começam com a contagem
    // zerada para aparecerem no balanço mesmo quando nada troca de um lado.
    private static Dictionary<string, int> ContarTiposDaMigracao()
    {
        // Example: with one pair A → B, three points of A and one of B, the count is A 3, B 1.
        // After two points migrate it is A 1, B 3, and Migrar prints "A 3 → 1, B 1 → 3".
        Dictionary<string, int> contagem = new Dictionary<string, int>();
        foreach ((string de, string para) in Catalogo.Migracoes)
        {
            contagem[de] = 0;
            contagem[para] = 0;
        }
        foreach (Ponto p in Pontos.Values)
        {
            if (contagem.TryGetValue(p.Tipo, out int n))
            {
                contagem[p.Tipo] = n + 1;
            }
        }
        return contagem;
    }

    // A migração pode deixar dois pontos do mesmo tipo perto um do outro; só avisa no log, não apaga.
    private static void AvisarVizinhos(HashSet<int> trocados)
    {
        // Compares each migrated point with every point of its type and warns when they are closer
        // than the type's Raio; points of types missing from the catalog are skipped.
        foreach (int id in trocados)
        {
            Ponto ponto = Pontos[id];
            if (!Catalogo.PorId.TryGetValue(ponto.Tipo, out Tipo tipo))
            {
                continue;
            }
            foreach (Ponto outro in Pontos.Values)
            {
                // A point that also migrated is skipped only when its id is lower. For migrated
                // ids 4 and 9, the warning is logged while visiting 4 and skipped while visiting
                // 9, so each such pair is logged once.
                if (outro.Id == ponto.Id || outro.Tipo != ponto.Tipo || trocados.Contains(outro.Id) && outro.Id < ponto.Id)
                {
                    continue;
                }
                float dist = Utils.DistanceXZ(outro.Pos, ponto.Pos);
                if (dist < tipo.Raio)
                {
                    Plugin.Log.LogWarning($"Migração: os pontos {ponto.Id} e {outro.Id} ({ponto.Tipo}) estão a {dist:0} m um do outro; ficam os dois");
                }
            }
        }
    }

    /// <summary>
    /// Resets the transient queues and caches, then loads the current world. WorldSaveStarted is
    /// unsubscribed before subscribing, so repeated calls do not save twice per event.
    /// </summary>
    internal static void Iniciar()
    {
        ativo = true;
        AConferir.Clear();
        NovosExplorados.Clear();
        FatiasNovas.Clear();
        Vigiados.Clear();
        Catalogo.EsquecerRestos();
        Portais.IniciarServidor();
        Carregar();
        ZDOMan.instance.m_onZDODestroyed += AoDestruirZdo;
        ZNet.WorldSaveStarted -= Salvar;
        ZNet.WorldSaveStarted += Salvar;
        proximaVarredura = Time.time + 60f;
    }

    internal static void Encerrar()
    {
        // Salvar returns early once ativo is false, so it must run before the flag is cleared.
        Salvar();
        ativo = false;
    }

    // Pontos e exploração são por mundo, em arquivos separados por nome.
    private const int VersaoDoArquivo = 2;

    /// <summary>
    /// Builds the .vcmap path for a world name inside the config folder, creating the folder first
    /// so callers can write there directly.
    /// </summary>
    private static string Arquivo(string nomeDoMundo)
    {
        string pasta = Path.Combine(BepInEx.Paths.ConfigPath, "SharedMapAndAutoDiscover");
        Directory.CreateDirectory(pasta);
        return Path.Combine(pasta, nomeDoMundo + ".vcmap");
    }

    private static void Carregar()
    {
        // Loads only when the world changes. The same name and uid mean the world is already
        // loaded, so the calls from RPC_Ola and RPC_Achei are cheap. A world with the same name
        // but another uid starts over, and its old files then fail the id check.
        World mundoAtual = ZNet.World;
        if (mundoAtual is null || string.IsNullOrEmpty(mundoAtual.m_name) || (mundoAtual.m_name == mundo && mundoAtual.m_uid == idDoMundo))
        {
            return;
        }
        mundo = mundoAtual.m_name;
        idDoMundo = mundoAtual.m_uid;
        // Order matters: state is cleared, points are read, marks are matched against those
        // points, and only then can migration see both.
        Zerar();
        LerPontos();
        CarregarMarcas();
        // Sem ponto num tipo antigo, a migração já conta como feita.
        migrado = !TemPontoAMigrar();
        Migrar();
    }

    /// <summary>
    /// Tries the main file, then the .bak left by Trocar on the previous save. Points recovered
    /// from the .bak set sujo, so the main file is rewritten. If both fail, the world starts empty
    /// and the bad files stay beside it under Guardar's suffixes.
    /// </summary>
    private static void LerPontos()
    {
        string arquivo = Arquivo(mundo);
        string reserva = arquivo + ".bak";
        if (!File.Exists(arquivo) && !File.Exists(reserva))
        {
            Plugin.Log.LogInfo($"Mundo {mundo}: começando sem pontos");
            return;
        }
        if (Tentar(arquivo))
        {
            return;
        }
        if (Tentar(reserva))
        {
            sujo = true;
            Plugin.Log.LogWarning($"Mundo {mundo}: pontos recuperados do .bak");
            return;
        }
        Plugin.Log.LogError($"Mundo {mundo}: nem {arquivo} nem o .bak serviram; começando sem pontos. Os arquivos ruins ficaram ao lado, com sufixo.");
    }

    /// <summary>
    /// True only when Ler accepted the file. A read exception copies the file aside as
    /// "corrompido". Any failure runs Zerar, which discards the points Ler had already added before
    /// it stopped.
    /// </summary>
    private static bool Tentar(string caminho)
    {
        if (!File.Exists(caminho))
        {
            return false;
        }
        try
        {
            if (Ler(caminho))
            {
                return true;
            }
        }
        catch (Exception e)
        {
            Guardar(caminho, "corrompido");
            Plugin.Log.LogError($"Não consegui ler {caminho}: {e.Message}");
        }
        Zerar();
        return false;
    }

    private static void Zerar()
    {
        Pontos.Clear();
        explorado = new byte[524288];
        proximoId = 1;
        sujo = false;
        migrado = false;
        olaAntesDaMigracao = false;
        ZerarMarcas();
    }

    /// <summary>
    /// Binary layout through ZPackage: int version, long world uid, int next id, int count, then
    /// for each point its id, type, position, author and ticks, and last a compressed package
    /// holding the exploration bytes. A wrong version or uid copies the file aside and returns
    /// false; a wrong exploration length throws.
    /// </summary>
    private static bool Ler(string caminho)
    {
        ZPackage pacote = new ZPackage(File.ReadAllBytes(caminho));
        int versao = pacote.ReadInt();
        long dono = pacote.ReadLong();
        if (versao != VersaoDoArquivo || dono != idDoMundo)
        {
            Guardar(caminho, $"outro-mundo-{dono}");
            Plugin.Log.LogWarning($"{caminho} não é deste mundo (id {dono}, versão {versao}); arquivo posto de lado");
            return false;
        }
        proximoId = pacote.ReadInt();
        int n = pacote.ReadInt();
        for (int i = 0; i < n; i++)
        {
            Ponto p = new Ponto
            {
                Id = pacote.ReadInt(),
                Tipo = pacote.ReadString(),
                Pos = pacote.ReadVector3(),
                Quem = pacote.ReadString(),
                Quando = pacote.ReadLong()
            };
            // Indexing instead of Add lets a repeated id overwrite the earlier entry rather than
            // throw.
            Pontos[p.Id] = p;
        }
        byte[] novo = pacote.ReadCompressedPackage().ReadByteArray();
        if (novo.Length != explorado.Length)
        {
            throw new InvalidDataException($"mapa explorado com {novo.Length} bytes em vez de {explorado.Length}");
        }
        explorado = novo;
        Plugin.Log.LogInfo($"Mundo {mundo}: {Pontos.Count} pontos carregados");
        return true;
    }

    /// <summary>
    /// Copies the file, leaving the original in place, to a name carrying the reason and a local
    /// timestamp, overwriting a copy with the same name; a failed copy is only logged.
    /// </summary>
    private static void Guardar(string caminho, string motivo)
    {
        string destino = $"{caminho}.{motivo}-{DateTime.Now:yyyyMMdd-HHmmss}";
        try
        {
            File.Copy(caminho, destino, overwrite: true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Não consegui copiar {caminho} ({e.Message})");
        }
    }

    /// <summary>
    /// Marks are saved whenever marcasSujas is set, even when the points are clean. The point file
    /// uses the layout Ler expects and goes through the same daily copy, .tmp write and swap as the
    /// marks. If anything throws, sujo stays true so the next save retries.
    /// </summary>
    internal static void Salvar()
    {
        if (!ativo || string.IsNullOrEmpty(mundo))
        {
            return;
        }
        SalvarMarcas();
        if (!sujo)
        {
            return;
        }
        try
        {
            ZPackage pacote = new ZPackage();
            pacote.Write(VersaoDoArquivo);
            pacote.Write(idDoMundo);
            pacote.Write(proximoId);
            pacote.Write(Pontos.Count);
            foreach (Ponto p in Pontos.Values)
            {
                pacote.Write(p.Id);
                pacote.Write(p.Tipo);
                pacote.Write(p.Pos);
                // Ler reads a string here, so a null author is written as an empty string.
                pacote.Write(p.Quem ?? "");
                pacote.Write(p.Quando);
            }
            pacote.WriteCompressed(Rede.Bytes(explorado));
            byte[] bytes = pacote.GetArray();
            string destino = Arquivo(mundo);
            CopiaDoDia(destino);
            string tmp = destino + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            Trocar(tmp, destino);
            sujo = false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Não consegui gravar os pontos do mundo {mundo}: {e.Message}");
        }
    }

    /// <summary>
    /// When the target exists, File.Replace swaps in the new file and keeps the previous one as
    /// .bak, which LerPontos and CarregarMarcas fall back on; otherwise the temporary file is just
    /// renamed.
    /// </summary>
    private static void Trocar(string temporario, string caminho)
    {
        if (File.Exists(caminho))
        {
            File.Replace(temporario, caminho, caminho + ".bak");
        }
        else
        {
            File.Move(temporario, caminho);
        }
    }

    // Uma cópia por dia (no máximo), numa pasta ao lado do arquivo, guardando as mais recentes.
    private const int CopiasGuardadas = 14;

    /// <summary>
    /// Before a file is overwritten, copies its current version into a "copias" folder beside it.
    /// This happens at most once per calendar day, since an existing copy for today stops it. Only
    /// the newest CopiasGuardadas copies are kept: with 16 dated copies the two oldest are deleted.
    /// Errors are logged and never stop the save.
    /// </summary>
    private static void CopiaDoDia(string caminho)
    {
        try
        {
            if (!File.Exists(caminho))
            {
                return;
            }
            string pasta = Path.Combine(Path.GetDirectoryName(caminho), "copias");
            Directory.CreateDirectory(pasta);
            string nome = Path.GetFileName(caminho);
            string destino = Path.Combine(pasta, $"{nome}.{DateTime.Now:yyyy-MM-dd}");
            if (File.Exists(destino))
            {
                return;
            }
            File.Copy(caminho, destino);
            // The pattern matches only the file name followed by a date, so other files in the
            // folder are left alone.
            string[] copias = Directory.GetFiles(pasta, nome + ".????-??-??");
            // O formato da data ordena certo em ordem alfabética.
            Array.Sort(copias, StringComparer.Ordinal);
            for (int i = 0; i < copias.Length - CopiasGuardadas; i++)
            {
                File.Delete(copias[i]);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Não consegui fazer a cópia do dia de {caminho}: {e.Message}");
        }
    }

    /// <summary>
    /// Retries the pending migration, then broadcasts new explored bits and changed slices no more
    /// often than every IntervaloDoMapa seconds. After that it checks destroyed objects whose wait
    /// is over and, when due, runs the sweep.
    /// </summary>
    internal static void Atualizar()
    {
        if (!ativo)
        {
            return;
        }
        Migrar();
        // O mapa explorado vai aos clientes em conjunto, não um ponto por vez.
        if (Time.time >= proximoMapa && (NovosExplorados.Count > 0 || FatiasNovas.Count > 0))
        {
            proximoMapa = Time.time + IntervaloDoMapa;
            // The index list goes out in chunks of IndicesPorMensagem; with 250 indices and a
            // chunk size of 100, messages start at 0, 100 and 200.
            for (int i = 0; i < NovosExplorados.Count; i += Exploracao.IndicesPorMensagem)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rede.RpcExplorado, Rede.Indices(NovosExplorados, i));
            }
            NovosExplorados.Clear();
            foreach (int indice in FatiasNovas)
            {
                // Changed slices go out whole, flagged as not initial and with a total of 0,
                // unlike the initial transfer in RPC_Ola.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rede.RpcFatia, Rede.Fatia(indice, false, 0, Exploracao.Recortar(explorado, indice)));
            }
            FatiasNovas.Clear();
        }
        // Os objetos destruídos só são conferidos depois de uma espera.
        while (AConferir.Count > 0 && Time.time - AConferir.Peek().Item1 >= EsperaParaConferir)
        {
            (float _, Vector3 pos, int prefab) = AConferir.Dequeue();
            // Only entries at least EsperaParaConferir seconds old reach here, because the loop
            // stops at the first younger one.
            ConferirPerto(pos, prefab);
        }
        if (Time.time >= proximaVarredura)
        {
            proximaVarredura = Time.time + IntervaloDaVarredura;
            Varrer();
        }
        Cores.AtualizarServidor();
        Portais.AtualizarServidor();
    }

    /// <summary>
    /// Handles a joining client: loads and migrates the world, registers the account name, and
    /// sends colors, points with that account's marks and portals. When the map is shared, it also
    /// sends every slice that has an explored bit.
    /// </summary>
    internal static void RPC_Ola(long remetente, ZPackage pacote)
    {
        if (!ativo)
        {
            return;
        }
        Carregar();
        Migrar();
        // Only the first early join sets the flag and logs; Migrar later resends points to every
        // registered account.
        if (!migrado && !olaAntesDaMigracao && !string.IsNullOrEmpty(mundo))
        {
            // Entrou antes de os locais carregarem: manda os pontos agora no tipo antigo; quando a
            // migração terminar, quem entrou volta a receber os pontos.
            olaAntesDaMigracao = true;
            Plugin.Log.LogWarning($"Mundo {mundo}: um jogador entrou antes de os locais do mundo carregarem. A migração de tipos da 1.3.0 fica para quando eles carregarem, e aí quem entrou recebe os pontos de novo.");
        }
        // O nome da conta vem depois do número da versão.
        pacote.ReadInt();
        string conta = pacote.ReadString();
        // O nome da conta vai para uma linha do arquivo de marcas, com os campos separados por TAB.
        if (conta.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0)
        {
            Contas[remetente] = conta;
        }
        else
        {
            Contas.Remove(remetente);
        }
        Cores.Enviar(remetente);
        EnviarPontos(remetente, conta);
        Portais.EnviarAoQueEntrou(remetente);
        if (!Plugin.MapaCompartilhado.Value)
        {
            return;
        }
        // Non-empty slices are collected first so every message can carry their total; a map with
        // nothing explored sends no slices.
        List<int> comExploracao = new List<int>();
        for (int indice = 0; indice < Exploracao.Fatias; indice++)
        {
            if (!Exploracao.FatiaVazia(explorado, indice))
            {
                comExploracao.Add(indice);
            }
        }
        foreach (int indice in comExploracao)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(remetente, Rede.RpcFatia, Rede.Fatia(indice, true, comExploracao.Count, Exploracao.Recortar(explorado, indice)));
        }
    }

    // A lista de pontos para a conta que entrou: cada ponto com o X e a exclusão daquela conta.
    private static void EnviarPontos(long destino, string conta)
    {
        // exclusoes stays null when the account never excluded anything, and every point is then
        // sent as not excluded.
        Excluidos.TryGetValue(conta, out HashSet<int> exclusoes);
        List<Ponto> lista = new List<Ponto>(Pontos.Values);
        int inicio = 0;
        // A do-while, so a world with no points still sends one message with a count of 0 and both
        // flags true. With a per-message limit of 100 and 250 points, messages carry 100, 100 and
        // 50 points; only the first has the first flag and only the last has the last flag.
        do
        {
            int quantos = Mathf.Min(Rede.PontosPorMensagem, lista.Count - inicio);
            ZPackage p = new ZPackage();
            p.Write(inicio == 0);
            p.Write(inicio + quantos >= lista.Count);
            p.Write(quantos);
            for (int i = inicio; i < inicio + quantos; i++)
            {
                p.Write(lista[i].Id);
                p.Write(lista[i].Tipo);
                p.Write(lista[i].Pos);
                p.Write(lista[i].ComX);
                p.Write(exclusoes != null && exclusoes.Contains(lista[i].Id));
                // A classe vem do mundo, não da conta: pelo tipo e pelo local da zona onde o ponto está.
                p.Write((byte)ClasseDe(lista[i]));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(destino, Rede.RpcTudo, p);
            inicio += quantos;
        } while (inicio < lista.Count);
    }

    /// <summary>
    /// Merges a client's slice into the bitset; a bad index or wrong length drops the message. Bits
    /// are only ever added: a received byte 1010 over a stored 0010 yields new bits 1000, the
    /// stored byte becomes 1010, and the slice is queued for broadcast. A slice that adds nothing
    /// is neither saved nor rebroadcast.
    /// </summary>
    internal static void RPC_ParteDoMapa(long remetente, ZPackage pacote)
    {
        if (!ativo || !Plugin.MapaCompartilhado.Value)
        {
            return;
        }
        int indice = pacote.ReadInt();
        // inicial and total are read only to reach the compressed data that follows them.
        bool inicial = pacote.ReadBool();
        int total = pacote.ReadInt();
        byte[] trecho = pacote.ReadCompressedPackage().ReadByteArray();
        if (indice < 0 || indice >= Exploracao.Fatias || trecho.Length != Exploracao.BytesPorFatia)
        {
            return;
        }
        int inicio = indice * Exploracao.BytesPorFatia;
        for (int i = 0; i < trecho.Length; i++)
        {
            byte novo = (byte)(trecho[i] & ~explorado[inicio + i]);
            if (novo != 0)
            {
                explorado[inicio + i] |= novo;
                FatiasNovas.Add(indice);
                sujo = true;
            }
        }
    }

    /// <summary>
    /// Adds a point reported by a client. The world is loaded and migrated first, so the duplicate
    /// check compares current types. Unknown and pseudo types are ignored, and a report of the same
    /// type within its Raio of an existing point is dropped.
    /// </summary>
    internal static void RPC_Achei(long remetente, ZPackage pacote)
    {
        if (!ativo)
        {
            return;
        }
        Carregar();
        Migrar();
        string tipo = pacote.ReadString();
        Vector3 pos = pacote.ReadVector3();
        if (!Catalogo.PorId.TryGetValue(tipo, out Tipo t) || t.Pseudo)
        {
            return;
        }
        foreach (Ponto p in Pontos.Values)
        {
            if (p.Tipo == tipo && Utils.DistanceXZ(p.Pos, pos) < t.Raio)
            {
                return; // o mesmo, visto de outro personagem ou enviado duas vezes
            }
        }
        // The author falls back from the sender's player name to the local player's name, then to
        // an empty string, when no peer is found.
        Ponto ponto = new Ponto { Id = proximoId++, Tipo = tipo, Pos = pos, Quem = ZNet.instance.GetPeer(remetente)?.m_playerName ?? Player.m_localPlayer?.GetPlayerName() ?? "", Quando = DateTime.UtcNow.Ticks };
        Pontos[ponto.Id] = ponto;
        sujo = true;
        ZPackage enviar = new ZPackage();
        enviar.Write(ponto.Id);
        enviar.Write(tipo);
        enviar.Write(pos);
        enviar.Write(remetente);
        enviar.Write((byte)ClasseDe(ponto));
        // Every client, the sender included, gets the new point with the sender id and the class
        // taken from its zone.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rede.RpcNovo, enviar);
    }

    /// <summary>
    /// Removes a point on request only when it has the Base type; any other id is ignored.
    /// </summary>
    internal static void RPC_Acabou(long remetente, ZPackage pacote)
    {
        if (!ativo)
        {
            return;
        }
        int id = pacote.ReadInt();
        if (Pontos.TryGetValue(id, out Ponto ponto) && ponto.Tipo == Catalogo.Base.Id)
        {
            Remover(id, "base sem cama ou sem conforto 4");
        }
    }

    /// <summary>
    /// Sets the reported explored bits and skips indices outside the bitset. Example: index 19 is
    /// byte 19 &gt;&gt; 3 = 2 with mask 1 &lt;&lt; 3 = 8. Only a bit that was clear is queued in
    /// NovosExplorados and marks the file dirty.
    /// </summary>
    internal static void RPC_Explorei(long remetente, ZPackage pacote)
    {
        if (!ativo || !Plugin.MapaCompartilhado.Value)
        {
            return;
        }
        foreach (int indice in Rede.LerIndices(pacote))
        {
            if (indice >= 0 && indice < explorado.Length * 8)
            {
                byte bit = (byte)(1 << (indice & 7));
                if ((explorado[indice >> 3] & bit) == 0)
                {
                    explorado[indice >> 3] |= bit;
                    NovosExplorados.Add(indice);
                    sujo = true;
                }
            }
        }
    }

    /// <summary>
    /// An unknown id does nothing. Otherwise the point and its marks are dropped, the files are
    /// flagged, and every client is told the id.
    /// </summary>
    private static void Remover(int id, string motivo)
    {
        if (!Pontos.TryGetValue(id, out Ponto ponto))
        {
            return;
        }
        Pontos.Remove(id);
        sujo = true;
        EsquecerMarcas(ponto);
        Plugin.Log.LogInfo($"Ponto {id} removido ({motivo}): {ponto.Tipo} em {ponto.Pos.x:0}, {ponto.Pos.z:0}");
        ZPackage p = new ZPackage();
        p.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rede.RpcSumiu, p);
    }

    /// <summary>
    /// Prefab hashes whose objects keep a point alive: bed hashes for the Base type and catalog
    /// remains for the others. null means the type is not watched, so Existe always reports true
    /// for it and the sweep skips it.
    /// </summary>
    private static HashSet<int> Hashes(Tipo tipo)
    {
        if (tipo == Catalogo.Base)
        {
            return Camas.Hashes.Count > 0 ? Camas.Hashes : null;
        }
        return Catalogo.Restos(tipo);
    }

    /// <summary>
    /// Called for every destroyed object. The watched set is built on the first event after Iniciar
    /// cleared it, and again on later events while it stays empty. Watched prefabs are queued with
    /// time and position for the delayed check, and portal prefabs are reported to Portais.
    /// </summary>
    private static void AoDestruirZdo(ZDO zdo)
    {
        if (!ativo)
        {
            return;
        }
        if (Vigiados.Count == 0)
        {
            foreach (Tipo tipo in Catalogo.PorId.Values)
            {
                HashSet<int> restos = Hashes(tipo);
                if (restos != null)
                {
                    Vigiados.UnionWith(restos);
                }
            }
        }
        int prefab = zdo.GetPrefab();
        if (Vigiados.Contains(prefab))
        {
            AConferir.Enqueue((Time.time, zdo.GetPosition(), prefab));
        }
        if (Game.instance != null && Game.instance.PortalPrefabHash.Contains(prefab))
        {
            Portais.Destruido();
        }
    }

    // Depois que um objeto vigiado some, o servidor confere os pontos perto dele; a varredura
    // periódica pega o que escapa.
    private static void ConferirPerto(Vector3 pos, int prefab)
    {
        // Only points whose type watches this prefab and that lie within the type's Raio plus 15
        // units of the object are candidates, and each is kept if Existe still finds a live
        // object. Ids are collected first because Remover changes Pontos, which cannot change
        // while being enumerated.
        List<int> perdidos = new List<int>();
        foreach (Ponto p in Pontos.Values)
        {
            if (!Catalogo.PorId.TryGetValue(p.Tipo, out Tipo t))
            {
                continue;
            }
            HashSet<int> hashes = Hashes(t);
            if (hashes is null || !hashes.Contains(prefab))
            {
                continue;
            }
            if (Utils.DistanceXZ(p.Pos, pos) > t.Raio + 15f || Existe(t, p.Pos))
            {
                continue;
            }
            perdidos.Add(p.Id);
        }
        perdidos.ForEach(id => Remover(id, "objeto destruído"));
    }

    /// <summary>
    /// Checks every point of a watched type for a live object nearby. With a limit of 10, ten
    /// missing points are all removed, while eleven leave every point in place.
    /// </summary>
    private static void Varrer()
    {
        List<int> perdidos = new List<int>();
        foreach (Ponto p in Pontos.Values)
        {
            if (!Catalogo.PorId.TryGetValue(p.Tipo, out Tipo t) || Hashes(t) is null)
            {
                continue;
            }
            if (!Existe(t, p.Pos))
            {
                perdidos.Add(p.Id);
            }
        }
        if (perdidos.Count > MaximoPorVarredura)
        {
            // Acima do limite, a varredura não remove nenhum ponto.
            Plugin.Log.LogError($"A varredura quis remover {perdidos.Count} pontos de uma vez (limite {MaximoPorVarredura}); nenhum foi removido.");
            return;
        }
        perdidos.ForEach(id => Remover(id, "varredura"));
    }

    /// <summary>
    /// Searches the 3×3 block of zones around the point's zone. It returns true at the first object
    /// whose prefab is watched, lies within Raio plus FolgaDosRestos horizontally and passes
    /// Catalogo.Vivo. Unwatched types always count as existing.
    /// </summary>
    private static bool Existe(Tipo tipo, Vector3 pos)
    {
        HashSet<int> restos = Hashes(tipo);
        if (restos is null)
        {
            return true;
        }
        float maximo = tipo.Raio + Catalogo.FolgaDosRestos;
        Vector2s zona = ZoneSystem.GetZone(pos);
        // The buffers are static and shared by every call, so they are cleared before the search.
        Achados.Clear();
        Visitados.Clear();
        for (int j = -1; j <= 1; j++)
        {
            for (int i = -1; i <= 1; i++)
            {
                ZDOMan.instance.FindObjects(new Vector2s(zona.x + i, zona.y + j), Achados, Visitados);
            }
        }
        foreach (ZDO zdo in Achados)
        {
            if (restos.Contains(zdo.GetPrefab()) && Utils.DistanceXZ(zdo.GetPosition(), pos) <= maximo && Catalogo.Vivo(tipo, zdo))
            {
                return true;
            }
        }
        return false;
    }
}
