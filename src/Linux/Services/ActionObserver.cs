using System;

namespace TERMinator.Linux.Services;

/// <summary>
/// Lightweight IObserver backed by a delegate, for subscribing to a push-based stream.
/// </summary>
internal sealed class ActionObserver<T> : IObserver<T> {
	private readonly Action<T> _onNext;
	public ActionObserver(Action<T> onNext) => _onNext = onNext;
	public void OnNext(T value) => _onNext(value);
	/// <summary>
	/// Errors and completion are ignored, so only OnNext values reach the delegate and the stream
	/// ends silently.
	/// </summary>
	public void OnError(Exception error) {
	}
	public void OnCompleted() {
	}
}
