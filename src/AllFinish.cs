using System;
using System.Threading;

namespace Shell {
/// Calls cbk once, when FinishOne has been called n times, from whichever thread.
public class AllFinish {
	int _left;
	Action _cbk;

	public AllFinish(int n, Action cbk) {
		_left = n;
		_cbk = cbk;
	}

	public void FinishOne() {
		if (Interlocked.Decrement(ref _left) == 0)
			_cbk();
	}
}

} // namespace Shell
