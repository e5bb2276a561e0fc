/*
 * Forwards a UI object's pointer events to one handler that is set at runtime. Each subclass
 * implements one event interface (down, up or click) and passes the event to Call, which does
 * nothing while no handler is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Shell {
/// Pointer events of an object, handed to the handler that Click sets.
public class MsgOnPointer : MonoBehaviour {
	Action<PointerEventData> _handler;

	/// <summary>
	/// Replaces any earlier handler; null stops the forwarding.
	/// </summary>
	public void SetHandler(Action<PointerEventData> handler) {
		_handler = handler;
	}

	protected void Call(PointerEventData eventData) {
		if (_handler != null)
			_handler(eventData);
	}
}

public class MsgOnPointerClick : MsgOnPointer, IPointerClickHandler {
	public void OnPointerClick(PointerEventData eventData) {
		Call(eventData);
	}
}

public class MsgOnPointerDown : MsgOnPointer, IPointerDownHandler {
	public void OnPointerDown(PointerEventData eventData) {
		Call(eventData);
	}
}

public class MsgOnPointerUp : MsgOnPointer, IPointerUpHandler {
	public void OnPointerUp(PointerEventData eventData) {
		Call(eventData);
	}
}

} // namespace Shell
