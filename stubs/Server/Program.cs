// Stand-in for the game's content and servers: "content INSTALL SERVER PORT" writes both
// folders; "serve SERVER PORT" serves the server folder on 127.0.0.1 until stopped.
using System;
using System.Threading;

namespace Server {
public static class Program {
	public static int Main(string[] args) {
		if (args.Length == 4 && args[0] == "content") {
			Content.Make(args[1], args[2], int.Parse(args[3]));
			Console.WriteLine("content written to " + args[1] + " and " + args[2]);
			return 0;
		}
		if (args.Length == 3 && args[0] == "serve") {
			Servers.Serve(args[1], int.Parse(args[2]));
			Console.WriteLine("serving " + args[1] + " on http://127.0.0.1:" + args[2]);
			Thread.Sleep(Timeout.Infinite);
		}
		Console.WriteLine("usage: Server content INSTALL SERVER PORT | Server serve SERVER PORT");
		return 1;
	}
}

} // namespace Server
