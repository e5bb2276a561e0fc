// Stand-in for the Unity engine (not Unity's code): UI components and pointer events, with
// only the members that the shell calls. Nothing is drawn.
using System.Linq;

namespace UnityEngine.UI {

public class Graphic : MonoBehaviour {
	public Color color = Color.white;
	public bool raycastTarget = true;
}

public class Image : Graphic {
	public Sprite sprite;
}

public class RawImage : Graphic {
	public Texture texture;
}

public class Text : Graphic {
	public string text = string.Empty;

	/// Twenty units a line.
	public float preferredHeight {
		get { return text.Split('\n').Length * 20f; }
	}
}

} // namespace UnityEngine.UI

namespace UnityEngine.EventSystems {

public class BaseEventData {
}

public class PointerEventData : BaseEventData {
}

public interface IEventSystemHandler {
}

public interface IPointerClickHandler : IEventSystemHandler {
	void OnPointerClick(PointerEventData eventData);
}

public interface IPointerDownHandler : IEventSystemHandler {
	void OnPointerDown(PointerEventData eventData);
}

public interface IPointerUpHandler : IEventSystemHandler {
	void OnPointerUp(PointerEventData eventData);
}

/// How the host presses, releases and clicks an object.
public static class ExecuteEvents {
	public delegate void EventFunction<T>(T handler, BaseEventData eventData);

	public static EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
	public static EventFunction<IPointerDownHandler> pointerDownHandler = (h, e) => h.OnPointerDown((PointerEventData)e);
	public static EventFunction<IPointerUpHandler> pointerUpHandler = (h, e) => h.OnPointerUp((PointerEventData)e);

	public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler {
		var lst = target.GetComponents<T>().ToList();
		foreach (var h in lst)
			functor(h, eventData);
		return lst.Count > 0;
	}
}

} // namespace UnityEngine.EventSystems
