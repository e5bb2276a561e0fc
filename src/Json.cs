using System;
using LitJson;

namespace Shell {
/// A JSON object over LitJson: version info, server answers, configs, native messages.
public class Json {
	protected JsonData _data = new JsonData();

	public void Init(string str) {
		_data = JsonMapper.ToObject(str);
	}

	public string Dump() {
		return _data.ToJson();
	}

	JsonData Get(string key) {
		if (_data.IsObject && _data.ContainsKey(key) && _data[key] != null)
			return _data[key];
		return null;
	}

	public string GetStr(string key, string def) {
		var v = Get(key);
		if (v == null)
			return def;
		return v.IsString ? (string)v : v.ToJson();
	}

	public int GetInt(string key, int def) {
		var v = Get(key);
		if (v == null)
			return def;
		if (v.IsInt)
			return (int)v;
		int r;
		return int.TryParse(GetStr(key, string.Empty), out r) ? r : def;
	}

	public void SetStr(string key, string val) {
		_data[key] = val;
	}

	public void SetInt(string key, int val) {
		_data[key] = val;
	}
}

/// One config node of Framework.s_xmls, read the way Json reads.
public class JsonNodeRead : Json {
	public JsonNodeRead(JsonData data) {
		_data = data;
	}
}

} // namespace Shell
