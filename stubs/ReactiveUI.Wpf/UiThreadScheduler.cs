// Stand-in for ReactiveUI.WPF's main-thread scheduler: the package is not served.
// RxApp.MainThreadScheduler becomes this: work goes to the WPF application's dispatcher.
using System;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ReactiveUI.Wpf
{
    /// <summary>
    /// Schedules on the dispatcher of the current <see cref="Application"/>, or, before there is
    /// one, on the dispatcher of the calling thread. With neither (start-up on a plain thread) the
    /// work runs on the calling thread, as ReactiveUI does before its main thread is known.
    /// </summary>
    internal sealed class UiThreadScheduler : IScheduler
    {
        private readonly object _gate = new object();
        private DispatcherScheduler _scheduler;

        public DateTimeOffset Now => Target().Now;

        public IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
        {
            return Target().Schedule(state, action);
        }

        public IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            return Target().Schedule(state, dueTime, action);
        }

        public IDisposable Schedule<TState>(TState state, DateTimeOffset dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            return Target().Schedule(state, dueTime, action);
        }

        private IScheduler Target()
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher ?? Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher == null)
            {
                return CurrentThreadScheduler.Instance;
            }

            lock (_gate)
            {
                if (_scheduler == null || _scheduler.Dispatcher != dispatcher)
                {
                    _scheduler = new DispatcherScheduler(dispatcher);
                }

                return _scheduler;
            }
        }
    }
}
