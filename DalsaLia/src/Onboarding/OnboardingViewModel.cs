/*
 * Backs a three-slide onboarding screen. Position tracks the current slide. Any change to it
 * updates the Next button label, which reads " Suivant " before the last slide and "   Ok   " on
 * it. NextCommand moves forward one slide, or closes the modal onboarding page when already on the
 * last slide. SkipCommand closes the page from any slide.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace DalsaLia.Onboarding
{
    public class OnboardingViewModel : MvvmHelpers.BaseViewModel
    {
        public event EventHandler<bool> OnOnboardingFinished;

        public ICommand NextCommand { get; private set; }
        public ICommand SkipCommand { get; private set; }

        private string _nextButtonText;
        public string NextButtonText
        {
            get => _nextButtonText;
            set => SetProperty(ref _nextButtonText, value);
        }

        private ObservableCollection<OnboardingModel> _items;
        public ObservableCollection<OnboardingModel> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        private int _position;
        public int Position
        {
            get => _position;
            set
            {
                // SetProperty returns true only when the value actually changes, so setting the
                // same position again does not recompute the label.
                bool changed = SetProperty(ref _position, value);

                if (changed == true)
                {
                    UpdateNextButtonText();
                }
            }
        }

        public OnboardingViewModel()
        {
            NextButtonText = " Suivant ";
            // Items is filled before the commands are created, since the commands and the label
            // update read Items.Count.
            OnBoarding();
            LaunchNextCommand();
            LaunchSkipCommand();
        }

        private void OnBoarding()
        {
            Items = new ObservableCollection<OnboardingModel>
            {
                new OnboardingModel
                {
                    Title = "Bienvenue",
                    Content = "Le Guichet unique est une application officielle du canton de Drasavel. Il vous accueille et vous permet d'effectuer de multiples démarches administratives.",
                    ImageUrl = "logo_gu_white.png"
                },
                new OnboardingModel
                {
                    Title = "Pourquoi une application mobile ?",
                    Content = "L'application Guichet unique vous permet de vous connecter simplement et rapidement depuis votre mobile.",
                    ImageUrl = "logo_gu_white.png"
                },
                new OnboardingModel
                {
                    Title = "Commencer à utiliser l'application",
                    Content = "Pour utiliser l'application, vous devez disposer d'un contrat Guichet unique.",
                    ImageUrl = "logo_gu_white.png"
                }
            };
        }

        private void LaunchNextCommand()
        {
            NextCommand = new Command(() =>
            {
                // With three items the last position is 2. Next at 0 or 1 advances; at 2 it exits.
                if (LastPositionReached())
                {
                    ExitOnBoarding();
                }
                else
                {
                    MoveToNextPosition();
                }
            });
        }

        private void LaunchSkipCommand()
        {
            SkipCommand = new Command(() =>
            {
                ExitOnBoarding();
            });
        }

        private void ExitOnBoarding()
        {
            // Pops the top modal page from the current main page's navigation without awaiting it.
            Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private void MoveToNextPosition()
        {
            Position++;
        }

        private bool LastPositionReached()
        {
            return Position == Items.Count - 1;
        }

        private void UpdateNextButtonText()
        {
            if (LastPositionReached())
            {
                NextButtonText = "   Ok   ";
            }
            else
            {
                NextButtonText = " Suivant ";
            }
        }
    }
}
