// Stand-in: the phone's own machinery that the device stand-ins share. The main loop (one queue on
// the phone's main thread, behind Essentials' MainThread, Android's Looper and Xamarin.Forms), the
// screen (prompts printed with a tag and answered by the phone's user), and the phone's storage.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public static class MainLoop
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private static Thread _thread;

        public static bool IsMainThread => Thread.CurrentThread == _thread;

        public static void Post(Action action) => _queue.Add(action);

        /// <summary>
        /// Runs on the calling thread, which becomes the main thread, until Quit.
        /// </summary>
        public static void Run(Action first)
        {
            _thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
            Post(first);
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[crash] {e}");
                }
            }
        }

        public static void Quit() => _queue.CompleteAdding();

        private class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public static class Screen
    {
        private static readonly List<(string Text, TaskCompletionSource<string> Answer)> _prompts = new List<(string, TaskCompletionSource<string>)>();

        public static void Show(string tag, string text) => Console.WriteLine($"[{tag}] {text}");

        /// <summary>
        /// Shows a prompt and completes with the user's answer (null when cancelled).
        /// </summary>
        public static Task<string> Ask(string tag, string text, params string[] buttons)
        {
            string line = text + (buttons.Length > 0 ? " [" + string.Join("] [", buttons) + "]" : "");
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_prompts)
            {
                _prompts.Add(($"[{tag}] {line}", answer));
            }
            Show(tag, line);
            return answer.Task;
        }

        public static string Front
        {
            get
            {
                lock (_prompts)
                {
                    return _prompts.Count > 0 ? _prompts[_prompts.Count - 1].Text : null;
                }
            }
        }

        public static bool Answer(string text)
        {
            TaskCompletionSource<string> answer;
            lock (_prompts)
            {
                if (_prompts.Count == 0)
                {
                    return false;
                }
                answer = _prompts[_prompts.Count - 1].Answer;
                _prompts.RemoveAt(_prompts.Count - 1);
            }
            answer.SetResult(string.IsNullOrEmpty(text) ? null : text);
            return true;
        }
    }

    public static class PhoneData
    {
        /// <summary>
        /// The phone's storage (setting PHONE_DATA); a fresh folder is a first launch.
        /// </summary>
        public static string Folder(string sub = "")
        {
            string root = Environment.GetEnvironmentVariable("PHONE_DATA");
            string folder = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "dalsalia-phone") : root, sub);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
