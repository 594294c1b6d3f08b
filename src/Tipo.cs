namespace Cartografo
{
    /// <summary>
    /// Um tipo do catálogo: o que se marca no mapa, como se descobre e o que precisa seguir vivo.
    /// </summary>
    internal sealed class Tipo
    {
        internal readonly string Id;
        internal readonly string Rotulo;
        /// <summary>The item whose icon the type borrows; null loads the type's own PNG.</summary>
        internal readonly string ItemDoIcone;
        internal readonly Gatilho Gatilho;
        internal readonly float Raio;
        /// <summary>Prefab names that must stay in the world for the point to last, or null.</summary>
        internal readonly string[] Restos;
        internal readonly CondicaoDoResto Condicao;
        internal Grupo Grupo;
        /// <summary>The name in the filters and tips: the label unless the type sets its own.</summary>
        internal string NomeNoFiltro;
        internal Classe ClassePadrao;

        internal Tipo(string id, string rotulo, string item, Gatilho gatilho, float raio, string[] restos,
            CondicaoDoResto condicao)
        {
            Id = id;
            Rotulo = rotulo;
            ItemDoIcone = item;
            Gatilho = gatilho;
            Raio = raio;
            Restos = restos;
            Condicao = condicao;
            NomeNoFiltro = rotulo;
        }

        // Só os tipos com ClassePadrao têm habitantes.
        internal bool TemClasse => ClassePadrao != Classe.Nenhuma;

        // Sem item, sem gatilho e com raio 0: portal, comerciante e pinos de missão.
        internal bool Pseudo => ItemDoIcone == null && Gatilho == Gatilho.Nenhum && Raio == 0f;
    }

    /// <summary>
    /// Who lives in a place. Marcadores keeps the lower-case names in the "Hidden inhabitant classes"
    /// setting; rede.cs reads the value as a byte.
    /// </summary>
    internal enum Classe : byte
    {
        Nenhuma = 0,
        Inimigos,
        Neutros,
        Vazio,
        Sozinho,
    }

    /// <summary>How a type is discovered.</summary>
    internal enum Gatilho
    {
        Nenhum,
        Mira,
        Visao,
    }

    /// <summary>When a leftover still counts as present.</summary>
    internal enum CondicaoDoResto
    {
        Existir,
        NaoColhido,
        BauComItens,
    }

    /// <summary>The catalogue block a type was registered in.</summary>
    internal enum Grupo
    {
        Minerios,
        Masmorras,
        Estruturas,
        Coleta,
        Chefes,
        Spawns,
        Jogadores,
        DoJogo,
    }
}
