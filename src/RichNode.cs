using UnityEngine.UI;

namespace Shell {
public static class RichNode {
	/// Shows the string on the Text, whose rich-text tags Unity reads, and returns it.
	public static string SetText(Text t, string str) {
		t.text = str;
		return str;
	}
}

} // namespace Shell
