using System;

namespace EvtaTec.RxUiWpf.Services
{
    /// <summary>A request the view models make and the program answers with the handler it registers.</summary>
    public sealed class WindowRequest
    {
        private Action _handler;

        public void Register(Action handler) => _handler = handler;

        /// <summary>Runs the registered handler; without one the request does nothing.</summary>
        public void Handle() => _handler?.Invoke();
    }

    /// <summary>A request with an argument (a link or a recording's path).</summary>
    public sealed class WindowRequest<T>
    {
        private Action<T> _handler;

        public void Register(Action<T> handler) => _handler = handler;

        public void Handle(T value) => _handler?.Invoke(value);
    }

    /// <summary>The windows and actions view models ask for; the program registers the handlers at start.</summary>
    public static class WindowService
    {
        public static readonly WindowRequest OpenSettings = new WindowRequest();
        public static readonly WindowRequest OpenLicense = new WindowRequest();
        public static readonly WindowRequest OpenBug = new WindowRequest();
        public static readonly WindowRequest<string> OpenLink = new WindowRequest<string>();
        public static readonly WindowRequest<string> OpenRecording = new WindowRequest<string>();
        public static readonly WindowRequest<string> DeleteRecording = new WindowRequest<string>();
    }
}
