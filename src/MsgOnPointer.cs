using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Shell {
/// Pointer events of an object, handed to the handler that Click sets.
public class MsgOnPointerClick : MonoBehaviour, IPointerClickHandler {
	Action<PointerEventData> _handler;

	public void SetHandler(Action<PointerEventData> handler) {
		_handler = handler;
	}

	public void OnPointerClick(PointerEventData eventData) {
		if (_handler != null)
			_handler(eventData);
	}
}

public class MsgOnPointerDown : MonoBehaviour, IPointerDownHandler {
	Action<PointerEventData> _handler;

	public void SetHandler(Action<PointerEventData> handler) {
		_handler = handler;
	}

	public void OnPointerDown(PointerEventData eventData) {
		if (_handler != null)
			_handler(eventData);
	}
}

public class MsgOnPointerUp : MonoBehaviour, IPointerUpHandler {
	Action<PointerEventData> _handler;

	public void SetHandler(Action<PointerEventData> handler) {
		_handler = handler;
	}

	public void OnPointerUp(PointerEventData eventData) {
		if (_handler != null)
			_handler(eventData);
	}
}

} // namespace Shell
