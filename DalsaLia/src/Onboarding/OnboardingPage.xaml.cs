/*
 * Builds the compiled XAML page and binds its controls to a view model passed in by the caller.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalsaLia.Onboarding
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OnboardingPage : ContentPage
    {
        public OnboardingPage(OnboardingViewModel onboardingViewModel)
        {
            InitializeComponent();

            // Bindings declared in the XAML loaded above resolve against this injected view model.
            BindingContext = onboardingViewModel;
        }
    }
}
