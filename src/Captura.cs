using UnityEngine;

namespace Cartografo
{
    // Uma captura da tela para a medida de contraste da Visao, tirada no quadro seguinte ao pedido.
    internal static class Captura
    {
        private const float Intervalo = 0.5f;           // no máximo uma captura a cada meio segundo

        /// <summary>
        /// The last capture, at screen size, with row 0 at the bottom like screen coordinates
        /// (rows reversed when "Flip screen capture" is on). Ultima holds the same pixels, for
        /// saving as PNG.
        /// </summary>
        internal static Color32[] Pixels;
        internal static int Largura;
        internal static int Altura;
        internal static Texture2D Ultima;

        private static Camera pedida;                   // pedido pendente
        private static int quadroDoPedido;
        private static float proxima;

        internal static void Pedir(Camera camera)
        {
            if (pedida != null || Time.time < proxima)
            {
                return;
            }
            pedida = camera;
            quadroDoPedido = Time.frameCount;
            proxima = Time.time + Intervalo;
        }

        internal static void Atualizar()
        {
            // O pedido é atendido num quadro posterior, com a tela já desenhada.
            if (pedida == null || Time.frameCount == quadroDoPedido)
            {
                return;
            }
            pedida = null;
            int largura = Screen.width, altura = Screen.height;
            if (Ultima == null || Ultima.width != largura || Ultima.height != altura)
            {
                if (Ultima != null)
                {
                    Object.Destroy(Ultima);
                }
                Ultima = new Texture2D(largura, altura, TextureFormat.RGBA32, false);
            }
            Ultima.ReadPixels(new Rect(0f, 0f, largura, altura), 0, 0);
            Color32[] pixels = Ultima.GetPixels32();
            if (Plugin.CapturaInvertida.Value)
            {
                for (int y = 0; y < altura / 2; y++)
                {
                    for (int x = 0, a = y * largura, b = (altura - 1 - y) * largura; x < largura; x++)
                    {
                        (pixels[a + x], pixels[b + x]) = (pixels[b + x], pixels[a + x]);
                    }
                }
                Ultima.SetPixels32(pixels);
            }
            Pixels = pixels;
            Largura = largura;
            Altura = altura;
        }
    }
}
