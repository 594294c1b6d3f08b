/*
 * After each frame's updates, and again when disabled, passes its GameObject to GavetaDePortais.
 */
using UnityEngine;

namespace Cartografo
{
    internal sealed class VigiaDaGaveta : MonoBehaviour
    {
        private void LateUpdate()
        {
            GavetaDePortais.AcompanharEntrada(gameObject);
        }

        private void OnDisable()
        {
            GavetaDePortais.AoEsconder(gameObject);
        }
    }
}
