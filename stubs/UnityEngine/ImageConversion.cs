// Stand-in for Unity's ImageConversion: real PNG files (RGBA 8-bit out; 8-bit grey/RGB/RGBA non-interlaced in);
// only what Cartografo calls.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Assinatura = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] tabela;

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, linha = w * 4 + 1;
            byte[] cru = new byte[linha * h];
            for (int y = 0; y < h; y++)
            {
                // PNG rows go top to bottom; texture row 0 is the bottom.
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.px[(h - 1 - y) * w + x];
                    int i = y * linha + 1 + x * 4;
                    cru[i] = c.r; cru[i + 1] = c.g; cru[i + 2] = c.b; cru[i + 3] = c.a;
                }
            }
            MemoryStream comprimido = new MemoryStream();
            using (ZLibStream z = new ZLibStream(comprimido, CompressionLevel.Optimal, true)) z.Write(cru, 0, cru.Length);
            MemoryStream png = new MemoryStream();
            png.Write(Assinatura, 0, 8);
            byte[] cabecalho = new byte[13];
            Escrever(cabecalho, 0, (uint)w);
            Escrever(cabecalho, 4, (uint)h);
            cabecalho[8] = 8;   // bits per channel
            cabecalho[9] = 6;   // RGBA
            Bloco(png, "IHDR", cabecalho);
            Bloco(png, "IDAT", comprimido.ToArray());
            Bloco(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        // Reads the size of any PNG, and the pixels of an 8-bit, non-interlaced grey, RGB, grey+alpha or RGBA one.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored and the pixels stay readable, whereas Unity drops the CPU
            // copy when it is true. JPEG data fails this signature check, although Unity also
            // loads JPEG.
            if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(Assinatura)) return false;
            int w = 0, h = 0, bits = 0, cor = 0, entrelacado = 0;
            MemoryStream idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int n = (int)Ler(data, p);
                string tipo = Encoding.ASCII.GetString(data, p + 4, 4);
                if (tipo == "IHDR")
                {
                    w = (int)Ler(data, p + 8);
                    h = (int)Ler(data, p + 12);
                    bits = data[p + 16];
                    cor = data[p + 17];
                    entrelacado = data[p + 20];
                }
                else if (tipo == "IDAT") idat.Write(data, p + 8, n);
                else if (tipo == "IEND") break;
                p += 12 + n;
            }
            if (w <= 0 || h <= 0) return false;
            tex.Dimensionar(w, h);
            int canais = cor switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            // A 16-bit, interlaced or palette PNG still returns true here with only the new size,
            // and its pixels are not decoded from the file, whereas Unity decodes them.
            if (bits != 8 || entrelacado != 0 || canais == 0) return true;   // size only
            idat.Position = 0;
            MemoryStream saida = new MemoryStream();
            using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(saida);
            byte[] cru = saida.ToArray();
            int linha = w * canais;
            byte[] atual = new byte[linha], anterior = new byte[linha];
            for (int y = 0; y < h; y++)
            {
                int inicio = y * (linha + 1);
                byte filtro = cru[inicio];
                for (int i = 0; i < linha; i++)
                {
                    int a = i >= canais ? atual[i - canais] : 0, b = anterior[i], c = i >= canais ? anterior[i - canais] : 0;
                    int previsto = filtro switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    atual[i] = (byte)(cru[inicio + 1 + i] + previsto);
                }
                for (int x = 0; x < w; x++)
                {
                    int i = x * canais;
                    tex.px[(h - 1 - y) * w + x] = canais switch
                    {
                        1 => new Color32(atual[i], atual[i], atual[i], 255),
                        2 => new Color32(atual[i], atual[i], atual[i], atual[i + 1]),
                        3 => new Color32(atual[i], atual[i + 1], atual[i + 2], 255),
                        _ => new Color32(atual[i], atual[i + 1], atual[i + 2], atual[i + 3]),
                    };
                }
                (atual, anterior) = (anterior, atual);
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static uint Ler(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

        private static void Escrever(byte[] d, int i, uint v)
        {
            d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v;
        }

        // Length, type, data, then the CRC-32 of type and data.
        private static void Bloco(Stream s, string tipo, byte[] dados)
        {
            byte[] corpo = new byte[8 + dados.Length + 4];
            Escrever(corpo, 0, (uint)dados.Length);
            Encoding.ASCII.GetBytes(tipo, 0, 4, corpo, 4);
            Buffer.BlockCopy(dados, 0, corpo, 8, dados.Length);
            Escrever(corpo, 8 + dados.Length, Crc(corpo, 4, 4 + dados.Length));
            s.Write(corpo, 0, corpo.Length);
        }

        private static uint Crc(byte[] d, int de, int quantos)
        {
            if (tabela == null)
            {
                tabela = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    tabela[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = de; i < de + quantos; i++) crc = tabela[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
