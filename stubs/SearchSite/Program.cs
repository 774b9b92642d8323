/*
 * Stand-in for www.google.com (and the country Google hosts), www.bing.com and the social sites (facebook.com,
 * instagram.com, linkedin.com, ...), none of which is reachable here. One local HTTPS site on 127.0.0.1 with a
 * self-signed certificate made at start; port from the command line: dotnet SearchSite.dll --port 8443.
 * By the request's Host: a host with "google." or "bing." gets a results page in that engine's markup, searched
 * for real in pages.json (site: filters, "phrases", (A OR B) groups, -exclusions, plain words; 10 a page);
 * any other host gets its page from pages.json, or 404.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

// Serves every host from one HTTPS listener on the loopback address and picks what to send from
// the request's Host header. Google or Bing hosts get a results page built from pages.json, and
// any other host gets its page from pages.json or a 404. Unlike the real sites, results come in
// pages.json order with no ranking, ten to a page, and the certificate names only localhost and
// 127.0.0.1.
var builder = WebApplication.CreateBuilder(args);
int port = int.TryParse(builder.Configuration["port"], out int p) ? p : 8443;
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(MakeCertificate())));
var app = builder.Build();

List<Page> pages = JsonSerializer.Deserialize<Site>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pages.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).Pages;

app.MapGet("/{**rest}", (HttpRequest req) =>
{
    string host = Page.StripWww(req.Host.Host.ToLowerInvariant());
    string path = (req.Path.Value ?? "").TrimEnd('/').ToLowerInvariant();
    bool google = host.Contains("google."), bing = host.Contains("bing.");
    if (google || bing)
    {
        string name = google ? "Google" : "Bing";
        if (path != "/search")
            return Html(name, "<h1>" + name + "</h1><form action=\"/search\"><input name=\"q\"><button>Search</button></form>");
        string q = req.Query["q"].ToString();
        int.TryParse(req.Query[google ? "start" : "first"].ToString(), out int n);
        int start = google ? Math.Max(0, n) : Math.Max(0, n - 1);
        // Terms match as lowercase substrings of the URL, title and text, so "design" also matches
        // "designers", unlike the whole-word matching of the real engines.
        var match = new Query(q).Matcher;
        List<Page> hits = pages.Where(match).ToList();
        List<Page> shown = hits.Skip(start).Take(10).ToList();
        string more = start + 10 < hits.Count
            ? "/search?q=" + Uri.EscapeDataString(q) + (google ? "&start=" + (start + 10) : "&first=" + (start + 11)) : null;
        var sb = new StringBuilder();
        if (google)
        {
            sb.Append("<div id=\"search\"><div id=\"rso\">");
            if (shown.Count == 0)
                sb.Append("<div class=\"card-section\"><p>Your search - <b>" + E(q) + "</b> - did not match any documents.</p>"
                    + "<p>Suggestions:</p><ul><li>Make sure that all words are spelled correctly.</li><li>Try different keywords.</li></ul></div>");
            foreach (Page pg in shown)
                sb.Append("<div class=\"MjjYud\"><div class=\"tF2Cxc\"><a href=\"" + E(pg.Url) + "\"><h3>" + E(pg.Title) + "</h3></a>"
                    + "<div class=\"VwiC3b\">" + E(pg.Snippet) + "</div></div></div>");
            sb.Append("</div></div>");
            if (more != null) sb.Append("<div id=\"foot\"><a id=\"pnnext\" href=\"" + E(more) + "\">Next</a></div>");
        }
        else
        {
            sb.Append("<ol id=\"b_results\">");
            if (shown.Count == 0) sb.Append("<li id=\"b_no\"><h1>There are no results for <strong>" + E(q) + "</strong></h1></li>");
            foreach (Page pg in shown)
                sb.Append("<li class=\"b_algo\"><h2><a href=\"" + E(pg.Url) + "\">" + E(pg.Title) + "</a></h2>"
                    + "<div class=\"b_caption\"><p>" + E(pg.Snippet) + "</p></div></li>");
            sb.Append("</ol>");
            if (more != null) sb.Append("<nav><a class=\"sb_pagN\" href=\"" + E(more) + "\">Next</a></nav>");
        }
        return Html(q + (google ? " - Google Search" : " - Search"), sb.ToString());
    }
    Page page = pages.FirstOrDefault(x => x.Host == host && x.Path == path);
    if (page == null) return Html("Page not found", "<h1>Page not found</h1><p>This page isn't available.</p>", 404);
    var body = new StringBuilder("<h1>" + E(page.Title.Split(" | ")[0]) + "</h1>");
    foreach (string t in page.Text) body.Append("<p>" + E(t) + "</p>");
    if (page.Links.Length > 0)
        body.Append("<ul>" + string.Concat(page.Links.Select(l => "<li><a href=\"" + E(l[0]) + "\">" + E(l[1]) + "</a></li>")) + "</ul>");
    return Html(page.Title, body.ToString());
});
app.Run();

static string E(string s) => WebUtility.HtmlEncode(s ?? "");

static IResult Html(string title, string body, int status = 200) =>
    Results.Content("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>" + E(title) + "</title></head><body>"
        + body + "</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);

static X509Certificate2 MakeCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=SearchSite stand-in", key, HashAlgorithmName.SHA256);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    san.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(san.Build());
    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

sealed class Site
{
    public List<Page> Pages { get; set; }
}

sealed class Page
{
    public string Url { get; set; }
    public string Title { get; set; }
    public string[] Text { get; set; } = [];
    public string[][] Links { get; set; } = [];
    public string Host => StripWww(new Uri(Url).Host.ToLowerInvariant());
    public string Path => new Uri(Url).AbsolutePath.TrimEnd('/').ToLowerInvariant();
    public string Hay => (Url + " " + Title + " " + string.Join(" ", Text)).ToLowerInvariant();
    // The start of the page's text, cut on a word near 160 characters.
    public string Snippet
    {
        get
        {
            string t = string.Join(" ", Text);
            if (t.Length <= 160) return t;
            int cut = t.LastIndexOf(' ', 160);
            return t.Substring(0, cut > 0 ? cut : 160) + " ...";
        }
    }
    public static string StripWww(string host) => host.StartsWith("www.") ? host.Substring(4) : host;
}

// A search query: words and "phrases" must all be found (URL, title or text, ignoring case), site:host[/path]
// restricts the URL, A OR B (also inside parentheses) needs either, -term excludes.
sealed class Query
{
    readonly List<string> _t;
    int _i, _depth;

    public Query(string q)
    {
        _t = Regex.Matches(q ?? "", "-?\"[^\"]*\"?|[()]|[^\\s()\"]+").Select(m => m.Value).ToList();
    }

    public Func<Page, bool> Matcher => And();

    Func<Page, bool> And()
    {
        var parts = new List<Func<Page, bool>>();
        while (_i < _t.Count)
        {
            if (_t[_i] == ")") { if (_depth > 0) break; _i++; continue; }
            if (_t[_i] == "OR" || _t[_i] == "|") { _i++; continue; }
            parts.Add(Or());
        }
        return pg => parts.All(f => f(pg));
    }

    Func<Page, bool> Or()
    {
        var alts = new List<Func<Page, bool>> { Primary() };
        while (_i + 1 < _t.Count && (_t[_i] == "OR" || _t[_i] == "|") && _t[_i + 1] != ")")
        {
            _i++;
            alts.Add(Primary());
        }
        return pg => alts.Any(f => f(pg));
    }

    Func<Page, bool> Primary()
    {
        string s = _t[_i++];
        if (s == "(")
        {
            _depth++;
            var group = And();
            _depth--;
            if (_i < _t.Count) _i++;
            return group;
        }
        bool negate = s.Length > 1 && s[0] == '-';
        if (negate) s = s.Substring(1);
        Func<Page, bool> f;
        if (s.StartsWith("site:", StringComparison.OrdinalIgnoreCase))
        {
            string v = Regex.Replace(s.Substring(5).Trim('"').ToLowerInvariant(), "^https?://", "").TrimEnd('/');
            int slash = v.IndexOf('/');
            string host = Page.StripWww(slash < 0 ? v : v.Substring(0, slash));
            string prefix = slash < 0 ? "" : v.Substring(slash);
            f = pg => (pg.Host == host || pg.Host.EndsWith("." + host))
                && (prefix == "" || pg.Path == prefix || pg.Path.StartsWith(prefix + "/"));
        }
        else
        {
            string word = Regex.Replace(s.Trim('"').ToLowerInvariant(), "\\s+", " ").Trim();
            f = pg => pg.Hay.Contains(word);
        }
        return negate ? pg => !f(pg) : f;
    }
}
