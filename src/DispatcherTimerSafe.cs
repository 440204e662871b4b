/*
 * Wraps a WPF DispatcherTimer so the callback runs on the creating thread's dispatcher each
 * interval between Start and Stop.
 */
using System;
using System.Windows.Threading;

namespace VoidLauncher;

internal sealed class DispatcherTimerSafe
{
    private readonly DispatcherTimer _timer;

    public DispatcherTimerSafe(TimeSpan interval, Action tick)
    {
        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += (_, _) => tick();
    }

    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();
}
