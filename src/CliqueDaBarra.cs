using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Cartografo
{
    /// <summary>
    /// Os cliques e a passagem do mouse sobre um grupo da barra.
    /// </summary>
    internal sealed class CliqueDaBarra : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        internal Action Esquerdo;
        internal Action Direito;
        internal Action Entrou;
        internal Action Saiu;

        public void OnPointerEnter(PointerEventData dados) => Entrou?.Invoke();

        public void OnPointerExit(PointerEventData dados) => Saiu?.Invoke();

        public void OnPointerClick(PointerEventData dados)
        {
            // The middle button does nothing.
            if (dados.button == PointerEventData.InputButton.Left) Esquerdo?.Invoke();
            else if (dados.button == PointerEventData.InputButton.Right) Direito?.Invoke();
        }
    }
}
