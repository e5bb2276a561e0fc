using System.IO;

namespace Shell {
/// The Sdk of a platform with no native layer: the version info is a file in the streaming
/// folder, and the native side's answer to "unityOK" is queued on the main thread.
public class Sdk {
	public static Sdk Create() {
		return new Sdk();
	}

	public Json GetVersionInfo() {
		var json = new Json();
		json.Init(File.ReadAllText(FileMgr.GetStreamingPath() + "/version.txt"));
		return json;
	}

	public bool HasCmd(string cmd) {
		return false;
	}

	public string Logic2Native(string str) {
		var json = new Json();
		json.Init(str);
		if (json.GetStr("cmd", string.Empty) == "unityOK")
			ThreadMB.RunOnMainThread(Framework.s_framework.NativeOk);
		return string.Empty;
	}

	public bool Native2Logic(Json json) {
		return false;
	}
}

} // namespace Shell
