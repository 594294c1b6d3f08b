using System.Collections.Generic;
using UnityEngine;

namespace Cartografo
{
    // Se o jogador vê um lugar de fato: na frente da câmera, no centro da tela, com alguma parte à vista, e quanto ele se
    // destaca do que há em volta.
    internal static class Visao
    {
        private const int MaximoDeAmostras = 16;        // partes testadas por lugar, espalhadas pela lista de colisores

        /// <summary>
        /// Contrast is the distance between the mean colours inside and around the place, 0 to 100
        /// (black against white is 100). From ContrasteAlto up the high-contrast size applies,
        /// below ContrasteBaixo the low-contrast one, in between the normal one.
        /// </summary>
        private const float ContrasteAlto = 35f;
        private const float ContrasteBaixo = 10f;

        internal static int UltimasVistas;              // partes vistas no último Testar
        internal static int UltimasAmostras;            // partes testadas no último Testar

        internal static Geometria DeLocal(Location local) => DeRaiz(local.transform);

        internal static Geometria DeRaiz(Transform raiz) => Montar(new List<Collider>(raiz.GetComponentsInChildren<Collider>()));

        internal static Geometria DePecas(List<Piece> pecas)
        {
            List<Collider> colisores = new List<Collider>();
            foreach (Piece peca in pecas)
            {
                if (peca != null)
                {
                    colisores.AddRange(peca.GetComponentsInChildren<Collider>());
                }
            }
            return Montar(colisores);
        }

        // A caixa cobre todos os colisores; as amostras são até MaximoDeAmostras deles, a intervalos iguais na lista.
        private static Geometria Montar(List<Collider> colisores)
        {
            Geometria forma = new Geometria { Colisores = new HashSet<Collider>(colisores), Criada = Time.time };
            int n = colisores.Count, amostras = Mathf.Min(n, MaximoDeAmostras);
            forma.Amostras = new Collider[amostras];
            for (int i = 0; i < amostras; i++)
            {
                forma.Amostras[i] = colisores[i * n / amostras];
            }
            for (int i = 0; i < n; i++)
            {
                if (i == 0)
                {
                    forma.Caixa = colisores[0].bounds;
                }
                else
                {
                    forma.Caixa.Encapsulate(colisores[i].bounds);
                }
            }
            return forma;
        }

        /// <summary>
        /// The box on screen spans the corners of Caixa in front of the camera (corners behind it
        /// are left out). The place passes when that box's centre lies in the central area and at
        /// least one sampled part is in view: its centre is in front of the camera and on screen,
        /// and the line from the camera to it hits nothing first, or hits one of the place's own
        /// colliders.
        /// </summary>
        internal static bool Testar(Geometria forma, Camera camera, List<Vector3> pontosVistos, out Rect caixa, out float tela)
        {
            pontosVistos.Clear();
            caixa = new Rect(0f, 0f, 0f, 0f);
            tela = 0f;
            UltimasVistas = 0;
            UltimasAmostras = forma.Amostras.Length;

            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            Vector3 c = forma.Caixa.center, e = forma.Caixa.extents;
            for (int i = 0; i < 8; i++)
            {
                Vector3 canto = new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z));
                Vector3 p = camera.WorldToScreenPoint(canto);
                if (p.z <= 0f)
                {
                    continue;
                }
                xMin = Mathf.Min(xMin, p.x);
                yMin = Mathf.Min(yMin, p.y);
                xMax = Mathf.Max(xMax, p.x);
                yMax = Mathf.Max(yMax, p.y);
            }
            if (xMax < xMin)
            {
                return false;                           // todo atrás da câmera
            }
            caixa = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            tela = caixa.height / Screen.height;

            // A área central tem CentroDaTela por cento da largura e da altura, no meio da tela.
            float fracao = Plugin.CentroDaTela.Value / 100f;
            Rect centro = new Rect(Screen.width * (1f - fracao) / 2f, Screen.height * (1f - fracao) / 2f, Screen.width * fracao, Screen.height * fracao);
            if (!centro.Contains(caixa.center))
            {
                return false;
            }

            Vector3 olho = camera.transform.position;
            foreach (Collider parte in forma.Amostras)
            {
                if (parte == null)
                {
                    continue;                           // peça destruída desde que a forma foi feita
                }
                Vector3 meio = parte.bounds.center;
                Vector3 p = camera.WorldToScreenPoint(meio);
                if (p.z <= 0f || p.x < 0f || p.y < 0f || p.x >= Screen.width || p.y >= Screen.height)
                {
                    continue;
                }
                if (Physics.Linecast(olho, meio, out RaycastHit batida) && !forma.Colisores.Contains(batida.collider))
                {
                    continue;                           // outra coisa na frente
                }
                pontosVistos.Add(p);
            }
            UltimasVistas = pontosVistos.Count;
            return UltimasVistas > 0;
        }

        /// <summary>
        /// Compares the last capture's mean colour in 5 × 5 pixel squares around the seen points
        /// (kept inside the box) with the mean colour of a ring just outside the box, a quarter of
        /// the box's smaller side wide (at least 4 pixels). Returns -1 with no capture or nothing
        /// to compare.
        /// </summary>
        internal static float Contraste(Camera camera, Rect caixa, List<Vector3> pontosVistos)
        {
            if (Captura.Pixels == null)
            {
                return -1f;
            }
            Vector3 dentro = Vector3.zero, fora = Vector3.zero;
            int nDentro = 0, nFora = 0;
            foreach (Vector3 p in pontosVistos)
            {
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        if (caixa.Contains(new Vector2(p.x + dx, p.y + dy)))
                        {
                            Somar(p.x + dx, p.y + dy, ref dentro, ref nDentro);
                        }
                    }
                }
            }
            // O anel em quatro faixas que não se sobrepõem: esquerda e direita na altura toda, embaixo e em cima.
            float m = Mathf.Max(4f, Mathf.Min(caixa.width, caixa.height) / 4f);
            float alto = caixa.height + 2f * m;
            Somar(new Rect(caixa.xMin - m, caixa.yMin - m, m, alto), ref fora, ref nFora);
            Somar(new Rect(caixa.xMax, caixa.yMin - m, m, alto), ref fora, ref nFora);
            Somar(new Rect(caixa.xMin, caixa.yMin - m, caixa.width, m), ref fora, ref nFora);
            Somar(new Rect(caixa.xMin, caixa.yMax, caixa.width, m), ref fora, ref nFora);
            if (nDentro == 0 || nFora == 0)
            {
                return -1f;
            }
            return Mathf.Min(100f, Vector3.Distance(dentro / nDentro, fora / nFora) / (255f * 1.7320508f) * 100f);
        }

        // O tamanho mínimo na tela, em fração da altura, para o contraste dado.
        internal static float Limite(float contraste)
        {
            if (contraste >= ContrasteAlto)
            {
                return Plugin.TamanhoContrasteAlto.Value / 100f;
            }
            if (contraste >= 0f && contraste < ContrasteBaixo)
            {
                return Plugin.TamanhoContrasteBaixo.Value / 100f;
            }
            return Plugin.TamanhoContrasteNormal.Value / 100f;
        }

        // Uma grade de 12 × 12 pontos sobre a faixa.
        private static void Somar(Rect faixa, ref Vector3 soma, ref int n)
        {
            for (int i = 0; i < 12; i++)
            {
                for (int j = 0; j < 12; j++)
                {
                    Somar(faixa.xMin + (i + 0.5f) * faixa.width / 12f, faixa.yMin + (j + 0.5f) * faixa.height / 12f, ref soma, ref n);
                }
            }
        }

        // Um pixel da captura no ponto da tela dado; fora da captura não conta.
        private static void Somar(float x, float y, ref Vector3 soma, ref int n)
        {
            if (x < 0f || y < 0f)
            {
                return;
            }
            int cx = (int)(x * Captura.Largura / Screen.width), cy = (int)(y * Captura.Altura / Screen.height);
            if (cx >= Captura.Largura || cy >= Captura.Altura)
            {
                return;
            }
            Color32 cor = Captura.Pixels[cy * Captura.Largura + cx];
            soma += new Vector3(cor.r, cor.g, cor.b);
            n++;
        }
    }
}
