/*
 * Forwards pointer-enter events to the callback given to Bind. Before Bind, or after binding null,
 * hovering does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Albefen
{
    /// <summary>
    /// Passes the pointer straight to the menu that owns the button.
    /// </summary>
    internal sealed class ValleyButtonHover : MonoBehaviour, IPointerEnterHandler
    {
        private Action onEnter;

        /// <summary>
        /// A later call replaces the earlier callback.
        /// </summary>
        public void Bind(Action enter)
        {
            this.onEnter = enter;
        }

        public void OnPointerEnter(PointerEventData data)
        {
            this.onEnter?.Invoke();
        }
    }
}
