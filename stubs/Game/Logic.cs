// Stand-in for the game's own code (Game.Logic), which the shell loads from Cfg/cfg0.bin:
// each entry says what it got.
using Shell;
using UnityEngine;

namespace Game {
public static class Logic {
	static int s_ticks;

	public static void Start() {
		Debug.Log("Game.Logic.Start");
		Framework.OnLogicStart();
	}

	public static void Tick() {
		if (s_ticks++ % 300 == 0)
			Debug.Log("Game.Logic.Tick " + s_ticks);
	}

	public static void OnTouchBegin() {
		Debug.Log("Game.Logic.OnTouchBegin");
	}

	/// Handles every message but "quit", which it leaves to the shell.
	public static bool Native2Logic(Json json) {
		Debug.Log("Game.Logic.Native2Logic " + json.Dump());
		return json.GetStr("cmd", string.Empty) != "quit";
	}

	public static void Cmd(string str) {
		Debug.Log("Game.Logic.Cmd " + str);
	}
}

} // namespace Game
