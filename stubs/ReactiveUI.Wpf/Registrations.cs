// Stand-in for ReactiveUI.WPF's Registrations: the package is not served.
// Registers the WPF runtime services ReactiveUI needs: activation of FrameworkElements (WhenActivated),
// observation of dependency properties (WhenAnyValue, two-way Bind), the bool/Visibility binding
// converter, and RxApp.MainThreadScheduler on the WPF dispatcher.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Splat;

namespace ReactiveUI.Wpf
{
    /// <summary>
    /// ReactiveUI's hook for a platform's services. ReactiveUI itself looks for this class
    /// (<c>ReactiveUI.Wpf.Registrations</c> in the assembly <c>ReactiveUI.Wpf</c>) when it first
    /// initialises its resolver; the program calls <see cref="Initialize"/> at start as well, so the
    /// services are there whatever touched ReactiveUI first.
    /// </summary>
    public class Registrations : IWantsToRegisterStuff
    {
        /// <summary>
        /// Registers the WPF services into <see cref="Locator.CurrentMutable"/> (each once) and puts
        /// <see cref="RxApp.MainThreadScheduler"/> on the WPF dispatcher. Call it at program start,
        /// and again after replacing Splat's resolver.
        /// </summary>
        public static void Initialize()
        {
            // Reading RxApp first lets ReactiveUI initialise the resolver with its own services
            // (and, through the class above, with these) before they are checked below.
            _ = RxApp.MainThreadScheduler;
            IMutableDependencyResolver resolver = Locator.CurrentMutable;
            IReadonlyDependencyResolver current = Locator.Current;
            new Registrations().Register((factory, serviceType) =>
            {
                object service = factory();
                bool present = current.GetServices(serviceType).Any(s => s != null && s.GetType() == service.GetType());
                if (!present)
                {
                    resolver.Register(() => service, serviceType);
                }
            });
        }

        /// <inheritdoc />
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            if (registerFunction == null)
            {
                throw new ArgumentNullException(nameof(registerFunction));
            }

            // A process without WPF (the Linux test runs) reaches ReactiveUI too, which then calls
            // this; there are no WPF views to serve, and the WPF types below could not even load.
            if (Type.GetType("System.Windows.FrameworkElement, PresentationFramework", throwOnError: false) == null)
            {
                return;
            }

            RegisterWpfServices(registerFunction);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWpfServices(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new FrameworkElementActivationFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyPropertyObservation(), typeof(ICreatesObservableForProperty));
            registerFunction(() => new BooleanToVisibilityTypeConverter(), typeof(IBindingTypeConverter));

            // Unit-test runners keep the scheduler ReactiveUI gives them.
            if (!ModeDetector.InUnitTestRunner())
            {
                RxApp.MainThreadScheduler = new UiThreadScheduler();
            }
        }
    }
}
