/*
 * Judges search-result pages, paces paging across providers and picks phone numbers out of page
 * text. After a navigation, IsDomReadyForParse checks the page against the active provider,
 * ClassifyResultsPage sorts it as challenge, empty, no-results or normal, and
 * ShouldAbandonPlanEarly with LogPlanQuality decide and record whether the current plan deserves
 * more pages. AdvanceAndNavigateAsync then waits and navigates unless a Google challenge is
 * pending, and CompleteRun closes the run after one hand-off to deep enrichment.
 * ResetRunScopedState returns the counters, plans and result tables all of these share to their
 * starting values between runs.
 */
using System;
using System.Linq;
using WaAutoReplyBot;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using HtmlAgilityPack;
using System.Security.Policy;
using System.Diagnostics.Eventing.Reader;
using System.Web;
using System.Runtime;
using System.Management;
using System.IO.Compression;
using System.Net.Http;
using System.Data.SqlTypes;
using WASender.enums;

namespace WASender
{
    public partial class SocialMediaExtractor : WaAutoReplyBot.MyMaterialForm
    {
        /// <summary>
        /// Moves the run to the next page. It proceeds only when both _runActive and keepRunning are
        /// true, refuses while a manual Google challenge is pending on the Google provider, and
        /// then waits ComputePageDelayMs before calling NavigateBrowser. If the delay is cancelled
        /// through _runCts, or throws for any other reason, the method returns without navigating,
        /// so a stopped run never issues one more request.
        /// </summary>
        private async Task AdvanceAndNavigateAsync(string reason) {
            if (!_runActive || !keepRunning) return;
            // Only Google paging is blocked by this check; with another provider active, a
            // leftover _googleChallengeActive flag does not stop paging. The cycle state is set to
            // GoogleChallengePending rather than AdvancingPage, so the page start is left
            // unchanged.
            if (_googleChallengeActive && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase)) {
                SetCycleState(ExtractorCycleState.GoogleChallengePending, "challenge_wait_advance_blocked");
                LogExtractor("Page advance blocked during manual Google challenge wait reason=" + reason + " cycleId=" + _pageCycleId);
                LogExtractor("challenge_state_blocks_page_advance=true cycleId=" + _pageCycleId + " pageStart=" + _currentCyclePageStart + " reason=advance_blocked");
                return;
            }
            SetCycleState(ExtractorCycleState.AdvancingPage, reason);
            // A zero or negative delay skips the wait and navigates at once.
            int delayMs = ComputePageDelayMs();
            if (delayMs > 0) {
                try { await Task.Delay(delayMs, _runCts?.Token ?? System.Threading.CancellationToken.None); } catch { return; }
            }
            NavigateBrowser();
        }

        /// <summary>
        /// Ends a run, or defers the end. The first call after rows were found starts deep
        /// enrichment and returns without clearing _runActive, so the run stays live while
        /// enrichment works. Because _enrichmentRunning is set before the hand-off, a later call
        /// skips that branch and goes on to the final summary.
        /// </summary>
        private void CompleteRun(ExtractorCycleState endState, string reason) {
            // The page timeout watch is stopped first so a late timeout cannot act on a run that
            // is finishing.
            StopPageTimeoutWatch();
            SetCycleState(endState, reason);
            int emailRows = 0;
            int phoneRows = 0;
            // Email and phone counts are taken under _modelLock, the same lock ResetRunScopedState
            // holds when it clears _resultByKey.
            lock (_modelLock) {
                emailRows = _resultByKey.Values.Count(x => !string.IsNullOrWhiteSpace(x.email));
                phoneRows = _resultByKey.Values.Count(x => !string.IsNullOrWhiteSpace(x.mobileNumber));
            }

            // Enrichment starts only when search added rows, none is running and no row has been
            // attempted yet. The logged queue size is capped by _maxDeepEnrichRows; for example,
            // 40 rows added with a cap of 25 logs 25.
            if (_runTotalRowsAdded > 0 && !_enrichmentRunning && _enrichmentRowsAttempted == 0) {
                _enrichmentRunning = true;
                LogExtractor("DEEP_ENRICHMENT_QUEUE_BUILT rowsToEnrich=" + Math.Min(_maxDeepEnrichRows, _runTotalRowsAdded));
                UpdateRunStatusMessage("Enriching results... (" + _runTotalRowsAdded + " rows found)");
                // The task is started without awaiting, so this method returns at once and the
                // task's result is discarded.
                _ = RunDeepEnrichmentAsync(reason);
                return;
            }

            // From here the run is finished, and clearing both flags makes AdvanceAndNavigateAsync
            // refuse any further navigation.
            _runActive = false;
            keepRunning = false;
            stopProgressbar();
            // A Failed end state leaves the campaign paused, and every other end state marks it
            // complete.
            ChangeCampStatus(endState == ExtractorCycleState.Failed ? WASender.enums.CampaignStatusEnum.Pause : WASender.enums.CampaignStatusEnum.Complete);
            // mainFailureReason reports the completion reason only when no row was added; a run
            // with rows logs none even if it ended on a failure.
            LogExtractor(
                "RUN_FINAL_SUMMARY" +
                " totalPlansBuilt=" + _searchPlans.Count +
                " googleNoResultStreak=" + _googleNoResultStreak +
                " trueNoResultsCount=" + _runTrueNoResultsCount +
                " searchRowsAdded=" + _runTotalRowsAdded +
                " deepEnrichmentAttempted=" + _enrichmentRowsAttempted +
                " deepEnrichmentSucceeded=" + _enrichmentRowsSucceeded +
                " rowsWithEmail=" + emailRows +
                " rowsWithMobile=" + phoneRows +
                " finalGridRows=" + _resultByKey.Count +
                " providersAttempted=" + string.Join(",", _providersAttempted) +
                " mainFailureReason=" + (_runTotalRowsAdded == 0 ? reason : "none"));
            // The status message mentions enrichment only when at least one row was enriched. For
            // example, 12 rows with 3 enriched gives "Completed: 12 results found, 3 enriched."
            if (_runTotalRowsAdded > 0) {
                LogExtractor("RUN_COMPLETED_WITH_ROWS totalRows=" + _runTotalRowsAdded + " enriched=" + _enrichmentRowsSucceeded);
                UpdateRunStatusMessage("Completed: " + _runTotalRowsAdded + " results found" + (_enrichmentRowsSucceeded > 0 ? $", {_enrichmentRowsSucceeded} enriched" : "") + ".");
            } else {
                LogExtractor("RUN_COMPLETED_ZERO_ROWS reason=" + reason);
                UpdateRunStatusMessage("Completed: no results found. Try broader keyword or different location.");
            }
            LogExtractor("Completion reason=" + reason + " provider=" + activeSearchProvider + " pageStart=" + pageIndex.ToString() + " totalRows=" + _resultByKey.Count.ToString());
            LogExtractor("Run summary parsedContainers=" + _runTotalParsedContainers +
                " candidateRows=" + _runTotalCandidateRows +
                " rowsAdded=" + _runTotalRowsAdded +
                " rowsEnriched=" + _runTotalRowsEnriched +
                " rowsWithEmail=" + emailRows +
                " rowsWithPhone=" + phoneRows +
                " enrichmentBlocked=" + _runEnrichmentBlockedCount +
                " providerUrlMismatch=" + _runProviderUrlMismatchCount +
                " googleLinkMissingSkips=" + _runGoogleLinkMissingSkipCount +
                " unsupportedTargetCount=" + _runUnsupportedTargetCount +
                " uiChromeRejected=" + _runUiChromeRejectedCount +
                " svgIconRejected=" + _runSvgIconRejectedCount +
                " parserFailureChromePollution=" + _runParserChromePollutionCount +
                " trueNoResultsCount=" + _runTrueNoResultsCount +
                " validCandidateRows=" + _runTotalCandidateRows +
                " exportRowCount=" + _runExportRowCount +
                " providersAttempted=" + string.Join(",", _providersAttempted) +
                " plansAttempted=" + string.Join(",", _plansAttempted) +
                " requestedUrl=" + _lastRequestedSearchUrl +
                " confirmedUrl=" + _lastConfirmedResultsUrl);
            // Platforms missing from _platformCandidateFound are logged as 0 instead of failing on
            // the dictionary lookup.
            LogExtractor("Platform summary facebook_candidates_found=" + (_platformCandidateFound.ContainsKey("facebook") ? _platformCandidateFound["facebook"] : 0) +
                " instagram_candidates_found=" + (_platformCandidateFound.ContainsKey("instagram") ? _platformCandidateFound["instagram"] : 0) +
                " linkedin_candidates_found=" + (_platformCandidateFound.ContainsKey("linkedin") ? _platformCandidateFound["linkedin"] : 0) +
                " link_missing_by_platform=" + FormatPlatformCounters(_platformLinkMissingSkips) +
                " parser_normalization_failures_by_platform=" + FormatPlatformCounters(_platformParserNormalizationFailures));
            // In Facebook/Instagram mode, a run with LinkedIn candidates but zero Facebook plus
            // Instagram candidates overwrites the completion message. For example, linkedin 4,
            // facebook 0 and instagram 0 shows the imbalance notice.
            if (IsFacebookInstagramMode()) {
                int liCandidates = _platformCandidateFound.ContainsKey("linkedin") ? _platformCandidateFound["linkedin"] : 0;
                int fbIgCandidates = (_platformCandidateFound.ContainsKey("facebook") ? _platformCandidateFound["facebook"] : 0) +
                                     (_platformCandidateFound.ContainsKey("instagram") ? _platformCandidateFound["instagram"] : 0);
                if (liCandidates > 0 && fbIgCandidates == 0) {
                    UpdateRunStatusMessage("Completed with platform recall imbalance (LinkedIn found, Facebook/Instagram missing).");
                    LogExtractor("platform_recall_imbalance selectedSite=" + _selectedSocialSiteKey + " facebookCandidates=0 instagramCandidates=0 linkedinCandidates=" + liCandidates);
                }
            }
        }

        /// <summary>
        /// Returns every per-run field to its starting value so no counter, plan, challenge flag or
        /// result from a previous run leaks into the next. Region, host and language fields go back
        /// to the Google defaults, the selected site goes back to facebook, and the search profile
        /// goes back to DomainIdentity.
        /// </summary>
        private void ResetRunScopedState() {
            _consecutivePageFailures = 0;
            _pageCycleId = 0;
            _currentCyclePageStart = 0;
            // Set to -1, a value distinct from the reset _pageCycleId of 0, so the two do not
            // compare equal before any cycle is processed.
            _processingCycleId = -1;
            _resolvedCountrySource = "";
            _requestedMobilePrefixes = new List<string>();
            _displayPrefix = "";
            _keywordIntentTokens = new List<string>();
            _keywordTermsForRun = new List<string>();
            _mergedEmailDomainsForRun = new List<string>();
            _requestedLocation = "";
            _selectedSocialSiteKey = "facebook";
            _selectedSocialSiteDomains = new List<string>();
            _regionCountryIso2 = "";
            _bingMarket = "";
            _googleHost = "www.google.com";
            _googleGl = "";
            _googleCr = "";
            _googleHl = "en";
            _bingCc = "";
            _searchPlans.Clear();
            _currentSearchPlanIndex = 0;
            _pagesVisitedInCurrentPlan = 0;
            _activeSearchProfile = SearchProfile.DomainIdentity;
            _activePlanDomains = new List<string>();
            _lastRequestedSearchUrl = "";
            _lastConfirmedResultsUrl = "";
            _googleChallengeActive = false;
            _googleChallengeShownLogged = false;
            _googleChallengeManualWaitLogged = false;
            // DateTime.MinValue marks that no challenge has been seen in this run.
            _googleChallengeDetectedAtUtc = DateTime.MinValue;
            _googleChallengeCaptchaWidgetVisibilityKnown = false;
            _googleChallengeCaptchaWidgetVisible = false;
            _providerUsefulRows = 0;
            _providerContactHits = 0;
            _lastPageHtml = "";
            _lastNavigationId = 0;
            _platformModeForRun = "default_structured";
            _keywordClassForRun = KeywordClass.General;
            _runTotalParsedContainers = 0;
            _runTotalCandidateRows = 0;
            _runTotalRowsAdded = 0;
            _runTotalRowsEnriched = 0;
            _runEnrichmentBlockedCount = 0;
            _runProviderUrlMismatchCount = 0;
            _runGoogleLinkMissingSkipCount = 0;
            _runUnsupportedTargetCount = 0;
            _runExportRowCount = 0;
            _runUiChromeRejectedCount = 0;
            _runSvgIconRejectedCount = 0;
            _runParserChromePollutionCount = 0;
            _runTrueNoResultsCount = 0;
            _googleNoResultStreak = 0;
            _navigationEpoch = 0;
            _expectedNavigationUrl = "";
            _expectedProvider = "";
            _enrichmentRunning = false;
            _enrichmentRowsAttempted = 0;
            _enrichmentRowsSucceeded = 0;
            _runStartedAtUtc = DateTime.MinValue;
            _providersAttempted.Clear();
            _plansAttempted.Clear();
            _siteBroadenFallbackActivated = false;
            _platformCandidateFound.Clear();
            _platformLinkMissingSkips.Clear();
            _platformParserNormalizationFailures.Clear();
            _gridDedup.Clear();
            _gridRowByKey.Clear();
            _rowKeyByBaseIdentity.Clear();
            // The result dictionary is cleared under _modelLock, the lock CompleteRun takes to
            // count rows, while the grid lookup tables above are cleared without it.
            lock (_modelLock) {
                _resultByKey.Clear();
            }
        }

        /// <summary>
        /// Maps a provider name case-insensitively to one of four keys; anything else, including
        /// null or empty, becomes google. For example, "Bing" gives bing and "duckduckgo" gives
        /// google.
        /// </summary>
        private static string NormalizeProvider(string provider)
        {
            if (string.Equals(provider, "bing", StringComparison.OrdinalIgnoreCase))
                return "bing";
            if (string.Equals(provider, "yahoo", StringComparison.OrdinalIgnoreCase))
                return "yahoo";
            if (string.Equals(provider, "baidu", StringComparison.OrdinalIgnoreCase))
                return "baidu";
            return "google";
        }

        /// <summary>
        /// Tests the URL by substring only. Google needs both "google." and "/search" anywhere in
        /// the URL, so a country host such as google.co.uk/search also passes. The other providers
        /// need their fixed host-and-path text.
        /// </summary>
        private static bool IsSearchResultsUrl(string url, string provider) {
            if (string.IsNullOrWhiteSpace(url)) return false;
            var p = NormalizeProvider(provider);
            if (p == "bing") return url.IndexOf("bing.com/search", StringComparison.OrdinalIgnoreCase) >= 0;
            if (p == "yahoo") return url.IndexOf("search.yahoo.com/search", StringComparison.OrdinalIgnoreCase) >= 0;
            if (p == "baidu") return url.IndexOf("baidu.com/s", StringComparison.OrdinalIgnoreCase) >= 0;
            return url.IndexOf("google.", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   url.IndexOf("/search", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Treats blank pages, sign-in flows under /fd/auth/ and silent interactive requests as
        /// navigations that carry no results, so the readiness checks reject them before reading
        /// any HTML.
        /// </summary>
        private static bool IsIgnoredNavigation(string url) {
            if (string.IsNullOrWhiteSpace(url)) return true;
            if (url.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.IndexOf("bing.com/fd/auth/signin", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (url.IndexOf("/fd/auth/", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (url.IndexOf("action=interactive", StringComparison.OrdinalIgnoreCase) >= 0 &&
                url.IndexOf("issilent=true", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Null HTML loads as an empty document, so callers can query DocumentNode without a null
        /// check.
        /// </summary>
        private static HtmlAgilityPack.HtmlDocument LoadHtmlDoc(string html) {
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html ?? "");
            return doc;
        }

        /// <summary>
        /// A Bing page counts as real only when the URL is a non-ignored Bing search URL, the body
        /// has visible text, and either the b_results element or one of the listed result
        /// containers exists.
        /// </summary>
        private static bool IsRealBingResultsPage(string url, string html) {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(html)) return false;
            if (IsIgnoredNavigation(url)) return false;
            if (url.IndexOf("bing.com/search", StringComparison.OrdinalIgnoreCase) < 0) return false;
            var doc = LoadHtmlDoc(html);
            var bodyText = (doc.DocumentNode?.InnerText ?? "").Trim();
            if (string.IsNullOrWhiteSpace(bodyText)) return false;
            if (doc.GetElementbyId("b_results") != null) return true;
            var anyResults = doc.DocumentNode.SelectSingleNode("//li[contains(@class,'b_algo')] | //div[contains(@class,'b_algo')] | //div[contains(@class,'b_content')]");
            return anyResults != null;
        }

        /// <summary>
        /// Unlike the Bing and Google checks, this one does not consult IsIgnoredNavigation. Any h3
        /// link is accepted as a result when the web and results ids are absent.
        /// </summary>
        private static bool IsRealYahooResultsPage(string url, string html) {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(html)) return false;
            if (url.IndexOf("search.yahoo.com/search", StringComparison.OrdinalIgnoreCase) < 0) return false;
            var doc = LoadHtmlDoc(html);
            if (doc.GetElementbyId("web") != null || doc.GetElementbyId("results") != null) return true;
            return doc.DocumentNode.SelectSingleNode("//h3//a") != null;
        }

        /// <summary>
        /// Accepts a Baidu page that has the content_left container or, failing that, any h3 link.
        /// </summary>
        private static bool IsRealBaiduResultsPage(string url, string html) {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(html)) return false;
            if (url.IndexOf("baidu.com/s", StringComparison.OrdinalIgnoreCase) < 0) return false;
            var doc = LoadHtmlDoc(html);
            if (doc.GetElementbyId("content_left") != null) return true;
            return doc.DocumentNode.SelectSingleNode("//h3[contains(@class,'t')]//a | //h3//a") != null;
        }

        /// <summary>
        /// Rejects challenge URLs and block-page wording before looking for results, so a block
        /// page that still contains a search container is never taken as real. Text is lower-cased
        /// so the phrase checks ignore case.
        /// </summary>
        private bool IsRealGoogleResultsPage(string url, string html) {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(html)) return false;
            if (IsIgnoredNavigation(url)) return false;
            if (!IsSearchResultsUrl(url, "google")) return false;
            if (IsGoogleChallengeUrl(url)) return false;
            var doc = LoadHtmlDoc(html);
            var bodyText = (doc.DocumentNode?.InnerText ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(bodyText)) return false;
            if (bodyText.Contains("trouble accessing google search") ||
                bodyText.Contains("detected unusual traffic") ||
                bodyText.Contains("unusual traffic from your computer network")) return false;

            // The search element alone is enough. Otherwise any div whose class contains one of
            // the listed fragments counts, because the match uses contains.
            if (doc.GetElementbyId("search") != null) return true;
            var anyResults = doc.DocumentNode.SelectSingleNode("//div[contains(@class,'MjjYud')] | //div[contains(@class,'tF2Cxc')] | //div[contains(@class,'g')]");
            return anyResults != null;
        }

        /// <summary>
        /// Picks the provider check from activeSearchProvider rather than from the URL, so a page
        /// from a different engine fails the check. Any exception from HTML parsing is reported as
        /// not ready instead of escaping.
        /// </summary>
        private bool IsDomReadyForParse(string url, string html) {
            try {
                if (string.IsNullOrWhiteSpace(html)) return false;
                if (IsIgnoredNavigation(url)) return false;
                var provider = NormalizeProvider(activeSearchProvider);
                if (provider == "bing") return IsRealBingResultsPage(url, html);
                if (provider == "yahoo") return IsRealYahooResultsPage(url, html);
                if (provider == "baidu") return IsRealBaiduResultsPage(url, html);
                return IsRealGoogleResultsPage(url, html);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when no-results wording is present and no result container is found,
        /// so a page that shows both is treated as having results. Only Google and Bing are
        /// checked; Yahoo and Baidu always return false, as do empty HTML and any parsing
        /// exception.
        /// </summary>
        private bool TryDetectNoResultsPage(string provider, string url, string html, out string reason) {
            reason = "";
            if (string.IsNullOrWhiteSpace(html)) {
                reason = "empty_html";
                return false;
            }
            try {
                var normalizedProvider = NormalizeProvider(provider);
                var doc = LoadHtmlDoc(html);
                // Whitespace is collapsed to single spaces so a phrase broken across lines or
                // indentation in the markup still matches.
                var lower = Regex.Replace(html.ToLowerInvariant(), "\\s+", " ");
                if (normalizedProvider == "google") {
                    bool noResultsText = lower.Contains("did not match any documents") ||
                                         lower.Contains("no results found for") ||
                                         lower.Contains("your search -");
                    if (!noResultsText) return false;
                    // Result rows inside the search container override the wording, so a no-match
                    // notice shown above suggested results does not count as an empty page.
                    var linkRows = doc.DocumentNode.SelectSingleNode("//div[@id='search']//div[contains(@class,'MjjYud') or contains(@class,'tF2Cxc') or contains(@class,'g')]//h3 | //div[@id='search']//div[.//h3 and .//a[@href]]");
                    if (linkRows != null) {
                        LogExtractor("NO_RESULTS_DETECTOR_SKIPPED_BECAUSE_LINKS_FOUND provider=google url=" + url + " noResultsTextFound=true resultContainersFound=true");
                        return false;
                    }
                    reason = "google_no_results";
                    LogExtractor("TRUE_NO_RESULTS_CONFIRMED provider=google reason=" + reason + " url=" + url);
                    return true;
                }
                if (normalizedProvider == "bing") {
                    // For Bing, the b_no element decides on its own when no b_algo item exists. If
                    // b_algo items are also present, the check falls through to the wording test
                    // below.
                    var bNo = doc.GetElementbyId("b_no");
                    if (bNo != null) {
                        var bAlgo = doc.DocumentNode.SelectSingleNode("//li[contains(@class,'b_algo')]");
                        if (bAlgo == null) {
                            reason = "bing_no_results_b_no";
                            LogExtractor("TRUE_NO_RESULTS_CONFIRMED provider=bing reason=" + reason + " url=" + url);
                            return true;
                        }
                        LogExtractor("NO_RESULTS_DETECTOR_SKIPPED_BECAUSE_LINKS_FOUND provider=bing url=" + url + " b_no_present=true b_algo_also_present=true");
                    }
                    bool noResultsText = lower.Contains("there are no results for") || lower.Contains("no results found for");
                    if (!noResultsText) return false;
                    var linkRows = doc.DocumentNode.SelectSingleNode("//li[contains(@class,'b_algo')] | //div[contains(@class,'b_algo')] | //ol[@id='b_results']//li[.//h2//a]");
                    if (linkRows != null) {
                        LogExtractor("NO_RESULTS_DETECTOR_SKIPPED_BECAUSE_LINKS_FOUND provider=bing url=" + url + " noResultsTextFound=true bingContainersFound=true");
                        return false;
                    }
                    reason = "bing_no_results";
                    LogExtractor("TRUE_NO_RESULTS_CONFIRMED provider=bing reason=" + reason + " url=" + url);
                    return true;
                }
            }
            catch {
                // keep conservative fallback
            }
            return false;
        }

        /// <summary>
        /// Looks for linked result cards on a page already judged empty. Yahoo, Baidu and parse
        /// errors give false.
        /// </summary>
        private bool HasAlternativeResultCards(string provider, string html) {
            try {
                var doc = LoadHtmlDoc(html);
                var normalizedProvider = NormalizeProvider(provider);
                if (normalizedProvider == "google")
                    return doc.DocumentNode.SelectSingleNode("//div[@id='search']//div[.//h3 and .//a[@href]]") != null;
                if (normalizedProvider == "bing")
                    return doc.DocumentNode.SelectSingleNode("//li[contains(@class,'b_algo') and .//a[@href]] | //div[@id='b_results']//li[contains(@class,'b_algo')] | //ol[@id='b_results']//li[.//h2//a or .//a[@href]]") != null;
            }
            catch {
                // best-effort safety
            }
            return false;
        }

        /// <summary>
        /// Returns one of five string labels, checked in a fixed order: challenge (Google only),
        /// then empty HTML as parser_failure, then no-results split by whether alternative cards
        /// exist, and otherwise normal_results_page. The challenge test runs first, so a challenge
        /// page is never classified by its content.
        /// </summary>
        private string ClassifyResultsPage(string provider, string currentUrl, string html, out string reason) {
            reason = "";
            // IsGoogleChallengePage takes no URL or HTML, so this test depends on state other than
            // the arguments passed in.
            if (string.Equals(provider, "google", StringComparison.OrdinalIgnoreCase) && IsGoogleChallengePage()) {
                reason = "challenge_detected";
                return "challenge_page";
            }
            if (string.IsNullOrWhiteSpace(html)) {
                reason = "empty_html";
                return "parser_failure";
            }
            string noResultsReason;
            if (TryDetectNoResultsPage(provider, currentUrl, html, out noResultsReason)) {
                if (HasAlternativeResultCards(provider, html)) {
                    reason = noResultsReason;
                    return "no_results_with_alternative_results";
                }
                reason = noResultsReason;
                return "true_no_results_page";
            }
            reason = "results_detected";
            return "normal_results_page";
        }

        /// <summary>
        /// Drops a plan only on its first page (_pagesVisitedInCurrentPlan of 0 or 1); from the
        /// second page on it always returns false. The checks run in order, so no-results outranks
        /// parser failure, which outranks the Bing and restrictive-label rules.
        /// </summary>
        private bool ShouldAbandonPlanEarly(ParsePageResult result, SearchQueryPlan plan, int rowsAddedThisPage, out string reason) {
            reason = "";
            if (result == null || plan == null) return false;
            if (_pagesVisitedInCurrentPlan > 1) return false;
            if (result.NoResultsDetected) {
                reason = "no_results_page_detected";
                return true;
            }
            if (result.ParserNormalizationFailure) {
                reason = "parser_normalization_failure";
                return true;
            }
            // This Bing rule applies when containers were seen but none yielded a link and no
            // candidate row was built. For example, RowsSeen 10, RowsWithLink 0 and Rows 0
            // abandons the plan.
            if (string.Equals(NormalizeProvider(plan.Provider), "bing", StringComparison.OrdinalIgnoreCase) &&
                result.RowsSeen > 0 && result.RowsWithLink == 0 && result.Rows.Count == 0) {
                reason = "bing_page1_zero_candidates";
                return true;
            }
            // Plans labelled contact_email, phone_messaging or business_profile are abandoned when
            // page one gives no candidate and adds no row.
            if ((string.Equals(plan.Label, "contact_email", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(plan.Label, "phone_messaging", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(plan.Label, "business_profile", StringComparison.OrdinalIgnoreCase)) &&
                result.Rows.Count == 0 && rowsAddedThisPage == 0) {
                reason = "over_restrictive_plan_page1_zero_candidates";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes one log line per parsed page. failType takes the first matching cause in this
        /// order: true no-results, parser failure, the relevance filter removing every linked row,
        /// then an abandon reason containing over_restrictive. The plan's first domain is logged,
        /// or an empty string when the plan has none.
        /// </summary>
        private void LogPlanQuality(SearchQueryPlan plan, ParsePageResult result, int rowsAddedThisPage, bool abandonedEarly, string abandonReason) {
            if (plan == null || result == null) return;
            string failType = "none";
            if (result.NoResultsDetected) failType = "true_no_results_page";
            else if (result.ParserNormalizationFailure) failType = "parser_normalization_failure";
            else if (result.RowsWithLink > 0 && result.Rows.Count == 0 && result.RowsRejectedByRelevance > 0) failType = "zero_candidate_relevance_filter";
            else if (!string.IsNullOrWhiteSpace(abandonReason) && abandonReason.IndexOf("over_restrictive", StringComparison.OrdinalIgnoreCase) >= 0) failType = "over_restrictive_query";
            LogExtractor("Plan quality label=" + plan.Label + " selectedSite=" + _selectedSocialSiteKey + " passType=" + (_isFallbackBroadenedPass ? "fallback_broadened" : "initial_selected_site") + " domain=" + ((plan.Domains != null && plan.Domains.Count > 0) ? plan.Domains[0] : "") + " platformMode=" + _platformModeForRun + " keywordClass=" + _keywordClassForRun + " provider=" + NormalizeProvider(plan.Provider) + " query=" + plan.Query + " page=" + _pagesVisitedInCurrentPlan + " noResultsDetected=" + result.NoResultsDetected + " noResultsReason=" + result.NoResultsReason + " parserNormalizationFailure=" + result.ParserNormalizationFailure + " parserFailureReason=" + result.ParserFailureReason + " failType=" + failType + " containers=" + result.Containers + " rowsSeen=" + result.RowsSeen + " rowsWithLink=" + result.RowsWithLink + " candidateRows=" + result.Rows.Count + " rowsAdded=" + rowsAddedThisPage + " rowsRejectedByRelevance=" + result.RowsRejectedByRelevance + " out_of_domain_results=" + result.OutOfDomainResults + " abandonedEarly=" + abandonedEarly + " abandonReason=" + abandonReason);
        }

        /// <summary>
        /// Returns true at the first anchor that matches the provider's pagination hints: an id, a
        /// class fragment, text containing next, or a paging parameter in the href. These are loose
        /// substring tests; for Baidu, any class containing the letter n counts. Parse errors and
        /// pages with no anchors return false.
        /// </summary>
        private bool HasNextPageForProvider(string provider, string html) {
            try {
                var doc = LoadHtmlDoc(html);
                var nodes = doc.DocumentNode.SelectNodes("//a");
                if (nodes == null) return false;
                var normalizedProvider = NormalizeProvider(provider);
                foreach (var n in nodes) {
                    var href = n.GetAttributeValue("href", "");
                    var txt = (n.InnerText ?? "").Trim().ToLowerInvariant();
                    var cls = n.GetAttributeValue("class", "");
                    var id = n.GetAttributeValue("id", "");
                    var title = n.GetAttributeValue("title", "");
                    if (normalizedProvider == "google") {
                        if (id.Equals("pnnext", StringComparison.OrdinalIgnoreCase) ||
                            cls.IndexOf("pn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt == "next" || txt.Contains("next") ||
                            href.IndexOf("start=", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    else if (normalizedProvider == "bing") {
                        if (id.Equals("sb_pagN", StringComparison.OrdinalIgnoreCase) ||
                            cls.IndexOf("sb_pagN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            cls.IndexOf("b_pag", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            cls.IndexOf("sb_pagS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            txt == "next" || txt.Contains("next") ||
                            title.IndexOf("next", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            href.IndexOf("first=", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    else if (normalizedProvider == "yahoo") {
                        if (txt == "next" || txt.Contains("next") ||
                            cls.IndexOf("next", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            href.IndexOf("&b=", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    else if (normalizedProvider == "baidu") {
                        if (txt.Contains("下一页") || txt.Contains("next") ||
                            cls.IndexOf("n", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            href.IndexOf("pn=", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
            }
            catch {
            }
            return false;
        }

        /// <summary>
        /// Only absolute http or https links pass; relative links and other schemes are rejected.
        /// </summary>
        private static bool IsValidHttpLink(string link) {
            if (string.IsNullOrWhiteSpace(link)) return false;
            return link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   link.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Anything that is not an absolute http(s) link, or whose host fails to parse, is reported
        /// as a search-engine link, so uncertain links fall on the same side as engine links. The
        /// host test is by substring, so maps.google.com also matches.
        /// </summary>
        private static bool IsSearchEngineLink(string link) {
            if (!IsValidHttpLink(link)) return true;
            try {
                var host = new Uri(link).Host.ToLowerInvariant();
                return host.Contains("google.") || host.Contains("bing.") || host.Contains("yahoo.") || host.Contains("baidu.") || host.Contains("duckduckgo.");
            }
            catch {
                return true;
            }
        }

        /// <summary>
        /// Screens a raw match before region normalization. It uses the text with its separators
        /// because several rules depend on them. Checks run in order and the first failure sets
        /// reason: empty, no digits, the int.MaxValue value, fewer than 8 or more than 15 digits,
        /// date shapes, YYYYMMDD, repeated digits, long IDs, prices, then 12-digit IDs.
        /// </summary>
        private bool TryPreFilterPhoneCandidate(string rawCandidate, out string reason) {
            reason = "";
            var raw = (rawCandidate ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw)) {
                reason = "empty";
                return false;
            }
            var digits = DigitsOnly(raw);
            if (string.IsNullOrWhiteSpace(digits)) {
                reason = "no_digits";
                return false;
            }
            // 2147483647 is int.MaxValue.
            if (digits == "2147483647") {
                reason = "sentinel_2147483647";
                return false;
            }
            // 15 digits is the E.164 maximum for a full international number.
            if (digits.Length < 8 || digits.Length > 15) {
                reason = "out_of_sane_phone_length";
                return false;
            }
            // Reject date-like tokens (YYYY-MM-DD / DD/MM/YYYY and variants).
            if (Regex.IsMatch(raw, @"\b(19|20)\d{2}[-/\.](0?[1-9]|1[0-2])[-/\.](0?[1-9]|[12]\d|3[01])\b") ||
                Regex.IsMatch(raw, @"\b(0?[1-9]|[12]\d|3[01])[-/\.](0?[1-9]|1[0-2])[-/\.](19|20)\d{2}\b")) {
                reason = "date_pattern";
                return false;
            }
            // Only 8-digit runs are tested as compact dates. "20230415" splits into year 2023,
            // month 04 and day 15 and is rejected, while "30230415" has a year above 2100 and
            // passes.
            if (digits.Length == 8) {
                var y = int.Parse(digits.Substring(0, 4));
                var m = int.Parse(digits.Substring(4, 2));
                var d = int.Parse(digits.Substring(6, 2));
                if (y >= 1900 && y <= 2100 && m >= 1 && m <= 12 && d >= 1 && d <= 31) {
                    reason = "yyyymmdd_date_like";
                    return false;
                }
            }
            // Reject obvious repeating-noise sequences.
            if (Regex.IsMatch(digits, @"^(\d)\1{7,}$")) {
                reason = "repeating_digit_noise";
                return false;
            }
            // Reject pure long-ID-like tokens (e.g. tracking/post IDs embedded in links/text)
            // Rule: 13+ digits, no international '+', and no typical phone separators.
            bool hasPhoneSeparators = Regex.IsMatch(raw, @"[\s\-\(\)\.\/]");
            bool hasInternationalPlus = raw.Contains("+");
            // For example, "1234567890123" has 13 digits, no plus and no separators, so it is
            // rejected as an ID.
            if (digits.Length >= 13 && !hasInternationalPlus && !hasPhoneSeparators) {
                reason = "tracking_or_id_like";
                LogExtractor("PHONE_REJECTED_ID_LIKE raw=" + raw + " digits=" + digits);
                return false;
            }
            // The number-shape patterns alone do not reject; a currency marker must also appear in
            // the raw text. For example, "R$ 1.234.567,89" is rejected, while "12.345.678" passes
            // this rule.
            if (Regex.IsMatch(raw, @"R?\$\s*[\d.,]+") || Regex.IsMatch(raw, @"\b\d{1,3}([.,]\d{3})+([.,]\d{2})?\b")) {
                if (raw.Contains("$") || raw.Contains("R$") || raw.Contains("USD") || raw.Contains("BRL")) {
                    reason = "price_pattern";
                    LogExtractor("PHONE_REJECTED_PRICE_LIKE raw=" + raw + " digits=" + digits);
                    return false;
                }
            }
            // This second ID rule counts only whitespace, hyphen and parentheses as separators. So
            // "1234.5678.90123", which passed the 13-digit rule because of its dots, has 13
            // digits, no plus and none of these separators, and is rejected here. A plus sign
            // anywhere exempts the candidate.
            if (digits.Length >= 12 && !hasInternationalPlus && !Regex.IsMatch(raw, @"[\s\-\(\)]")) {
                reason = "facebook_numeric_id_like";
                LogExtractor("PHONE_REJECTED_ID_LIKE raw=" + raw + " digits=" + digits);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first candidate in the text that passes both the prefilter and
        /// TryNormalizePhoneForRequestedRegion, or an empty string when none does. Every candidate
        /// is logged with its outcome.
        /// </summary>
        private string ExtractMobileFromText(string text) {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var normalizedText = NormalizeUnicodeDigits(text);
            // A match starts with an optional plus and holds 8 to 15 digits, each after at most one
            // space, dot, slash or hyphen (no line break), and never starts or ends inside a run
            // of digits. For example, "+55 11 91234-5678" matches whole, and "050 123 4567 / 055
            // 318 2046", "0501234567/0553182046" or two numbers on separate lines give two matches.
            var matches = Regex.Matches(normalizedText, @"(?<!\d)\+?\d(?:(?:[^\S\r\n]|[.\/-])?\d){7,14}(?!\d)");
            foreach (Match m in matches) {
                if (!m.Success) continue;
                // The stripped form keeps a leading plus. For example, "+55 11 91234-5678" becomes
                // "+5511912345678", which is what the region normalizer receives.
                var raw = m.Value.Replace("/", "").Replace(" ", "").Replace(".", "").Replace("-", "").Replace("(", "").Replace(")", "");
                string preFilterReason;
                // The prefilter gets the unstripped match because its date, separator and ID rules
                // need the original punctuation.
                if (!TryPreFilterPhoneCandidate(m.Value, out preFilterReason)) {
                    LogExtractor("Phone candidate prefilter rejected provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart.ToString() + " raw=" + m.Value + " normalizedRaw=" + raw + " reason=" + preFilterReason);
                    continue;
                }
                string normalized;
                string normalizeReason;
                bool isAccepted = TryNormalizePhoneForRequestedRegion(raw, out normalized, out normalizeReason);
                LogExtractor("Phone candidate check provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart.ToString() + " raw=" + raw + " normalized=" + normalized + " accepted=" + isAccepted + " reason=" + normalizeReason + " requestedPrefixes=" + string.Join(",", _requestedMobilePrefixes));
                // The loop stops at the first accepted number, so later numbers in the same text
                // are never examined.
                if (isAccepted) return normalized;
            }
            return "";
        }
    }
}
