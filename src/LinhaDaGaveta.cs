/*
 * Turns a drawer row's background to the highlight colour while the pointer is over it and back to
 * Normal when it leaves. Enter, exit and left-click events are forwarded to optional callbacks
 * supplied by whoever builds the row.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cartografo
{
    /// <summary>
    /// Pinta o fundo da linha quando o mouse a alcança.
    /// </summary>
    internal sealed class LinhaDaGaveta : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        internal Image Fundo;
        /// <summary>
        /// Exit restores this colour unconditionally, so it must be set to the row's resting
        /// colour; Fundo must be assigned before the first pointer event.
        /// </summary>
        internal Color Normal;
        internal Action AoEntrar;
        internal Action AoSair;
        internal Action AoClicar;

        public void OnPointerEnter(PointerEventData dados)
        {
            Fundo.color = Interface.ComDestaque;
            AoEntrar?.Invoke();
        }

        public void OnPointerExit(PointerEventData dados)
        {
            Fundo.color = Normal;
            AoSair?.Invoke();
        }

        public void OnPointerClick(PointerEventData dados)
        {
            // Right and middle clicks are ignored.
            if (dados.button == PointerEventData.InputButton.Left) AoClicar?.Invoke();
        }
    }
}
