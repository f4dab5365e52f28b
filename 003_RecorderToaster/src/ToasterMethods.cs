/*
 * Shows Windows toast notifications when a recording starts and finishes, and sends button clicks
 * on them back into the app. Each button stores an "action" argument, plus a "path" for play and
 * delete. The handler registered by Initialize reads these and calls the matching callback
 * supplied by the caller.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;

namespace Recorder.Toaster
{
    public static class ToasterMethods
    {
        public static void ShowStartOfRecordingToast(string applicationType)
        {
            // The "OK" button has no arguments; if its click reaches the handler, the missing
            // "action" key is caught there and nothing runs.
            new ToastContentBuilder()
                .AddButton(new ToastButton()
                    .SetContent("OK"))
                .AddButton(new ToastButton()
                    .SetContent("Stop recording")
                    .AddArgument("action", "stop")
                    .SetBackgroundActivation())
                .AddText($"{applicationType} recording started")
                .Show(toast =>
                {
                    // The start toast expires 30 seconds after it is shown. The end toast sets no
                    // expiration.
                    toast.ExpirationTime = DateTime.Now.AddSeconds(30.0);
                });
        }

        public static void ShowEndOfRecordingToast(string applicationType, string recPath)
        {
            // Both buttons carry recPath, so the handler gets the file to play or delete without
            // keeping any state of its own.
            new ToastContentBuilder()
                .AddButton(new ToastButton()
                    .SetContent("Play")
                    .AddArgument("action", "play")
                    .AddArgument("path", recPath)
                    .SetBackgroundActivation())
                .AddButton(new ToastButton()
                    .SetContent("Delete recording")
                    .AddArgument("action", "delete")
                    .AddArgument("path", recPath)
                    .SetBackgroundActivation())
                .AddText($"{applicationType} recording finished")
                .Show();
        }

        // The stop handler takes no path, because recording can be stopped before a file path exists.
        // Handlers are passed in when the app starts so the activation listener can be set up.
        public static void Initialize(Action stopFunc, Action<string> deleteFunc, Action<string> playFunc)
        {
            // Each call adds another subscription, so two calls would run every callback twice per
            // click.
            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                ToastArguments args = ToastArguments.Parse(toastArgs.Argument);

                try
                {
                    if (args["action"] == "stop")
                        stopFunc();

                    else if (args["action"] == "play")
                    {
                        string path = args["path"];
                        playFunc(path);
                    }

                    else if (args["action"] == "delete")
                    {
                        string path = args["path"];
                        deleteFunc(path);
                    }
                }

                catch (KeyNotFoundException) { }
            };
        }
    }
}
