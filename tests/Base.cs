using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Exemplo;
using UnityEngine;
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

        /// <summary>O centro de um elemento na tela (as unidades do mundo são pixels).</summary>
        protected static Vector2 Centro(Transform t)
        {
            Vector3[] cantos = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(cantos);
            return (cantos[0] + cantos[2]) / 2f;
        }

        protected static void Apontar(Vector2 onde)
        {
            Input.mousePosition = onde;
            Engine.Frame();
        }

        protected static void Apontar(Transform t) => Apontar(Centro(t));

        protected static void Clicar(Vector2 onde, int botao = 0)
        {
            Apontar(onde);
            Input.SetMouseButton(botao, true);
            Engine.Frame();
            Input.SetMouseButton(botao, false);
            Engine.Frame();
        }

        protected static void Clicar(Transform t, int botao = 0) => Clicar(Centro(t), botao);

        /// <summary>As chamadas que saíram para o par, cada pacote numa cópia nova.</summary>
        protected static List<ZPackage> Saidas(long par, string metodo) =>
            ZRoutedRpc.instance.m_outbox.Where(c => c.target == par && c.method == metodo).Select(c => new ZPackage(c.package.GetArray())).ToList();
    }
}
