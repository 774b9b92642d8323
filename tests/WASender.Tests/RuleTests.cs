/*
 * The rules the jobs rest on, called on a SocialMediaExtractor (or Program) through reflection, related
 * cases grouped; expected values follow the examples in the code's own comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WASender.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own extractor. Dispose
    /// releases it on the UI thread.
    /// </summary>
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// Built on the UI thread with a null main window.
        /// </summary>
        private readonly SocialMediaExtractor ex = Ui.Get(() => new SocialMediaExtractor(null));

        public void Dispose() => Ui.Do(ex.Dispose);

        private object Call(string name, params object[] args) => Priv.Call(ex, name, args);
        private T Get<T>(string name) => (T)Priv.Get(ex, name);
        private void Set(string name, object value) => Priv.Set(ex, name, value);
        /// <summary>
        /// Empty pieces are dropped, so L("") is an empty list.
        /// </summary>
        private static List<string> L(string csv) => csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        private List<SearchQueryPlan> Plans => Get<List<SearchQueryPlan>>("_searchPlans");
        private DataGridView Grid => Get<DataGridView>("dataGridView1");
        private static DataResultModel Row(string title, string link, string email = "", string mobile = "") =>
            new DataResultModel { title = title, link = link, email = email, mobileNumber = mobile };
        /// <summary>
        /// Returns the summary of added, updated and cleared rows for one apply call.
        /// </summary>
        private GridApplySummary Apply(params DataResultModel[] rows) => (GridApplySummary)Call("ApplyRowsToModelAndGrid", rows.ToList(), 1, 0);

        /// <summary>
        /// Keyword "bakery", location "Kenya" and site "facebook" give the plan list checked below.
        /// </summary>
        private void BuildPlans()
        {
            Set("_keywordTermsForRun", new List<string> { "bakery" });
            Set("_requestedLocation", "Kenya");
            Call("BuildSearchPlansForRun", "facebook", null);
        }

        [Theory]
        [InlineData("--SCHEDULED-LAUNCH| 42 ", true, "42")]
        [InlineData(" 0f8fad5b-d9cb-469f-a165-70867728950e ", true, "0f8fad5b-d9cb-469f-a165-70867728950e")]
        [InlineData("42", false, "")]
        [InlineData("--scheduled-launch| ", false, "")]
        [InlineData("", false, "")]
        public void SchedulerLaunch_FlagOrGuidGivesTrimmedId(string argLine, bool scheduled, string id)
        {
            // The pipe is the separator so that a value can hold spaces; an empty line means no
            // arguments. The id comes back in args[1].
            var args = new object[] { argLine.Length == 0 ? new string[0] : argLine.Split('|'), null };
            // The flag is matched whatever its case, and its id is trimmed. A bare GUID alone also
            // counts. A bare number, the flag with a blank id, or no arguments do not.
            Assert.Equal(scheduled, Priv.Static("Program", "TryResolveSchedulerLaunch", args));
            Assert.Equal(id, args[1]);
        }

        [Theory]
        [InlineData("india", "971", "Dubai", "India", "dropdown")]
        [InlineData("Atlantis", "00880,971", "Dubai", "Bangladesh", "exact_prefix")]
        [InlineData("", "88", "Dubai", "Bangladesh", "shorthand_prefix")]
        [InlineData("", "999", "Lagos, Nigeria", "Nigeria", "location")]
        [InlineData("", "", "", "United Arab Emirates", "default")]
        public void CountryResolution_DropdownThenPrefixThenShorthandThenLocationThenDefault(string selected, string prefixes, string location, string country, string source)
        {
            // The order is: dropdown first, case-insensitive; then an exact prefix such as
            // "00880", ahead of "971"; then a shorthand prefix such as "88"; then the location
            // text when no prefix matches; and last the default. The source label comes back in
            // args[3].
            var args = new object[] { selected, L(prefixes), location, null };
            Assert.Equal(country, ((CountrySearchMapEntry)Call("ResolveCountryMapEntry", args)).country_name);
            Assert.Equal(source, args[3]);
        }

        [Fact]
        public void ApplyCountryMapping_FillsBlanksFromIso2_KeepsPrefixesWhenEntryHasNone()
        {
            // Fields are read back in this order for both entries.
            string[] fields = { "_googleHost", "_googleGl", "_googleCr", "_googleHl", "_bingMarket", "_bingCc", "_displayPrefix" };
            Call("ApplyCountryMapping", new CountrySearchMapEntry { iso2 = "KE", google_host = "", phone_country_prefix = "+254", dial_codes = L("00254") });
            // An empty host falls back to the plain Google host. gl, cr and cc come from iso2 and
            // the Bing market from "en-" plus iso2. The "00" is dropped from the dial code,
            // leaving "254".
            Assert.Equal(new[] { "www.google.com", "KE", "countryKE", "en", "en-KE", "KE", "+254" }, fields.Select(Get<string>));
            Assert.Equal(new[] { "254" }, Get<List<string>>("_requestedMobilePrefixes"));

            Call("ApplyCountryMapping", new CountrySearchMapEntry { iso2 = "GH", google_host = "www.google.com.gh", bing_market = "en-GH", phone_country_prefix = "" });
            // This entry has no prefix or dial codes. The display prefix becomes empty, but the
            // mobile prefixes from the previous call stay.
            Assert.Equal(new[] { "www.google.com.gh", "GH", "countryGH", "en", "en-GH", "GH", "" }, fields.Select(Get<string>));
            Assert.Equal(new[] { "254" }, Get<List<string>>("_requestedMobilePrefixes"));
        }

        [Fact]
        public void SearchPlans_SelectedSitePerProviderThenOtherSites_BroadenedOnlyOnceWhenEmpty()
        {
            BuildPlans();
            // 32 plans: eight labels for Google and then the same eight for Bing on the chosen
            // site, making 16. The other 16 cover other sites, starting with LinkedIn, and none of
            // them targets facebook.com.
            Assert.Equal(32, Plans.Count);
            Assert.Equal(new[] { "identity", "identity_no_country", "discovery_broad", "discovery_variant", "quoted_keyword", "contact_intent", "phone_intent", "page_specific" },
                Plans.Take(8).Select(p => p.Label));
            Assert.Equal(new[] { "site:facebook.com bakery Kenya", "site:facebook.com bakery", "facebook \"bakery\" \"Kenya\"" }, Plans.Take(3).Select(p => p.Query));
            Assert.Equal(2, Plans[0].MaxPages);
            Assert.Equal(Enumerable.Repeat("google", 8).Concat(Enumerable.Repeat("bing", 8)), Plans.Take(16).Select(p => p.Provider));
            Assert.Equal("multi_platform_linkedin", Plans[16].Label);
            Assert.Equal("site:linkedin.com bakery Kenya", Plans[16].Query);
            Assert.DoesNotContain(Plans.Skip(16), p => p.Domains.Contains("facebook.com"));

            // Broadening is refused once rows have been found. With zero rows it is taken exactly
            // once: 10 plans replace the list, and the URL is built from the first one with spaces
            // as '+'.
            Set("_runTotalRowsAdded", 1);
            Assert.False((bool)Call("TryActivateSiteBroadeningFallback", "rows_found"));
            Set("_runTotalRowsAdded", 0);
            Assert.True((bool)Call("TryActivateSiteBroadeningFallback", "empty"));
            Assert.Equal(10, Plans.Count);
            Assert.Equal("facebook bakery Kenya business contact phone", Plans[0].Query);
            Assert.Equal("fallback_broadened", Get<string>("_platformModeForRun"));
            Assert.Equal("https://www.google.com/search?q=facebook+bakery+Kenya+business+contact+phone&start=0", Get<string>("finalURL"));
            Assert.False((bool)Call("TryActivateSiteBroadeningFallback", "again"));
        }

        [Fact]
        public void PlanAndProviderAdvance_StepSkipOrStayBlocked()
        {
            BuildPlans();
            Func<string, bool> advance = name => (bool)Call(name, "test");
            // Activating plan 0 sets the index the advances start from.
            Call("ActivatePlan", 0, "start", false);
            // The next plan is index 1, identity_no_country, with its spaces turned into '+'.
            // Advancing by provider skips the remaining Google plans to index 8, the first Bing
            // plan, with first=1.
            Assert.True(advance("TryAdvanceToNextSearchPlan"));
            Assert.Equal(1, Get<int>("_currentSearchPlanIndex"));
            Assert.Equal("site:facebook.com+bakery", Get<string>("activeSearchQuery"));
            Assert.True(advance("TryAdvanceToNextProvider"));
            Assert.Equal(8, Get<int>("_currentSearchPlanIndex"));
            Assert.Equal("https://www.bing.com/search?setlang=en&q=site:facebook.com+bakery+Kenya&first=1", Get<string>("finalURL"));

            Call("ActivatePlan", 0, "back", false);
            // While a Google challenge is active, neither advance moves and the index stays 0.
            Set("_googleChallengeActive", true);
            Assert.False(advance("TryAdvanceToNextSearchPlan"));
            Assert.False(advance("TryAdvanceToNextProvider"));
            Assert.Equal(0, Get<int>("_currentSearchPlanIndex"));

            Set("_googleChallengeActive", false);
            // With only Bing allowed, the next plan skips Google's indexes 1–7 and lands on 8.
            Set("_providerAllowlistForRun", L("bing"));
            Assert.True(advance("TryAdvanceToNextSearchPlan"));
            Assert.Equal(8, Get<int>("_currentSearchPlanIndex"));

            // From the last plan there is nothing left to advance to.
            Call("ActivatePlan", Plans.Count - 1, "last", false);
            Assert.False(advance("TryAdvanceToNextSearchPlan"));
            Assert.False(advance("TryAdvanceToNextProvider"));
        }

        [Theory]
        [InlineData("Bing", 10, 0, "https://www.bing.com/search?setlang=en&q=q&first=11&mkt=en-AE&cc=AE")]
        [InlineData("yahoo", 10, 0, "https://search.yahoo.com/search?p=q&b=11")]
        [InlineData("baidu", -5, 0, "https://www.baidu.com/s?wd=q&pn=0")]
        [InlineData("duckduckgo", 10, 1, "https://www.google.com/search?q=q&start=10")]
        [InlineData("google", 0, 2, "https://www.google.com/search?q=q&start=0&gl=AE&hl=en")]
        public void BuildSearchUrl_PagingAndLocalePerProvider(string provider, int start, int noResultStreak, string url)
        {
            Set("_bingMarket", "en-AE");
            Set("_bingCc", "AE");
            Set("_googleGl", "AE");
            Set("_googleNoResultStreak", noResultStreak);
            // Start 10 becomes the one-based first=11 for Bing and b=11 for Yahoo. A negative
            // start clamps to 0. The Bing market and cc are appended, and the provider name is
            // matched whatever its case. Duckduckgo gets the Google URL. gl and hl only appear at
            // a no-result streak of 2, and hl=en shows up though only _googleGl is set here.
            Assert.Equal(url, Call("BuildSearchUrl", provider, "q", start));
        }

        [Theory]
        [InlineData("google", "", "<div id='search'><div class='g'><h3><a href='https://www.facebook.com/a'>A</a></h3></div></div><p>No results found for x</p>", "normal_results_page", "results_detected")]
        [InlineData("google", "", "<p>Your search - zzqx - did not match any documents.</p>", "true_no_results_page", "google_no_results")]
        [InlineData("bing", "", "<div id='b_no'>There are no results for zzqx</div>", "true_no_results_page", "bing_no_results_b_no")]
        [InlineData("bing", "", "<div id='b_no'></div><ol id='b_results'><li><a href='https://www.facebook.com/a'>A</a></li></ol>", "no_results_with_alternative_results", "bing_no_results_b_no")]
        [InlineData("google", "Our systems have detected unusual traffic from your computer network.", "<div id='search'></div>", "challenge_page", "challenge_detected")]
        [InlineData("google", "", " ", "parser_failure", "empty_html")]
        public void ClassifyResultsPage_ChallengeEmptyNoResultsOrNormal(string provider, string lastPageHtml, string html, string kind, string reason)
        {
            // The challenge text is looked for in _lastPageHtml as well as in html. Result links
            // outweigh a no-results phrase, Bing's b_no with results is its own kind, and
            // whitespace-only html is a parser failure. The reason comes back in args[3].
            Set("_lastPageHtml", lastPageHtml);
            var args = new object[] { provider, "https://www.google.com/search?q=x", html, null };
            Assert.Equal(kind, Call("ClassifyResultsPage", args));
            Assert.Equal(reason, args[3]);
        }

        [Theory]
        [InlineData("+971 50 123 4567", "")]
        [InlineData("12345", "out_of_sane_phone_length")]
        [InlineData("2147483647", "sentinel_2147483647")]
        [InlineData("on 2023-04-15 at 10:30", "date_pattern")]
        [InlineData("20230415", "yyyymmdd_date_like")]
        [InlineData("33333333", "repeating_digit_noise")]
        [InlineData("1234567890123", "tracking_or_id_like")]
        [InlineData("R$ 1.234.567,89", "price_pattern")]
        [InlineData("1234.5678.90123", "facebook_numeric_id_like")]
        public void PhonePreFilter_RejectsNonPhoneNumbers(string raw, string reason)
        {
            var args = new object[] { raw, null };
            // True means the candidate passed, with an empty reason. The cases are: 5 digits too
            // short, int.MaxValue, a date in text, eight date-like digits, one repeated digit, 13
            // digits, a price with currency and separators, and dotted digit groups.
            Assert.Equal(reason == "", Call("TryPreFilterPhoneCandidate", args));
            Assert.Equal(reason, args[1]);
        }

        [Theory]
        [InlineData("971", "+971501234567", "+971501234567", "accepted_prefix_match")]
        [InlineData("971", "050 123 4567", "+971501234567", "accepted_local_to_country")]
        [InlineData("91", "98765 43210", "+919876543210", "accepted_local_no_zero_prefix")]
        [InlineData("971", "98765432100", "", "prefix_mismatch")]
        [InlineData("254", "+1 212 555 0199", "", "prefix_mismatch")]
        [InlineData("55", "11987654321", "+5511987654321", "accepted_local_no_zero_prefix")]
        [InlineData("55", "11187654321", "", "prefix_mismatch")]
        [InlineData("", "12345678", "+12345678", "accepted_no_prefix_filter")]
        [InlineData("971", "12345", "", "invalid_length_or_format")]
        public void PhoneRegion_NormalizesToRequestedPrefix(string prefixes, string raw, string phone, string reason)
        {
            Set("_requestedMobilePrefixes", L(prefixes));
            // The normalized phone comes back in args[1] and the reason in args[2]. A leading
            // local zero is replaced by the prefix. A number without a zero gets the prefix added.
            // Numbers with another country code are refused. With no prefixes, '+' is simply
            // added, and 5 digits are refused as too short.
            var args = new object[] { raw, null, null };
            // For prefix 55, the two numbers differ only in their third digit, 9 against 1, and
            // only the first is accepted.
            Assert.Equal(phone != "", Call("TryNormalizePhoneForRequestedRegion", args));
            Assert.Equal(phone, args[1]);
            Assert.Equal(reason, args[2]);
        }

        [Theory]
        [InlineData("+44 20 7946 0958 / 050 123 4567")]
        [InlineData("+442079460958/0501234567")]
        [InlineData("+44 20 7946 0958\n050 123 4567")]
        public void ExtractMobile_SplitsNumbersListedTogether(string text)
        {
            Set("_requestedMobilePrefixes", L("971"));
            // With the separators " / ", "/" or a newline, the foreign number is skipped and the
            // local one comes back in +971 form.
            Assert.Equal("+971501234567", Call("ExtractMobileFromText", text));
        }

        [Theory]
        [InlineData("Mail us: info(at)bakery(dot)ae today", "info@bakery.ae")]
        [InlineData("x@example.com or real.shop@outlook.com", "real.shop@outlook.com")]
        [InlineData("orders&#64;sweets.ae", "orders@sweets.ae")]
        [InlineData("icon logo@2x.png", "")]
        [InlineData("no address here", "")]
        public void ExtractEmail_DecodesObfuscationAndSkipsPlaceholders(string text, string email)
        {
            // "(at)" and "(dot)" are spelled back into symbols, and the HTML entity is decoded. A
            // placeholder address gives way to the next one. An image name holding '@' yields
            // nothing.
            Assert.Equal(email, Call("ExtractEmailFromText", text));
        }

        [Theory]
        [InlineData("Crumbs & Co Bakery - Sharjah", "Order cakes today.", "https://www.facebook.com/crumbs", "Crumbs & Co Bakery - Sharjah")]
        [InlineData("Facebook", "Fresh bread baked daily in Dubai. Order now", "https://www.facebook.com/x", "Fresh bread baked daily in Dubai")]
        [InlineData("Bakery Home", "", "https://www.instagram.com/bakery_home_ae/12345/", "Instagram - Bakery home ae")]
        [InlineData("Home", "short", "not a url", "Home")]
        public void GenericTitle_ReplacedBySnippetOrUrlSlug(string title, string snippet, string link, string expected)
        {
            // A specific title stays as it is. A generic one takes the snippet's first sentence.
            // With no snippet, the title comes from the URL slug: underscores become spaces, only
            // the first letter stays capital, the platform name is put in front and the numeric
            // segment is skipped. When neither helps, the title is kept.
            Assert.Equal(expected, Call("TryReplaceGenericTitle", title, snippet, link));
        }

        [Theory]
        [InlineData("https://www.facebook.com/x", "Dubai News Today", "ui_title_chrome", false)]
        [InlineData("https://www.gstatic.com/images/icon.png", "Bakery", "svg_or_icon_asset", true)]
        [InlineData("", "Bakery", "search_engine_ui_url", false)]
        [InlineData("https://www.google.com/search?q=x", "Bakery", "search_engine_ui_url", false)]
        [InlineData("https://www.facebook.com/search?q=x", "Bakery", "", false)]
        public void UiChrome_TitleThenIconThenSearchUi(string url, string title, string reason, bool svgOrIcon)
        {
            var args = new object[] { url, title, null, null };
            // The reason comes back in args[2] and the icon flag in args[3]. A news-like title is
            // refused on the title alone, and an icon asset is also flagged. An empty URL counts
            // as search-engine UI. A search page on the social site itself is not refused.
            Assert.Equal(reason != "", Call("ShouldRejectUiChromeCandidate", args));
            Assert.Equal(reason, args[2]);
            Assert.Equal(svgOrIcon, args[3]);
        }

        [Theory]
        [InlineData("Bakery", "", "", "", 50)]
        [InlineData("Bakery Kenya", "+254712345678", "", "Kenya", 90)]
        [InlineData("Bakery", "+91 98765 43210", "Nairobi, KE", "Kenya", -40)]
        [InlineData("Bakery Accra", "", "ghana bakery, india", "Ghana", 35)]
        [InlineData("Bakery", "", "call +880 1711", "Ghana", -40)]
        [InlineData("Bakery UAE Dubai", "", "", "United Arab Emirates", 25)]
        public void CountryScore_AddsAndSubtractsSignals(string title, string mobile, string snippet, string country, int score)
        {
            // Expected scores: 50 with no country requested; 90 for Kenya in the title plus a +254
            // mobile; -40 for a +91 mobile despite a Kenyan snippet; 35 for "ghana" beside
            // "india"; -40 for "+880" in the snippet; 25 for "UAE Dubai" in the title.
            Assert.Equal(score, Call("CalculateCountryRelevanceScore", Row(title, null, "", mobile), snippet, "", country));
        }

        [Theory]
        [InlineData("https://www.facebook.com/help/bakery", "Bakery Kenya", "", false)]
        [InlineData("https://www.facebook.com/bakeryke", "Bakery Nairobi", "", true)]
        [InlineData("https://www.facebook.com/bakeryin", "Bakery", "based in india", false)]
        [InlineData("https://www.instagram.com/cakes", "Cake shop, KE", "", true)]
        [InlineData("https://www.instagram.com/cakes", "Cake shop", "", false)]
        [InlineData("https://example.com/shop", "Fresh bread", "best bakery in town", true)]
        public void Relevance_JunkCountryDomainThenKeyword(string link, string title, string snippet, bool relevant)
        {
            Set("_requestedLocation", "Kenya");
            Set("_selectedSocialSiteDomains", L("facebook.com"));
            Set("_keywordIntentTokens", L("bakery"));
            // The Facebook help path is refused even with a matching title. A Facebook page with a
            // Kenyan city is kept, but one "based in india" is not. An Instagram link counts only
            // with a ", KE" marker. The plain site is kept through the keyword in its snippet.
            Assert.Equal(relevant, Call("IsRowRelevantForIntent", Row(title, link), snippet, ""));
        }

        [Fact]
        public void ApplyRows_DedupesByKey_FillsOnlyEmptyFields_WritesGridRows()
        {
            Ui.Do(() =>
            {
                // The empty model adds nothing, so two rows are added. In the second call,
                // upper-case "WWW", a query string and a trailing slash give the same keys:
                // nothing is added, both rows update and one is cleared as stale.
                var first = Apply(Row("A", "https://www.facebook.com/a", "a@x.com"), Row("B", "https://facebook.com/b/"), new DataResultModel());
                Assert.Equal(2, first.AddedRows);
                var second = Apply(Row("A2", "https://WWW.facebook.com/a?ref=1", "other@x.com", "+971501234567"), Row("B", "https://facebook.com/b"));
                Assert.Equal(new[] { 0, 2, 1 }, new[] { second.AddedRows, second.UpdatedRows, second.StaleRowsCleared });
                Assert.Equal(2, Grid.RowCount);
                // Row 0 keeps its title, email and link, and gains only the mobile it lacked.
                // _runTotalRowsAdded counts added rows only.
                Assert.Equal(new object[] { 1, "A", "a@x.com", "+971501234567", "https://www.facebook.com/a" }, Grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray());
                Assert.Equal(2, Grid.Rows[1].Cells[0].Value);
                Assert.Equal(2, Get<int>("_runTotalRowsAdded"));
            });
        }

        [Fact]
        public void FallbackMining_FillsMissingContactsFromThePage_DropsStaleRun()
        {
            // Binding to port 0 lets the system pick a free port, which is then handed to
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            byte[] page = Encoding.UTF8.GetBytes("<html><body><p>Sweet Shop, Dubai. Call 050 123 4567</p><a href='mailto:shop@bakery.ae'>Mail</a></body></html>");
            // Serves the same page for every path until the listener closes.
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var c = await http.GetContextAsync();
                    c.Response.OutputStream.Write(page, 0, page.Length);
                    c.Response.Close();
                }
            });
            try
            {
                Ui.Run(async () =>
                {
                    ex.Show();
                    // run2 is the active run, so the mining queued with run1 is expected to change
                    // neither the stale row's model nor its grid cell.
                    Set("_activeRunId", "run2");
                    Set("_requestedMobilePrefixes", L("971"));
                    var fresh = Row("Shop", "http://127.0.0.1:" + port + "/shop");
                    var stale = Row("Old", "http://127.0.0.1:" + port + "/old");
                    Apply(fresh, stale);
                    Call("QueueFallbackMining", new ParsePageResult { Rows = { stale } }, 1, 0, "run1");
                    Call("QueueFallbackMining", new ParsePageResult { Rows = { fresh } }, 1, 0, "run2");
                    // Waits up to 15 s for the mobile in column 3. The extra 500 ms gives the
                    // email and the stale job time to land before they are checked.
                    Assert.True(await Ui.Until(() => "+971501234567".Equals(Grid.Rows[0].Cells[3].Value), 15000));
                    await Task.Delay(500);
                    Assert.Equal("shop@bakery.ae", Grid.Rows[0].Cells[2].Value);
                    // The model in _resultByKey must carry the mined email too, not only the grid.
                    Assert.Equal("shop@bakery.ae", Get<Dictionary<string, DataResultModel>>("_resultByKey").Values.First().email);
                    Assert.Equal("", stale.email);
                    Assert.Equal("", Grid.Rows[1].Cells[2].Value);
                });
            }
            finally { http.Close(); }
        }
    }
}
