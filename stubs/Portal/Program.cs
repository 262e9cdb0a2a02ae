// Stand-in for the portal server: serves www., test. and integration.portal.example alike over
// https on the setting PORTAL (a self-signed certificate made at start). Users come from the
// command line as user:password; a right password "sends" a fresh four-digit code by SMS
// (printed here) and the right code logs the user in.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var users = args.Select(arg => arg.Split(':', 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
var sessions = new Dictionary<string, Session>();
string address = Environment.GetEnvironmentVariable("PORTAL") is string setting && setting != "" ? setting : "127.0.0.1:8443";

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPEndPoint.Parse(address), listen => listen.UseHttps(Certificate())));
var app = builder.Build();

Session SessionOf(HttpContext context)
{
    lock (sessions)
    {
        string id = context.Request.Cookies["portal_session"];
        if (id == null || !sessions.ContainsKey(id))
        {
            id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            sessions[id] = new Session();
            context.Response.Cookies.Append("portal_session", id, new CookieOptions { Secure = true, HttpOnly = true });
        }
        return sessions[id];
    }
}

IResult Page(HttpContext context, string title, string body) => Results.Content($@"<!DOCTYPE html>
<html lang=""fr"">
<head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width""><title>{title}</title><script src=""/js/jquery.js""></script></head>
<body>
<p id=""host"">{context.Request.Host.Host}</p>
<h1>{title}</h1>
{body}
</body>
</html>", "text/html; charset=utf-8");

IResult LoginPage(HttpContext context, string error = "") => Page(context, "Connexion", $@"{error}
<form id=""LoginForm"" method=""post"" action="""">
<input id=""isiwebuserid"" name=""userid"" placeholder=""Identifiant"">
<input id=""isiwebpasswd"" name=""password"" type=""password"" placeholder=""Mot de passe"">
<button type=""submit"">Se connecter</button>
</form>");

IResult CodePage(HttpContext context, string error = "") => Page(context, "Code SMS", $@"{error}
<p>Saisissez le code reçu par SMS.</p>
<form id=""LoginForm"" method=""post"" action="""">
<input id=""mtanresponse"" name=""mtanresponse"" inputmode=""numeric"">
<button type=""submit"">Valider</button>
</form>");

IResult Attachment(string name, string type, byte[] data) =>
    Results.File(data, type, name);

app.MapGet("/js/jquery.js", () => Results.File("/usr/share/javascript/jquery/jquery.min.js", "text/javascript"));

app.MapGet("/", (HttpContext context) =>
{
    string query = context.Request.QueryString.Value;
    if (query == "?logout")
    {
        SessionOf(context).User = null;
    }
    return query == "?login" || query == "?logout" ? LoginPage(context) : Results.Redirect("/public/");
});

app.MapPost("/", (HttpContext context) =>
{
    var form = context.Request.Form;
    Session session = SessionOf(context);
    if (form.ContainsKey("mtanresponse"))
    {
        if (session.PendingUser == null || form["mtanresponse"] != session.Code)
        {
            return CodePage(context, @"<p class=""error"">Code incorrect.</p>");
        }
        session.User = session.PendingUser;
        session.PendingUser = null;
        Console.WriteLine($"Connecté : {session.User}");
        return Results.Redirect("/private/Prestations.aspx");
    }
    string user = form["userid"];
    if (user == null || !users.TryGetValue(user, out string password) || password != form["password"])
    {
        return LoginPage(context, @"<p class=""error"">Identifiant ou mot de passe incorrect.</p>");
    }
    session.PendingUser = user;
    session.Code = RandomNumberGenerator.GetInt32(10000).ToString("D4");
    Console.WriteLine($"SMS à {user} : Votre code de connexion est {session.Code}");
    return CodePage(context);
});

app.MapGet("/public/", (HttpContext context) =>
{
    string payment = context.Request.Host.Host.StartsWith("www.") ? "https://pay.datatrans.com/" : "https://pay.sandbox.datatrans.com/";
    return Page(context, "Portail", $@"<div id=""logo"" onclick=""envButtonClicked()"">Guichet</div>
<ul>
<li><a id=""login"" href=""/?login"">Se connecter</a></li>
<li><a id=""outside"" href=""https://www.example.org/"">Site externe</a></li>
<li><a id=""payment"" href=""{payment}"">Paiement</a></li>
<li><a id=""anchor"" href=""#contact"">Contact</a></li>
<li><a id=""pdf"" href=""/documents/guide.pdf"">Guide (PDF)</a></li>
<li><a id=""doc"" href=""/documents/formulaire.doc"">Formulaire (Word)</a></li>
<li><a id=""upload"" href=""/upload"">Envoyer un document</a></li>
</ul>
<h2 id=""contact"">Contact</h2>");
});

app.MapGet("/private/Prestations.aspx", (HttpContext context) => SessionOf(context).User is string user
    ? Page(context, "Prestations", $@"<p id=""welcome"">Bienvenue {user}</p>
<a id=""changepw"" href=""/changePW"">Changer le mot de passe</a> <a id=""logout"" href=""/?logout"">Se déconnecter</a>")
    : Results.Redirect("/?login"));

app.MapGet("/changePW", (HttpContext context) => Page(context, "Changer le mot de passe", @"<main id=""main""><div class=""gu_service_content gur""><div class=""wrapper"">
<form id=""LoginForm"" method=""post"" action=""""><input type=""password"" name=""newpassword""><button type=""submit"">Changer</button></form>
</div></div></main>"));

app.MapGet("/documents/guide.pdf", () => Attachment("guide.pdf", "application/pdf",
    Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj 3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n")));

app.MapGet("/documents/formulaire.doc", () => Attachment("formulaire.doc", "application/msword", Encoding.UTF8.GetBytes("Formulaire de demande")));

app.MapGet("/upload", (HttpContext context) => Page(context, "Envoyer un document", @"<form id=""UploadForm"" method=""post"" enctype=""multipart/form-data"" action=""/upload"">
<input type=""file"" id=""file"" name=""file"">
<button type=""submit"">Envoyer</button>
</form>"));

app.MapPost("/upload", (HttpContext context) =>
{
    IFormFile file = context.Request.Form.Files.FirstOrDefault();
    Console.WriteLine(file == null ? "Aucun fichier reçu" : $"Fichier reçu : {file.FileName} ({file.Length} octets)");
    return Page(context, "Document reçu", file == null
        ? @"<p id=""result"">Aucun fichier reçu.</p>"
        : $@"<p id=""result"">Fichier reçu : {WebUtility.HtmlEncode(file.FileName)} ({file.Length} octets)</p>");
});

Console.WriteLine($"Portail sur https://{address} (www., test. et integration.portal.example), utilisateurs : {string.Join(", ", users.Keys)}");
app.Run();

static X509Certificate2 Certificate()
{
    var request = new CertificateRequest("CN=portal.example", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("*.portal.example");
    request.CertificateExtensions.Add(names.Build());
    return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}

class Session
{
    public string PendingUser { get; set; }

    public string Code { get; set; }

    public string User { get; set; }
}
