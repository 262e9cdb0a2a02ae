// Stand-in: plays the phone. It runs the main loop on its main thread, starts the app's launcher
// activity as Android does, then takes the user's typed actions from standard input, one a line:
// tap, type, press, answer, sms, link, back, screen, shot, quit.
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.Phone;
using Android.Webkit;
using WebView = Android.Webkit.WebView;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Stubs.Phone
{
    public static class Program
    {
        private static FormsAppCompatActivity _activity;

        public static void Main()
        {
            MainLoop.Run(() =>
            {
                Type launcher = typeof(DalsaLia.Droid.MainActivity).Assembly.GetTypes()
                    .First(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                _activity = (FormsAppCompatActivity)Activator.CreateInstance(launcher);
                // This stub calls only OnCreate, whereas Android follows OnCreate with OnStart and
                // OnResume before the activity is shown.
                _activity.OnCreate(null);
                new Thread(ReadActions) { IsBackground = true }.Start();
            });
            Chromium.Close();
        }

        private static void ReadActions()
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(' ', 2);
                MainLoop.Post(() => Act(words[0], words.Length > 1 ? words[1] : ""));
            }
            MainLoop.Quit();
        }

        private static void Act(string action, string argument)
        {
            string[] field = argument.Split(' ', 2);
            switch (action)
            {
                case "tap":
                    WebView.Shown?.Tap(argument);
                    break;
                case "type":
                    WebView.Shown?.Type(field[0], field.Length > 1 ? field[1] : "");
                    break;
                case "press":
                    Press(argument);
                    break;
                case "answer":
                    if (!Screen.Answer(argument))
                    {
                        Console.WriteLine("[phone] nothing to answer");
                    }
                    break;
                case "sms":
                    SmsRetrieverClient.Receive(argument);
                    break;
                case "link":
                    _activity.OnNewIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse(argument)));
                    break;
                case "back":
                    _activity.OnBackPressed();
                    break;
                case "screen":
                    Page page = FrontPage();
                    bool spinner = Descendants(page).OfType<ActivityIndicator>().Any(indicator => indicator.IsRunning && Shown(indicator));
                    string buttons = string.Join(", ", Descendants(page).OfType<Button>().Where(Shown).Select(button => button.Text?.Trim()));
                    Screen.Show("screen", $"{page.GetType().Name} | buttons: {buttons} | spinner: {(spinner ? "shown" : "hidden")} | web view: {WebView.Shown?.Url} | prompt: {Screen.Front ?? "none"}");
                    break;
                case "shot":
                    WebView.Shown?.Shot(argument);
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine($"[phone] unknown action: {action}");
                    break;
            }
        }

        private static Page FrontPage() => _activity.Application.MainPage.Navigation.ModalStack.LastOrDefault() ?? _activity.Application.MainPage;

        private static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

        private static bool Shown(Element element) => element == null || !(element is VisualElement visual) || (visual.IsVisible && Shown(element.Parent));

        private static void Press(string text)
        {
            Button button = Descendants(FrontPage()).OfType<Button>().FirstOrDefault(b => Shown(b) && b.Text?.Trim() == text);
            if (button == null)
            {
                Console.WriteLine($"[phone] no button \"{text}\" on the screen");
                return;
            }
            ((IButtonController)button).SendClicked();
        }
    }
}
