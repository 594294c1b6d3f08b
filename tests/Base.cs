using System.IO;
using BepInEx.Logging;
using Exemplo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes
{
    /// <summary>
    /// O plug-in carrega uma vez por processo; cada teste que precisa de estado limpo começa um mundo novo.
    /// </summary>
    public abstract class Base : System.IDisposable
    {
        protected static readonly string Pasta = Path.Combine(Path.GetTempPath(), "cartografo-testes-" + System.Environment.ProcessId);
        protected Mundo mundo;
        /// <summary>O que o plug-in registrou ao carregar.</summary>
        protected static readonly string[] Carga;

        static Base()
        {
            Directory.CreateDirectory(Pasta);
            Mundo.CarregarPlugin(Pasta);
            Carga = ManualLogSource.Lines.ToArray();
        }

        protected Mundo Novo(string nome = null, long uid = 4242, bool vazio = false)
        {
            mundo?.Sair();
            ManualLogSource.Lines.Clear();
            mundo = Mundo.Novo(nome ?? GetType().Name, uid, vazio);
            return mundo;
        }

        public virtual void Dispose() => mundo?.Sair();
    }
}
