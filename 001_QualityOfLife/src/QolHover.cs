/*
 * Forwards Unity pointer enter and exit events to two assignable callbacks. A callback left null
 * makes that event do nothing.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QualityOfLife
{
    // Pointer enter/exit callbacks.
    public class QolHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public System.Action OnEnter;
        public System.Action OnExit;

        public void OnPointerEnter(PointerEventData e) { if (OnEnter != null) OnEnter(); }
        public void OnPointerExit(PointerEventData e) { if (OnExit != null) OnExit(); }
    }
}
