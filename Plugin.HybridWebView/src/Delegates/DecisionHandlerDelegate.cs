namespace Plugin.HybridWebView.Shared.Delegates
{
    /// <summary>
    /// Handed to OnNavigationStarted; setting Cancel stops the navigation.
    /// </summary>
    public class DecisionHandlerDelegate
    {
        public string Uri { get; set; }

        public bool Cancel { get; set; }
    }
}
