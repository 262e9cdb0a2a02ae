// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init (platform services on the phone's main
// loop, system resources, renderers registered from ExportRenderer), the activity that loads the
// application (alerts and action sheets to the phone's prompts, a renderer for each element that
// one is exported for, back button and app links), and the renderer base. Nothing is laid out.
using Android.Content;
using Android.OS;
using Stubs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PhonePlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, PhoneSystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        private class PhoneSystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class PhonePlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !MainLoop.IsMainThread;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// Always light here, unlike Forms on Android, which follows the phone's dark or light
            /// setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

            /// <summary>
            /// The app's assemblies, as the package holds them.
            /// </summary>
            public Assembly[] GetAssemblies()
            {
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    try
                    {
                        AssemblyLoadContext.Default.LoadFromAssemblyName(AssemblyName.GetAssemblyName(file));
                    }
                    catch (Exception)
                    {
                        // Not a loadable assembly.
                    }
                }
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Medium => 17,
                NamedSize.Large => 22,
                _ => 14
            };

            public Color GetNamedColor(string name) => Color.Default;

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => MainLoop.Post(() =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }), null, interval, interval);
            }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

            /// <summary>
            /// Ticker creation throws, so Forms animations fail here, unlike Forms on Android,
            /// which supplies a working ticker.
            /// </summary>
            public Ticker CreateTicker() => throw new NotSupportedException("No animations on this phone");

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            /// <summary>
            /// Device.OpenUri throws here instead of handing the URI to an app on the phone as
            /// Forms on Android does.
            /// </summary>
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();

            public void QuitApplication() => throw new NotSupportedException();
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.View, IVisualElementRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TView Element { get; private set; }

        public TNativeView Control { get; private set; }

        public void SetElement(VisualElement element)
        {
            TView oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = (TView)element;
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void SetNativeControl(TNativeView control) => Control = control;
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Application _application;

        internal Application Application => _application;

        protected void LoadApplication(Application application)
        {
            _application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, async (page, alert) =>
            {
                string answer = await Screen.Ask("alert", $"{alert.Title}: {alert.Message}", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).ToArray());
                alert.SetResult(answer != null && answer == alert.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, async (page, sheet) =>
            {
                string answer = await Screen.Ask("sheet", sheet.Title, sheet.Buttons.Append(sheet.Cancel).Where(b => b != null).ToArray());
                sheet.SetResult(answer ?? sheet.Cancel);
            });
            // Renderers are attached once, over the tree MainPage has at load time; pages added
            // later get none, unlike Forms on Android, which makes renderers as pages appear.
            application.MainPage.IsPlatformEnabled = true;
            AttachRenderers(application.MainPage);
            application.SendStart();
        }

        /// <summary>
        /// A modal page on top is closed first; then the page may take the back button, else the
        /// activity finishes.
        /// </summary>
        public override void OnBackPressed()
        {
            if (_application.MainPage.Navigation.ModalStack.Count > 0)
            {
                _application.MainPage.Navigation.PopModalAsync();
            }
            else if (!_application.MainPage.SendBackButtonPressed())
            {
                base.OnBackPressed();
            }
        }

        protected internal override void OnNewIntent(Intent intent)
        {
            if (intent.Action == Intent.ActionView && intent.Data != null)
            {
                _application?.SendOnAppLinkRequestReceived(new Uri(intent.Data.ToString()));
            }
        }

        private void AttachRenderers(Element element)
        {
            Type rendererType = Registrar.Registered.GetHandlerType(element.GetType());
            if (rendererType != null && typeof(IVisualElementRenderer).IsAssignableFrom(rendererType))
            {
                ((IVisualElementRenderer)Activator.CreateInstance(rendererType, this)).SetElement((VisualElement)element);
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                AttachRenderers(child);
            }
        }
    }
}
