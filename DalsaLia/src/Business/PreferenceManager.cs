/*
 * Adds two cards to the change-password page of the web view by injecting jQuery. It takes the
 * grandparent of the login form inside the main content and appends one card whose button calls
 * deleteCredentialsStored() and another whose button calls showOnboarding(). Both functions must
 * exist in the page. Each call appends the cards again, and if the selector finds nothing the
 * append does nothing.
 */
using Plugin.HybridWebView.Shared;
using System.Threading.Tasks;

namespace DalsaLia.Business
{
    public class PreferenceManager
    {
        public PreferenceManager()
        {
        }

        public async Task OnChangePasswordPageLoaded(HybridWebViewControl webView)
        {
            // This is an interpolated verbatim string, so doubled quotes produce a single quote,
            // and any brace added to the script must be doubled to avoid being read as a
            // placeholder.
            await webView.InjectJavascriptAsync($@"
                var mainTag = $('main#main div.gu_service_content.gur div.wrapper form#LoginForm').parent().parent();

                var divClearCredentials = `
                <div class=""card_list wrapper"">
                    <div class=""grid-2-small-1 has-gutter-l"">
                        <div class=""card two-thirds"">             
                            <h2>Connexion Fingerprint / Face ID</h2>

                            <p>Supprimer les identifiants enregistrés dans l'application mobiles</p>

                            <button class=""gur_btn"" onclick=""deleteCredentialsStored();"">Supprimer les identifiants</button>
                        </div>
                    </div>
                </div>
                `;

                var divShowOnboarding = `
                <div class=""card_list wrapper"">
                    <div class=""grid-2-small-1 has-gutter-l"">
                        <div class=""card two-thirds"">             
                            <h2>Ecran de démarrage</h2>

                            <p>Voir ou revoir les instructions de démarrage de l'application</p>

                            <button class=""gur_btn"" onclick=""showOnboarding();"">Voir les instructions</button>
                        </div>
                    </div>
                </div>
                `;

                mainTag.append(divClearCredentials);    
                mainTag.append(divShowOnboarding);    
                ");
        }
    }
}
