// Stand-in for ReactiveUI.WPF's activation of FrameworkElements: the package is not served.
// Tells ReactiveUI's WhenActivated when a WPF view is active: from Loaded until Unloaded
// (or, for a Window, until Closed).
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI.Wpf
{
    internal sealed class FrameworkElementActivationFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view)
        {
            return typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;
        }

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement element)
            {
                return Observable.Return(false);
            }

            return Observable.Create<bool>(observer =>
            {
                RoutedEventHandler loaded = (sender, e) => observer.OnNext(true);
                RoutedEventHandler unloaded = (sender, e) => observer.OnNext(false);
                EventHandler closed = (sender, e) => observer.OnNext(false);
                var window = element as Window;

                element.Loaded += loaded;
                element.Unloaded += unloaded;
                if (window != null)
                {
                    window.Closed += closed;
                }

                // A view subscribed after it was loaded is active at once.
                if (element.IsLoaded)
                {
                    observer.OnNext(true);
                }

                return Disposable.Create(() =>
                {
                    element.Loaded -= loaded;
                    element.Unloaded -= unloaded;
                    if (window != null)
                    {
                        window.Closed -= closed;
                    }
                });
            }).DistinctUntilChanged();
        }
    }
}
