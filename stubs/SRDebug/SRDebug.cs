// Stand-in for the SRDebugger in-game debug console (a Unity plug-in): a plain no-op.
public static class SRDebug {
	public static void Init() {
		UnityEngine.Debug.Log("SRDebug stand-in: no console");
	}
} // class SRDebug
