/*
 * Drives one extraction run in an embedded WebView2 browser. The Start handler checks the keyword
 * and location, maps the country to mobile prefixes and merged email domains, builds an ordered
 * list of search plans, and navigates to the first plan's results URL. Each request bumps a page
 * cycle id and a navigation epoch. The navigation handlers compare these to drop stale pages,
 * capture the page HTML, check that it belongs to the active provider and is a results page, then
 * hand it to the parser. Google challenges block parsing and page advance until Google is
 * abandoned and the provider is switched; Bing challenges are polled while the user verifies.
 * Shared flags such as _runActive, keepRunning, _googleChallengeActive and _googleAbandonedForRun
 * gate every step, and the completion helpers end the run when plans or providers run out.
 */
using HtmlAgilityPack;
using MaterialSkin.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using RestSharp;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WASender
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Web;
    using System.Security.Cryptography;

    public partial class SocialMediaExtractor : WaAutoReplyBot.MyMaterialForm
    {
        private static string ExtractEmailFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var decoded = HttpUtility.HtmlDecode(text ?? "")
                .Replace("(at)", "@")
                .Replace("[at]", "@")
                .Replace(" at ", "@")
                .Replace("(dot)", ".")
                .Replace("[dot]", ".")
                .Replace(" dot ", ".");
            foreach (Match match in Regex.Matches(decoded, @"(?:[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*)@(?:(?:[A-Za-z0-9-]+\.)+[A-Za-z]{2,24})"))
            {
                if (!match.Success) continue;
                // Backslashes are removed so escape characters left next to a match do not end up
                // in the returned address.
                var candidate = (match.Value ?? "").Replace("\\", "").Trim();
                if (IsLikelyEmail(candidate)) return candidate;
            }

            return "";
        }

        /// <summary>
        /// Moves to whichever provider TryAdvanceToNextProvider picks next, which need not be Bing.
        /// On success only the status text changes. When no provider is left, the run ends through
        /// CompleteNoUsefulResults with the reason suffixed "_all_providers_exhausted". Exceptions
        /// are logged and not rethrown to the caller.
        /// </summary>
        private void SwitchToBingFallback(string reason)
        {
            try
            {
                if (TryAdvanceToNextProvider(reason))
                {
                    UpdateRunStatusMessage("Completed with fallback.");
                    return;
                }

                CompleteNoUsefulResults(reason + "_all_providers_exhausted");
            }
            catch (Exception ex)
            {
                LogExtractor("Provider fallback switch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether the browser shows a Google anti-bot page. It checks the current URL
        /// first, then phrases in _lastPageHtml, the snapshot NavigationCompleted stores. Any
        /// exception counts as no challenge.
        /// </summary>
        private bool IsGoogleChallengePage()
        {
            try
            {
                var currentUrl = GetCurrentBrowserUrl();
                if (IsGoogleChallengeUrl(currentUrl))
                {
                    return true;
                }

                // Entity decoding and lower-casing let the phrases below match however the page
                // encoded them; for example "I&#39;m not a robot" becomes "i'm not a robot".
                var html = HttpUtility.HtmlDecode(_lastPageHtml ?? "").ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(html)) return false;

                // Any one of these phrases is enough on its own to treat the page as a challenge.
                bool hasHardFingerprint =
                    html.Contains("detected unusual traffic") ||
                    html.Contains("unusual traffic from your computer network") ||
                    html.Contains("sorry, but your computer");

                // Generic captcha wording counts only when paired with the search-interruption
                // phrasing below. A page that merely mentions a captcha is therefore not treated
                // as a challenge.
                bool hasCaptchaContext =
                    html.Contains("i'm not a robot") ||
                    html.Contains("recaptcha") ||
                    html.Contains("captcha") ||
                    html.Contains("enter the characters you see below") ||
                    html.Contains("our systems have detected unusual traffic");

                bool hasSearchInterruptionContext =
                    html.Contains("trouble accessing google search") ||
                    html.Contains("if you're having trouble accessing google search");

                return hasHardFingerprint || (hasCaptchaContext && hasSearchInterruptionContext);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsGoogleChallengeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            var lower = url.ToLowerInvariant();
            if (lower.IndexOf("google.", StringComparison.Ordinal) < 0) return false;
            return lower.Contains("emsg=sg_rel") ||
                   lower.Contains("sorry/index") ||
                   lower.Contains("/sorry/") ||
                   lower.Contains("unusual+traffic") ||
                   lower.Contains("output=search&sclient=psy-ab");
        }

        /// <summary>
        /// Text test for a Bing verification page. The first two phrases count only in pairs, so
        /// "continue" alone never triggers, while "cf-challenge-running" triggers on its own. Blank
        /// HTML is never a challenge.
        /// </summary>
        private static bool IsBingChallengePage(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return false;

            var lower = html.ToLowerInvariant();
            return (lower.Contains("one last step") && lower.Contains("verify you are human")) ||
                   (lower.Contains("please solve the challenge") && lower.Contains("continue")) ||
                   lower.Contains("cf-challenge-running");
        }

        /// <summary>
        /// Polls every 2.5 seconds while the user clears a Bing verification in the browser. The
        /// Start handler sets keepRunning and _runActive to true together, so the loop runs only
        /// while the run is going. With a timeoutMs of 60000 there are at most 24 polls. Once the
        /// page is a real Bing results page and no longer a challenge, it parses the page here
        /// instead of waiting for NavigationCompleted. It then either requests the next page or
        /// moves to the next plan.
        /// </summary>
        private async System.Threading.Tasks.Task WaitForBingChallengeResolutionAsync(int cycleId, string url, int timeoutMs)
        {
            LogExtractor("BING_CHALLENGE_WAITING_FOR_USER cycleId=" + cycleId + " url=" + url + " timeoutMs=" + timeoutMs);
            int elapsed = 0;
            int pollMs = 2500;

            // elapsed counts only the delays and not the capture time, so the real wall time can
            // exceed timeoutMs.
            while (elapsed < timeoutMs && _runActive && keepRunning)
            {
                await System.Threading.Tasks.Task.Delay(pollMs);
                elapsed += pollMs;

                // Cancellation is checked after each delay, so a stop can take up to one poll
                // interval to be seen.
                if (_runCts != null && _runCts.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    var html = await CaptureCurrentHtmlAsync();
                    if (!IsBingChallengePage(html) && IsRealBingResultsPage(GetCurrentBrowserUrl(), html))
                    {
                        LogExtractor("BING_CHALLENGE_SOLVED_RESUMING cycleId=" + cycleId + " elapsedMs=" + elapsed);
                        UpdateRunStatusMessage("Bing verification solved. Resuming...");
                        _lastPageHtml = html;
                        // Set to -1, as NavigateBrowser does before each page, so that no cycle is
                        // left marked as being processed.
                        _processingCycleId = -1;
                        SetCycleState(ExtractorCycleState.Parsing, "bing_challenge_solved");
                        var parseResult = ParseCurrentResultsPage(_lastPageHtml, GetCurrentBrowserUrl());
                        // A run that was stopped during the parse adds nothing to the grid.
                        if (!keepRunning || !_runActive) return;

                        SetCycleState(ExtractorCycleState.UpdatingGrid, "apply_parsed_rows");
                        // Rows are tagged with the cycle id and page start of the page that hit
                        // the challenge.
                        ApplyRowsToModelAndGrid(parseResult.Rows, _pageCycleId, _currentCyclePageStart);
                        if (parseResult.HasNextPage)
                        {
                            // The page cap is the current plan's MaxPages, or 1 when the plan
                            // index is out of range. With MaxPages 3 and 1 page visited, the next
                            // page is requested; with 3 visited, control moves on to the next
                            // plan.
                            if (_pagesVisitedInCurrentPlan < (_searchPlans.Count > _currentSearchPlanIndex ? _searchPlans[_currentSearchPlanIndex].MaxPages : 1))
                            {
                                _pagesVisitedInCurrentPlan += 1;
                                // pageIndex is a result offset in steps of 10: page 1 is 0 and
                                // page 2 is 10. This matches the "page (pageIndex / 10) + 1"
                                // status in NavigateBrowser.
                                pageIndex += 10;
                                await AdvanceAndNavigateAsync("bing_challenge_resume_next");
                                return;
                            }
                        }

                        if (!TryAdvanceToNextSearchPlan("bing_challenge_plan_done"))
                        {
                            CompleteNoUsefulResults("bing_plans_exhausted_after_challenge");
                        }
                        return;
                    }
                }
                catch { /* keep waiting */ }
            }

            // A cancellation break also ends up here. It is logged as a timeout too, and may then
            // complete the run or advance the plan.
            LogExtractor("BING_CHALLENGE_TIMEOUT_PROVIDER_SKIPPED cycleId=" + cycleId + " elapsedMs=" + elapsed);

            // Google already succeeded — skip Bing instead of marking no-results.
            if (_runTotalRowsAdded > 0)
            {
                LogExtractor("BING_SKIPPED_AFTER_GOOGLE_SUCCESS rows=" + _runTotalRowsAdded);
                // Rows added by any earlier provider in this run finish the run as Completed
                // instead of trying more plans.
                CompleteRun(ExtractorCycleState.Completed, "bing_challenge_skipped_google_has_rows");
                return;
            }

            if (!TryAdvanceToNextSearchPlan("bing_challenge_timeout"))
            {
                CompleteNoUsefulResults("bing_challenge_timeout");
            }
        }

        /// <summary>
        /// Marks Google as unusable for the rest of the run and clears every challenge-tracking
        /// flag, so later checks do not see a pending challenge. While the abandoned flag is set,
        /// NavigationStarting cancels any URL containing "google." and NavigationCompleted ignores
        /// every page, so a late Google load is never parsed. The provider is switched only if the
        /// run is still active. If the run is not active, or no provider is left, the run ends
        /// through CompleteNoUsefulResults.
        /// </summary>
        private void AbandonGoogleForRunAndSwitchToBing(string reason, string challengeUrl)
        {
            _googleAbandonedForRun = true;
            _googleChallengeActive = false;
            _googleChallengeShownLogged = false;
            _googleChallengeManualWaitLogged = false;
            // DateTime.MinValue serves as the "no challenge detected" value.
            _googleChallengeDetectedAtUtc = DateTime.MinValue;
            _googleChallengeCaptchaWidgetVisibilityKnown = false;
            _googleChallengeCaptchaWidgetVisible = false;
            _processingCycleId = -1;
            _cycleReason = "google_abandoned";
            LogExtractor("Google abandoned for run reason=" + reason + " challengeUrl=" + challengeUrl);
            if (_runActive && keepRunning && TryAdvanceToNextProvider("challenge_timeout"))
            {
                LogExtractor("Provider switched after Google challenge reason=" + reason + " nextProvider=" + activeSearchProvider + " requestedUrl=" + finalURL);
                UpdateRunStatusMessage("Google blocked, " + activeSearchProvider.ToUpperInvariant() + " used");
                return;
            }

            CompleteNoUsefulResults("challenge_timeout_all_providers_exhausted");
        }

        /// <summary>
        /// Start button handler. It checks the inputs, resets run state, builds the search plans
        /// and starts the first navigation. From then on the run is driven by the browser
        /// navigation events and by the completion helpers.
        /// </summary>
        private async void materialButton1_Click(object sender, EventArgs e)
        {
            // Clicking Start during a run does nothing.
            if (_runActive) return;

            var keywordInput = (textBox1.Text ?? "").Trim();
            var selectedCountry = GetSelectedCountryName();
            if (string.IsNullOrWhiteSpace(keywordInput))
            {
                UpdateRunStatusMessage("Keyword is required.");
                textBox1.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedCountry))
            {
                UpdateRunStatusMessage("Location is required.");
                materialComboBox2.Focus();
                return;
            }

            textBox1.Text = keywordInput;
            _activeRunId = CreateRunId();
            _activeRunKeyword = keywordInput;
            _activeRunCountry = selectedCountry;
            // The site filter falls back to "facebook" when nothing is selected.
            _activeRunSite = NormalizeSiteFilter((materialComboBox1.SelectedValue?.ToString() ?? "facebook"));

            // WebView2 must be ready before any navigation. If it is not, the campaign is marked
            // Stopped and the grid is left untouched.
            var webInit = await EnsureWebView2InitializedAsync();
            if (!webInit)
            {
                UpdateRunStatusMessage("Social extractor browser initialization failed. Please install/repair WebView2 runtime.");
                ChangeCampStatus(WASender.enums.CampaignStatusEnum.Stopped);
                return;
            }

            string searchQuery = "";
            // Splits on '\n' only, then trims each line, drops blank lines and drops duplicates
            // ignoring case. For example, "Dentist\r\ndentist\n\nPlumber" gives ["Dentist",
            // "Plumber"]; Trim removes the trailing '\r'.
            Func<string, List<string>> parseLines = (raw) =>
            {
                if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
                return raw.Split(new[] { '\n' })
                    .Select(x => x?.Trim() ?? "")
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            };

            ResetRunScopedState();
            var keywordRawLines = parseLines(keywordInput);
            var keywordTerms = keywordRawLines.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            var extraEmailDomains = parseLines(textBox3.Text)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            // User domains come first, then the defaults, with duplicates dropped ignoring case.
            // Distinct keeps the first occurrence, so a user's "@Gmail.com" wins over the default
            // "@gmail.com".
            _mergedEmailDomainsForRun = extraEmailDomains
                .Concat(_defaultLeadEmailDomains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Intent tokens are lower-cased words of 3 or more characters, split on space, tab,
            // hyphen and underscore. "Real-estate agent in NY" gives real, estate and agent; "in"
            // and "ny" are dropped.
            _keywordIntentTokens = keywordRawLines
                .SelectMany(x => x.ToLowerInvariant().Split(new[] { ' ', '\t', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(x => x.Length >= 3)
                .Distinct()
                .ToList();
            _keywordTermsForRun = keywordTerms;

            var rawLocationText = (materialTextBox21.Text?.Trim() ?? "");
            // selectedCountry was checked non-blank above, so requestedLocation is always the
            // selected country here.
            var requestedLocation = !string.IsNullOrWhiteSpace(selectedCountry) ? selectedCountry : rawLocationText;
            _requestedLocation = requestedLocation;
            var selectedSocialSite = _activeRunSite;
            string countrySource;
            var selectedCountryMapEntry = ResolveCountryMapEntry(selectedCountry, new List<string>(), requestedLocation, out countrySource);
            _resolvedCountrySource = countrySource;
            if (selectedCountryMapEntry != null)
            {
                ApplyCountrySelectionToMobileField(selectedCountryMapEntry);
            }
            // The run needs a mapped country with at least one mobile prefix. Otherwise it returns
            // before any navigation.
            if (selectedCountryMapEntry == null || _requestedMobilePrefixes.Count == 0)
            {
                UpdateRunStatusMessage("Selected location could not map to mobile prefix.");
                return;
            }
            ApplyCountryMapping(selectedCountryMapEntry);
            BuildSearchPlansForRun(selectedSocialSite, null);
            if (_searchPlans.Count == 0)
            {
                UpdateRunStatusMessage("No valid providers/plans configured for this run.");
                ChangeCampStatus(WASender.enums.CampaignStatusEnum.Stopped);
                return;
            }
            // The plan cursor and the per-provider counters start at zero. The first plan supplies
            // the initial profile, domains, query and provider.
            _currentSearchPlanIndex = 0;
            _pagesVisitedInCurrentPlan = 0;
            _activeSearchProfile = _searchPlans.Count > 0 ? _searchPlans[0].Profile : SearchProfile.DomainIdentity;
            _activePlanDomains = _searchPlans.Count > 0
                ? (_searchPlans[0].Domains ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            _providerUsefulRows = 0;
            _providerContactHits = 0;
            searchQuery = _searchPlans.Count > 0
                ? BuildSearchQueryFromPlan(_searchPlans[0])
                : BuildSearchQueryFromPlan(new SearchQueryPlan { Provider = "google", Profile = SearchProfile.DomainIdentity, Query = keywordInput, Label = "fallback" });
            activeSearchProvider = _searchPlans.Count > 0 ? NormalizeProvider(_searchPlans[0].Provider) : "google";
            activeSearchQuery = searchQuery;
            // Offset 0 requests the first results page.
            finalURL = BuildSearchUrl(activeSearchProvider, activeSearchQuery, 0);
            // googleHostMode is used only in the start log below.
            var googleHostMode = string.Equals(_googleHost, "www.google.com", StringComparison.OrdinalIgnoreCase)
                ? "generic_host_with_regional_params"
                : "mapped_country_host";
            LogExtractor($"Search start keywordsCount={keywordTerms.Count} keyword={keywordInput} leadTerms={(_requestedMobilePrefixes.Count + _mergedEmailDomainsForRun.Count)} siteFilter={selectedSocialSite} platformMode={_platformModeForRun} keywordClass={_keywordClassForRun} profile={_activeSearchProfile} region={_regionCountryIso2} selectedCountry={selectedCountry} selectedSocialSite={selectedSocialSite} mappedDomains={string.Join(",", _selectedSocialSiteDomains)} initialPlanDomain={(_activePlanDomains.Count > 0 ? _activePlanDomains[0] : "")} countrySource={_resolvedCountrySource} rawMobileInput={textBox2.Text} normalizedMobileInput={textBox2.Text} displayPrefix={_displayPrefix} requestedPrefixes={string.Join(",", _requestedMobilePrefixes)} mappedCountry={selectedCountryMapEntry?.country_name} mappedGoogleHost={_googleHost} googleHostMode={googleHostMode} mappedBingMarket={_bingMarket} planCount={_searchPlans.Count} planLabel={(_searchPlans.Count > 0 ? _searchPlans[0].Label : "")} query={(_searchPlans.Count > 0 ? _searchPlans[0].Query : "")} finalGoogleUrl={finalURL} finalBingUrl={BuildSearchUrl("bing", activeSearchQuery, 0)} providerAllowlist={string.Join(",", _providerAllowlistForRun)}");
            LogExtractor($"Run context selectedCountry={selectedCountry} selectedSite={selectedSocialSite} platformMode={_platformModeForRun} keywordClass={_keywordClassForRun} provider={activeSearchProvider} keyword={keywordInput} mobile={textBox2.Text} planLabel={(_searchPlans.Count > 0 ? _searchPlans[0].Label : "")} domain={(_activePlanDomains.Count > 0 ? _activePlanDomains[0] : "")} requestedUrl={finalURL} confirmedUrl={_lastConfirmedResultsUrl}");
            // If either delay box is not an integer, the exception is swallowed and the earlier
            // values stay. If only the second box is bad, WaitFrom is already updated while WaitTo
            // keeps its old value.
            try
            {
                WaitFrom = Convert.ToInt32(materialTextBox23.Text.ToString());
                WaitTo = Convert.ToInt32(materialTextBox24.Text.ToString());
            }
            catch (Exception)
            {
            }

            // The old token is cancelled and replaced, and the run flags are set before
            // NavigateBrowser is called. NavigateBrowser returns at once unless _runActive and
            // keepRunning are both true.
            startProgressBar();
            _runCts?.Cancel();
            _runCts = new CancellationTokenSource();
            keepRunning = true;
            _runActive = true;
            _runStartedAtUtc = DateTime.UtcNow;
            pageIndex = 0;
            _googleAbandonedForRun = false;
            ResetCycleState("search_start");
            SetCycleState(ExtractorCycleState.Navigating, "search_start");
            IsLoading = true;

            // The grid is cleared only after every check has passed, so a rejected start keeps the
            // previous results.
            dataGridView1.Rows.Clear();
            ChangeCampStatus(WASender.enums.CampaignStatusEnum.Running);
            UpdateRunStatusMessage($"Running {activeSearchProvider.ToUpperInvariant()} / {(_searchPlans.Count > 0 ? _searchPlans[0].Label : "")} / page 1");
            LogExtractor($"Run start allowlist={string.Join(",", _providerAllowlistForRun)} totalPlans={_searchPlans.Count} maxProvidersPerRun={_maxProvidersPerRun} maxPlansPerProvider={_maxPlansPerProvider} maxTotalPlansPerRun={_maxTotalPlansPerRun}");
            NavigateBrowser();
        }

        /// <summary>
        /// Runs when any navigation begins, including links the user clicks. The checks go in
        /// order. After Google is abandoned, every URL containing "google." is cancelled. During a
        /// Google challenge the navigation is allowed so the user can solve it, and the cycle
        /// waits. Interstitial and auth pages are cancelled. A provider mismatch is only counted
        /// and logged, and the navigation goes on.
        /// </summary>
        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (_enrichmentRunning) return;
            var target = e?.Uri ?? "";
            if (_googleAbandonedForRun && target.IndexOf("google.", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                LogExtractor("Stale Google navigation ignored after provider switch target=" + target + " activeProvider=" + activeSearchProvider);
                if (e != null) e.Cancel = true;
                return;
            }
            if (_googleChallengeActive && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                IsLoading = true;
                SetCycleState(ExtractorCycleState.GoogleChallengePending, "manual_challenge_navigation");
                LogExtractor($"Manual challenge navigation observed cycleId={_pageCycleId} target={target} action=wait");
                return;
            }
            if (IsIgnoredNavigation(target))
            {
                LogExtractor($"Navigation ignored reason=interstitial_or_auth provider={activeSearchProvider} target={target} requested={_lastRequestedSearchUrl}");
                if (e != null) e.Cancel = true;
                return;
            }
            if (!IsUrlForProvider(target, activeSearchProvider))
            {
                _runProviderUrlMismatchCount++;
                LogExtractor($"provider_url_mismatch reason=navigation_start provider={activeSearchProvider} target={target} requested={_lastRequestedSearchUrl}");
            }
            // The navigation id is kept as the latest navigation for this run.
            _lastNavigationId = e.NavigationId;
            IsLoading = true;
            SetCycleState(ExtractorCycleState.WaitingForResultsPage, "navigating");
            LogExtractor($"Navigation start cycleId={_pageCycleId} provider={activeSearchProvider} pageStart={_currentCyclePageStart} target={target} requested={_lastRequestedSearchUrl} navigationId={_lastNavigationId}");
        }

        private void NavigateBrowserWithProxy()
        {
        }

        /// <summary>
        /// Requests the results page at offset pageIndex for the active provider and query. The
        /// guards run in order: run active, runtime cap, provider allowed, Google challenge
        /// pending, and Google abandoned. The last three either wait or switch provider instead of
        /// navigating.
        /// </summary>
        private void NavigateBrowser()
        {
            if (!_runActive || !keepRunning)
            {
                return;
            }
            if (IsRunTimeExceeded())
            {
                UpdateRunStatusMessage("Completed with fallback. Runtime cap reached.");
                CompleteRun(ExtractorCycleState.Completed, "runtime_cap_reached");
                return;
            }
            ValidateActivePlanProviderAndQuery("navigate_browser");
            if (!IsProviderAllowedForRun(activeSearchProvider))
            {
                _runProviderUrlMismatchCount++;
                LogExtractor($"provider_url_mismatch reason=provider_not_allowed_before_navigate provider={activeSearchProvider} allowlist={string.Join(",", _providerAllowlistForRun)}");
                if (!TryAdvanceToNextProvider("provider_not_allowed"))
                {
                    CompleteNoUsefulResults("provider_not_allowed");
                }
                return;
            }
            if (_googleChallengeActive && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                SetCycleState(ExtractorCycleState.GoogleChallengePending, "challenge_wait_navigate_blocked");
                LogExtractor($"Navigation blocked during manual Google challenge wait cycleId={_pageCycleId} pageStart={_currentCyclePageStart}");
                LogExtractor($"challenge_state_blocks_page_advance=true cycleId={_pageCycleId} pageStart={_currentCyclePageStart} reason=navigate_blocked");
                return;
            }
            if (_googleAbandonedForRun && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                LogExtractor("Google retry blocked for current run; switching provider");
                if (!TryAdvanceToNextProvider("challenge_timeout"))
                {
                    CompleteNoUsefulResults("provider_exhausted_after_google_challenge");
                }
                return;
            }
            IsLoading = true;
            try
            {
                var searchUrl = BuildSearchUrl(activeSearchProvider, activeSearchQuery, pageIndex);
                if (!IsUrlForProvider(searchUrl, activeSearchProvider))
                {
                    _runProviderUrlMismatchCount++;
                    LogExtractor($"provider_url_mismatch reason=pre_navigate provider={activeSearchProvider} computedUrl={searchUrl} action=rebuild");
                    searchUrl = BuildSearchUrl(activeSearchProvider, activeSearchQuery, pageIndex);
                }
                // If the URL still does not belong to the provider, the page counts as failed. In
                // that case no cycle id or epoch is bumped.
                if (!IsUrlForProvider(searchUrl, activeSearchProvider))
                {
                    _runProviderUrlMismatchCount++;
                    LogExtractor($"provider_url_mismatch reason=pre_navigate_hard_fail provider={activeSearchProvider} computedUrl={searchUrl} action=page_failure");
                    HandlePageFailureAndContinue("provider_url_mismatch");
                    return;
                }
                // Cycle id and epoch are bumped before Navigate. NavigationCompleted captures them
                // at its start and compares them again later, so late results from an earlier page
                // are dropped.
                _pageCycleId++;
                _navigationEpoch++;
                _processingCycleId = -1;
                _currentCyclePageStart = pageIndex;
                _lastRequestedSearchUrl = searchUrl;
                _expectedNavigationUrl = searchUrl;
                _expectedProvider = activeSearchProvider;
                // The counters are already bumped at this point, so a missing WebView2 still
                // advances the cycle before the page failure is handled.
                if (webBrowser1?.CoreWebView2 == null)
                {
                    LogExtractor("Navigate skipped reason=webview2_not_initialized");
                    HandlePageFailureAndContinue("webview2_not_initialized");
                    return;
                }
                webBrowser1.CoreWebView2.Navigate(searchUrl);
                SetCycleState(ExtractorCycleState.Navigating, "navigate_page");
                // The timeout watch starts only after Navigate was issued.
                StartPageTimeoutWatch();
                var currentPlan = _currentSearchPlanIndex >= 0 && _currentSearchPlanIndex < _searchPlans.Count ? _searchPlans[_currentSearchPlanIndex] : null;
                // For example, pageIndex 20 shows "page 3".
                UpdateRunStatusMessage($"Running {activeSearchProvider.ToUpperInvariant()} / {currentPlan?.Label} / page {(pageIndex / 10) + 1}");
                LogExtractor($"Page requested cycleId={_pageCycleId} provider={activeSearchProvider} pageStart={pageIndex} requestedUrl={searchUrl} nextPageStart={pageIndex + 10}");
            }
            catch (Exception ex)
            {
                LogExtractor("Navigate error: " + ex.Message);
                HandlePageFailureAndContinue("navigate_error");
            }
        }

        /// <summary>
        /// Form load: Init fills the dropdowns and defaults, initLanguages sets the labels and grid
        /// headers, then the background worker and the tooltip are set up.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Init();
            initLanguages();
            initBackgroundWorker();
            m_ttip.Create();
        }

        /// <summary>
        /// Applies the localized labels and hints. The free-text location box is hidden, so
        /// location comes only from the country combo box. Grid columns 0 to 4 are number, title,
        /// email, mobile and URL.
        /// </summary>
        private void initLanguages()
        {
            this.Text = Strings.SocialMediaDataExtractor;
            materialLabel3.Text = Strings.KeyWords;
            materialLabel4.Text = Strings.Mobile;
            this.materialTextBox21.Hint = "Location";
            this.materialTextBox21.Visible = false;
            this.materialComboBox2.Hint = "Location";
            this.materialComboBox1.Hint = "Social Media Website";
            materialLabel5.Text = Strings.EmailId;
            materialLabel1.Text = Strings.DelayInSecondsAfterEachPage;
            materialLabel2.Text = Strings.to;
            materialButton1.Text = Strings.Start;
            materialButton2.Text = Strings.Stop;
            label1.Text = Strings.Status;
            materialButton3.Text = Strings.Export;
            linkLabel1.Text = "<< " + Strings.ImportNumberinSender;
            dataGridView1.Columns[0].HeaderText = "#";
            dataGridView1.Columns[1].HeaderText = Strings.Title;
            dataGridView1.Columns[2].HeaderText = Strings.EmailId;
            dataGridView1.Columns[3].HeaderText = Strings.MobileNumber;
            dataGridView1.Columns[4].HeaderText = "URL";
        }

        /// <summary>
        /// The site dropdown's keys are what the Start handler reads as SelectedValue; for example,
        /// the key "twitter" is shown as "twitter (X.com)". The mobile box is read-only, so only
        /// code sets it. The default email domains are written one per line because the Start
        /// handler splits that box on newlines.
        /// </summary>
        private void Init()
        {
            InitCountryDropdown();
            var dataSource = new Dictionary<string, string>();
            dataSource.Add("facebook", "facebook");
            dataSource.Add("linkedin", "linkedin");
            dataSource.Add("instagram", "instagram");
            dataSource.Add("telegram", "telegram");
            dataSource.Add("tiktok", "tiktok");
            dataSource.Add("youtube", "youtube");
            dataSource.Add("twitter", "twitter (X.com)");

            materialComboBox1.DataSource = new BindingSource(dataSource, null);
            materialComboBox1.DisplayMember = "Value";
            materialComboBox1.ValueMember = "Key";
            materialComboBox1.StartIndex = 0;
            textBox2.ReadOnly = true;
            textBox2.TabStop = false;
            textBox3.Text = "@gmail.com" + Environment.NewLine;
            textBox3.Text += "@yahoo.com" + Environment.NewLine;
            textBox3.Text += "@outlook.com" + Environment.NewLine;
            textBox3.Text += "@hotmail.com" + Environment.NewLine;
            textBox3.Text += "@live.com" + Environment.NewLine;
            textBox3.Text += "@icloud.com" + Environment.NewLine;
            textBox3.Text += "@proton.me";
        }

        /// <summary>
        /// Handles a finished navigation. The cycle id, epoch and page start are captured first,
        /// because the awaits below let a new navigation change them. The handler skips work when
        /// Google is abandoned, captures the HTML, and waits if a Google challenge is showing. A
        /// stale cycle is dropped and a provider mismatch becomes a page failure. It then checks
        /// the results page, waits for links or a stable DOM, checks staleness again, and parses.
        /// </summary>
        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_enrichmentRunning) return;
            var cycleAtStart = _pageCycleId;
            var epochAtStart = _navigationEpoch;
            var start = _currentCyclePageStart;
            string html;
            string currentUrl;

            try
            {
                if (_googleAbandonedForRun)
                {
                    LogExtractor("Navigation completed ignored reason=google_abandoned cycleId=" + cycleAtStart);
                    return;
                }
                html = "";
                if (webBrowser1?.CoreWebView2 != null)
                {
                    // ExecuteScriptAsync returns the script result JSON-encoded, so it is decoded
                    // into raw markup.
                    html = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(await webBrowser1.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML;"));
                }
                // Stored before the challenge check, which reads _lastPageHtml.
                _lastPageHtml = html ?? "";
                currentUrl = GetCurrentBrowserUrl();
                if (string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase) &&
                    (_googleChallengeActive || IsGoogleChallengeUrl(currentUrl) || IsGoogleChallengePage()))
                {
                    LogExtractor("Navigation completed during Google challenge cycleId=" + cycleAtStart + " url=" + currentUrl + " action=wait");
                    return;
                }

                // A completion of an earlier navigation (a page move or provider switch came after
                // it) is dropped before the provider check, so it cannot fail the current cycle.
                if (cycleAtStart != _pageCycleId || epochAtStart != _navigationEpoch || e.NavigationId != _lastNavigationId)
                {
                    LogExtractor($"Navigation completed stale epoch cycleId={cycleAtStart}->{_pageCycleId} epoch={epochAtStart}->{_navigationEpoch} start={start} navigationId={e.NavigationId}->{_lastNavigationId}");
                    return;
                }

                if (!IsUrlForProvider(currentUrl, activeSearchProvider))
                {
                    _runProviderUrlMismatchCount++;
                    LogExtractor("Provider URL mismatch at navigation completed cycleId=" + cycleAtStart + " provider=" + activeSearchProvider + " currentUrl=" + currentUrl + " requestedUrl=" + _lastRequestedSearchUrl + " action=page_failure");
                    HandlePageFailureAndContinue("provider_url_mismatch");
                    return;
                }

                if (_googleAbandonedForRun)
                {
                    LogExtractor("Parse ignored for abandoned Google cycleId=" + cycleAtStart);
                    return;
                }

                // This only logs; processing goes on either way.
                if (_processingCycleId == cycleAtStart)
                {
                    LogExtractor("NavigationCompleted fallback runs cycleId=" + cycleAtStart);
                }
                if (_googleChallengeActive && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
                {
                    LogExtractor($"Parse deferred cycleId={cycleAtStart} reason=google_manual_challenge_active pageStart={start}");
                    LogExtractor($"challenge_state_blocks_page_advance=true cycleId={cycleAtStart} pageStart={start} reason=parse_deferred");
                    return;
                }
                // A page not yet verified as results stops here for Telegram and for other
                // non-Google providers, leaving the timeout to decide. Google on a search URL goes
                // on to wait for its results DOM.
                if (!IsProviderResultsPage(activeSearchProvider, currentUrl, _lastPageHtml))
                {
                    if (string.Equals(activeSearchProvider, "telegram", StringComparison.OrdinalIgnoreCase))
                    {
                        LogExtractor($"TELEGRAM_PARSE_DEFERRED cycleId={cycleAtStart} reason=telegram_not_results_page provider=telegram url={currentUrl} action=wait_or_timeout");
                        return;
                    }
                    if (string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase) && IsLikelyGoogleSearchPage(currentUrl))
                    {
                        SetCycleState(ExtractorCycleState.WaitingForResultsHtml, "google_results_wait_dom");
                        LogExtractor($"Results wait activated cycleId={cycleAtStart} provider={activeSearchProvider} reason=google_search_url cml=evaluate_dom");
                    }
                    else
                    {
                        LogExtractor($"Results page not verified yet cycleId={cycleAtStart} provider={activeSearchProvider} reason=not_results_page url={currentUrl} action=wait_or_timeout");
                        return;
                    }
                }

                // An empty result falls back to the snapshot taken above.
                var stableHtml = await WaitForResultsLinksOrStableDomAsync();
                if (string.IsNullOrWhiteSpace(stableHtml))
                {
                    LogExtractor("Stable HTML not found after wait cycleId=" + cycleAtStart + ", continuing with snapshot.");
                    stableHtml = _lastPageHtml;
                }
                else
                {
                    _lastPageHtml = stableHtml;
                }
                // The wait can outlast a new navigation, so staleness is checked again before
                // parsing.
                if (cycleAtStart != _pageCycleId || epochAtStart != _navigationEpoch)
                {
                    LogExtractor($"HTML stabilization completed after page move, parse skipped cycleId={cycleAtStart} epoch={epochAtStart}->{_navigationEpoch}");
                    return;
                }
                currentUrl = GetCurrentBrowserUrl();
                // A page still not verified is parsed anyway; only a verified page updates
                // _lastConfirmedResultsUrl.
                if (!IsProviderResultsPage(activeSearchProvider, currentUrl, _lastPageHtml))
                {
                    LogExtractor($"Results page not verified after stabilization cycleId={cycleAtStart} provider={activeSearchProvider} url={currentUrl}");
                }
                else
                {
                    _lastConfirmedResultsUrl = currentUrl;
                    LogExtractor($"Results page confirmed afterStabilization cycleId={cycleAtStart} provider={activeSearchProvider} url={currentUrl}");
                }

                SetCycleState(ExtractorCycleState.Parsing, "parse_task_started");
                try
                {
                    // The captured cycle, epoch and page start are passed so the parse applies to
                    // the page they describe.
                    await ParseAndHandlePageAsync(cycleAtStart, epochAtStart, start, currentUrl, _lastPageHtml);
                }
                catch (Exception ex)
                {
                    LogExtractor("Parse error cycleId=" + cycleAtStart + ": " + ex.Message);
                    HandlePageFailureAndContinue("parse_error");
                }
            }
            catch (Exception ex)
            {
                // Any failure before parsing, including the HTML capture script, is logged and
                // treated as a page failure.
                LogExtractor("NavigationCompleted error cycleId=" + cycleAtStart + ": " + ex.Message);
                HandlePageFailureAndContinue("navigation_completed_error");
                return;
            }
        }
    }
}
