using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;

namespace ServiceLib.Events;

/// <summary>A request or notice that any part may publish and any part may observe.</summary>
public class EventChannel<T>
{
    private readonly Signal<T> _signal = new();

    public void Publish(T value)
    {
        _signal.OnNext(value);
    }

    public IObservable<T> AsObservable()
    {
        return _signal;
    }
}

/// <summary>A channel that carries no value.</summary>
public class EventChannel : EventChannel<RxVoid>
{
    public void Publish()
    {
        Publish(RxVoid.Default);
    }
}
