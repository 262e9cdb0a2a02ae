/*
 * Holds the title, text and image address of one onboarding item.
 */
namespace DalsaLia.Onboarding
{
    public class OnboardingModel
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string ImageUrl { get; set; }
    }
}
