/*
 * Plain data record grouping a bounding box, a collider array, a collider set and one float.
 */
using UnityEngine;

namespace Cartografo
{
    internal sealed class Geometria
    {
        internal Bounds Caixa;
        internal Collider[] Amostras;
        internal System.Collections.Generic.HashSet<Collider> Colisores;
        internal float Criada;
    }
}
