using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Shell {
/// A request with params: a GET with a query (root server), or a form POST (stats server).
public class Http {
	internal static HttpClient s_client = new HttpClient();
	string _url;
	bool _get;
	List<KeyValuePair<string, string>> _lstParam = new List<KeyValuePair<string, string>>();

	public static Http Create(string url, bool get = true) {
		var http = new Http();
		http._url = url;
		http._get = get;
		return http;
	}

	public Http Param(string name, object value) {
		_lstParam.Add(new KeyValuePair<string, string>(name, "" + value));
		return this;
	}

	/// cbk(success, text) on the main thread; cbk may be null.
	public void Do(Action<bool, string> cbk) {
		ThreadMB.RunAsync(() => {
			var success = false;
			string text;
			try {
				var form = new FormUrlEncodedContent(_lstParam);
				var resp = _get ? s_client.GetAsync(_url + "?" + form.ReadAsStringAsync().Result).Result : s_client.PostAsync(_url, form).Result;
				text = resp.Content.ReadAsStringAsync().Result;
				success = resp.IsSuccessStatusCode;
			}
			catch (Exception e) {
				text = e.Message;
			}
			if (cbk != null)
				ThreadMB.RunOnMainThread(() => cbk(success, text));
		});
	}
}

} // namespace Shell
