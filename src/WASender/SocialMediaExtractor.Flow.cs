/*
 * The browser side of a search run: starting WebView2 once, reading the current URL and page HTML,
 * waiting for a results page to settle, telling which provider a URL or page belongs to, the run's
 * provider allowlist, and the page hand-off that parses a results page, merges its rows into the
 * grid and then pages on, moves to the next plan or ends the run. It also starts and resolves the
 * manual Google verification wait, and sends a Bing verification page to the Bing wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WASender
{
    public partial class SocialMediaExtractor
    {
        /// <summary>
        /// Starts the browser once and attaches the search navigation handlers. Returns false when
        /// WebView2 cannot start; the Start handler then stops the run.
        /// </summary>
        private async Task<bool> EnsureWebView2InitializedAsync()
        {
            if (_webView2Initialized) return true;
            try
            {
                await webBrowser1.EnsureCoreWebView2Async();
                webBrowser1.CoreWebView2.NavigationStarting += WebView_NavigationStarting;
                webBrowser1.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
                _webView2Initialized = true;
                _webView2InitFailed = false;
                LogExtractor("WebView2 initialized");
                return true;
            }
            catch (Exception ex)
            {
                LogExtractor("WebView2 initialization failed: " + ex.Message);
                _webView2InitFailed = true;
                return false;
            }
        }

        private string GetCurrentBrowserUrl()
        {
            return webBrowser1?.CoreWebView2?.Source ?? "";
        }

        /// <summary>
        /// The page's outer HTML as plain markup (ExecuteScriptAsync returns it JSON-encoded), or
        /// an empty string when the browser is missing or the script fails.
        /// </summary>
        private async Task<string> CaptureCurrentHtmlAsync()
        {
            try
            {
                if (webBrowser1?.CoreWebView2 == null) return "";
                var raw = await webBrowser1.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML;");
                return JsonConvert.DeserializeObject<string>(raw ?? "") ?? "";
            }
            catch (Exception ex)
            {
                LogExtractor("HTML capture failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Polls the page every half second, for at most six seconds, until the active provider's
        /// results (or its no-results page) are readable or the HTML is the same on two polls in a
        /// row. Returns the last HTML captured, or an empty string when none was.
        /// </summary>
        private async Task<string> WaitForResultsLinksOrStableDomAsync()
        {
            string last = "";
            var startedAt = DateTime.UtcNow;
            while ((DateTime.UtcNow - startedAt).TotalMilliseconds < 6000)
            {
                string html = await CaptureCurrentHtmlAsync();
                string url = GetCurrentBrowserUrl();
                if (!string.IsNullOrWhiteSpace(html))
                {
                    if (IsDomReadyForParse(url, html) || html == last ||
                        TryDetectNoResultsPage(activeSearchProvider, url, html, out string noResultsReason))
                        return html;
                    last = html;
                }
                await Task.Delay(500);
            }
            return last;
        }

        /// <summary>
        /// True when the page is the provider's results page. A Bing verification page on a Bing
        /// search URL also counts, so the page hand-off can send it to the Bing wait.
        /// </summary>
        private bool IsProviderResultsPage(string provider, string url, string html)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(html)) return false;
                var p = NormalizeProvider(provider);
                if (p == "bing") return IsRealBingResultsPage(url, html) || (IsSearchResultsUrl(url, "bing") && IsBingChallengePage(html));
                if (p == "yahoo") return IsRealYahooResultsPage(url, html);
                if (p == "baidu") return IsRealBaiduResultsPage(url, html);
                return IsRealGoogleResultsPage(url, html);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A Google /search URL that is not a challenge URL; says nothing about the page content.
        /// </summary>
        private bool IsLikelyGoogleSearchPage(string url)
        {
            return IsSearchResultsUrl(url, "google") && !IsGoogleChallengeUrl(url);
        }

        /// <summary>
        /// Whether the URL's host belongs to the provider, e.g. www.google.co.uk for google.
        /// </summary>
        private bool IsUrlForProvider(string url, string provider)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.Host.IndexOf(NormalizeProvider(provider) + ".", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The providers of _providerOrder, without google once it is abandoned for the run, capped
        /// at _maxProvidersPerRun.
        /// </summary>
        private List<string> BuildProviderAllowlistForRun()
        {
            return _providerOrder
                .Select(NormalizeProvider)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => !(_googleAbandonedForRun && p == "google"))
                .Take(_maxProvidersPerRun)
                .ToList();
        }

        private bool IsProviderAllowedForRun(string provider)
        {
            var p = NormalizeProvider(provider);
            if (_googleAbandonedForRun && p == "google") return false;
            return _providerAllowlistForRun.Contains(p, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// NavigateBrowser builds its URL from activeSearchProvider and activeSearchQuery; when
        /// they no longer match the active plan, this logs the mismatch and sets them from the plan.
        /// </summary>
        private void ValidateActivePlanProviderAndQuery(string source)
        {
            if (_currentSearchPlanIndex < 0 || _currentSearchPlanIndex >= _searchPlans.Count) return;
            var plan = _searchPlans[_currentSearchPlanIndex];
            string planProvider = NormalizeProvider(plan.Provider);
            string planQuery = BuildSearchQueryFromPlan(plan);
            if (string.Equals(activeSearchProvider, planProvider, StringComparison.OrdinalIgnoreCase) && activeSearchQuery == planQuery) return;
            LogExtractor($"Active plan mismatch source={source} planIndex={_currentSearchPlanIndex} planLabel={plan.Label} planProvider={planProvider} activeProvider={activeSearchProvider} planQuery={planQuery} activeQuery={activeSearchQuery} action=repair");
            activeSearchProvider = planProvider;
            activeSearchQuery = planQuery;
        }

        /// <summary>
        /// Handles one results page of a cycle: drops it when the run stopped, the cycle is stale or
        /// already handled; sends a Bing verification page to the Bing wait; parses the page, where
        /// a Google challenge starts the manual verification wait; merges the rows, judges the plan
        /// and then requests the next page, activates the next plan or ends the run.
        /// </summary>
        private async Task ParseAndHandlePageAsync(int cycleId, int epoch, int pageStart, string url, string html)
        {
            if (!_runActive || !keepRunning) return;
            if (cycleId != _pageCycleId || epoch != _navigationEpoch || _processingCycleId == cycleId)
            {
                LogExtractor($"Parse dropped cycleId={cycleId}->{_pageCycleId} epoch={epoch}->{_navigationEpoch} processingCycleId={_processingCycleId} reason=stale_or_handled");
                return;
            }
            _processingCycleId = cycleId;
            html = html ?? "";
            string provider = NormalizeProvider(activeSearchProvider);

            if (provider == "bing" && IsBingChallengePage(html))
            {
                // The user may navigate while verifying, so the page timeout must not send the
                // browser away; the wait parses the page itself once it is solved.
                StopPageTimeoutWatch();
                UpdateRunStatusMessage("Bing verification required. Please complete it in the browser window.");
                await WaitForBingChallengeResolutionAsync(cycleId, url, 60000);
                return;
            }

            ParsePageResult result;
            try
            {
                result = ParseCurrentResultsPage(html, url);
            }
            catch (InvalidOperationException ex) when (ex.Message == "google_challenge_interrupt_page")
            {
                // The timer tick (HandleGoogleChallengeTimeoutIfNeeded) resumes this cycle once the
                // results page is back, so the cycle is left unhandled.
                _processingCycleId = -1;
                _googleChallengeActive = true;
                _googleChallengeDetectedAtUtc = DateTime.UtcNow;
                _googleChallengeCaptchaWidgetVisibilityKnown = !string.IsNullOrWhiteSpace(html);
                _googleChallengeCaptchaWidgetVisible = html.IndexOf("captcha", StringComparison.OrdinalIgnoreCase) >= 0;
                SetCycleState(ExtractorCycleState.GoogleChallengePending, "google_challenge_detected");
                if (!_googleChallengeShownLogged)
                {
                    _googleChallengeShownLogged = true;
                    LogExtractor($"Google challenge detected cycleId={cycleId} pageStart={pageStart} url={url} captchaWidgetVisible={_googleChallengeCaptchaWidgetVisible}");
                }
                UpdateRunStatusMessage("Google verification required. Please complete the verification in the browser window.");
                return;
            }

            SetCycleState(ExtractorCycleState.UpdatingGrid, "apply_parsed_rows");
            var summary = ApplyRowsToModelAndGrid(result.Rows, cycleId, pageStart);
            _consecutivePageFailures = 0;
            _pagesVisitedInCurrentPlan++;
            _providersAttempted.Add(provider);
            var plan = _currentSearchPlanIndex >= 0 && _currentSearchPlanIndex < _searchPlans.Count ? _searchPlans[_currentSearchPlanIndex] : null;
            if (plan != null) _plansAttempted.Add(plan.Label);

            string abandonReason;
            bool abandon = ShouldAbandonPlanEarly(result, plan, summary.AddedRows, out abandonReason);
            LogPlanQuality(plan, result, summary.AddedRows, abandon, abandonReason);

            if (result.HasNextPage && !abandon && _pagesVisitedInCurrentPlan < (plan != null ? plan.MaxPages : 1))
            {
                pageIndex += 10;
                await AdvanceAndNavigateAsync("next_page");
                return;
            }

            string reason = abandon ? "plan_abandoned_" + abandonReason : "plan_pages_done";
            if (TryAdvanceToNextSearchPlan(reason)) return;
            if (_runTotalRowsAdded > 0)
                CompleteRun(ExtractorCycleState.Completed, "all_plans_done");
            else
                CompleteNoUsefulResults("all_plans_done");
        }

        /// <summary>
        /// Called each timer tick while a manual Google challenge is pending. When the browser shows
        /// a Google results page again it clears the challenge and handles that page for the current
        /// cycle; past the manual timeout (or the shorter one when no captcha widget is on the page)
        /// it abandons Google for the run and switches provider.
        /// </summary>
        private async void HandleGoogleChallengeTimeoutIfNeeded(string url, string source)
        {
            if (!_googleChallengeActive) return;
            try
            {
                string html = await CaptureCurrentHtmlAsync();
                if (!_googleChallengeActive) return;
                if (!string.IsNullOrWhiteSpace(html))
                {
                    _lastPageHtml = html;
                    _googleChallengeCaptchaWidgetVisibilityKnown = true;
                    _googleChallengeCaptchaWidgetVisible = html.IndexOf("captcha", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                if (IsRealGoogleResultsPage(url, html) || (IsLikelyGoogleSearchPage(url) && !IsGoogleChallengePage()))
                {
                    _googleChallengeActive = false;
                    _googleChallengeShownLogged = false;
                    _googleChallengeManualWaitLogged = false;
                    _googleChallengeDetectedAtUtc = DateTime.MinValue;
                    _googleChallengeCaptchaWidgetVisibilityKnown = false;
                    _googleChallengeCaptchaWidgetVisible = false;
                    LogExtractor($"Google challenge resolved source={source} cycleId={_pageCycleId} url={url}");
                    UpdateRunStatusMessage("Google verification solved. Resuming...");
                    SetCycleState(ExtractorCycleState.Parsing, "google_challenge_resolved");
                    await ParseAndHandlePageAsync(_pageCycleId, _navigationEpoch, _currentCyclePageStart, url, html);
                    return;
                }

                if (!_googleChallengeManualWaitLogged)
                {
                    _googleChallengeManualWaitLogged = true;
                    LogExtractor($"Google challenge manual wait source={source} cycleId={_pageCycleId} url={url} captchaWidgetVisible={_googleChallengeCaptchaWidgetVisible}");
                }
                bool noWidget = _googleChallengeCaptchaWidgetVisibilityKnown && !_googleChallengeCaptchaWidgetVisible;
                double elapsedMs = (DateTime.UtcNow - _googleChallengeDetectedAtUtc).TotalMilliseconds;
                if (elapsedMs >= (noWidget ? _googleChallengeNoWidgetTimeoutMs : _googleChallengeManualTimeoutMs))
                {
                    AbandonGoogleForRunAndSwitchToBing(noWidget ? "challenge_no_widget_timeout" : "challenge_manual_timeout", url);
                }
            }
            catch (Exception ex)
            {
                LogExtractor("Google challenge handling error source=" + source + ": " + ex.Message);
                HandlePageFailureAndContinue("google_challenge_resume_error");
            }
        }
    }
}
