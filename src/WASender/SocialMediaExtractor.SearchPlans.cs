/*
 * Turns the selected keyword, location and social site into an ordered list of search plans, then
 * walks that list one plan at a time, steering navigation, provider switches and the end of a run.
 * BuildSearchPlansForRun fills _searchPlans, ActivatePlan loads one plan into the shared provider,
 * query, URL and paging fields, and TryAdvanceToNextSearchPlan or TryAdvanceToNextProvider move
 * the plan index forward. Each result row passes IsRowRelevantForIntent, which drops junk links
 * and weighs a country score before it accepts the row. Page timeouts and failures feed a counter
 * that switches provider after three misses. When no plans remain, CompleteNoUsefulResults first
 * tries a single broadened pass and otherwise records why the run ended empty, while a pending
 * manual verification on the google provider freezes plan advances, provider switches and failure
 * counting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WASender
{
    public partial class SocialMediaExtractor
    {
        #region WPP Raw Search Settings

        /// <summary>
        /// Must run before ActivatePlan(0, ...), because it clears and refills _searchPlans and
        /// sets the run-level fields that later methods read: the selected site domains, the
        /// keyword class and the platform mode. A non-empty domainOverride marks the pass as
        /// broadened and replaces the site's mapped domains. A site key missing from
        /// _socialSiteDomainMap falls back to its "facebook" entry.
        /// </summary>
        private void BuildSearchPlansForRun(string selectedSite, List<string> domainOverride = null)
        {
            // Clearing first means the cap checks below count only the plans of this run.
            _searchPlans.Clear();
            _providerAllowlistForRun = BuildProviderAllowlistForRun();
            _isFallbackBroadenedPass = domainOverride != null && domainOverride.Count > 0;
            List<string> domains = domainOverride != null && domainOverride.Count > 0
                ? domainOverride
                : (_socialSiteDomainMap.ContainsKey(selectedSite) ? _socialSiteDomainMap[selectedSite] : _socialSiteDomainMap["facebook"]);
            _selectedSocialSiteKey = selectedSite;
            // ToList makes a separate list, so IsNarrowSiteSelection and the fallback plans read
            // the domains chosen here.
            _selectedSocialSiteDomains = domains.ToList();
            _keywordClassForRun = DetermineKeywordClass(GetSelectedKeyword());
            _platformModeForRun = _isFallbackBroadenedPass ? "fallback_broadened" : "selected_site_strict";

            // Double quotes are stripped so the queries below can wrap keyword and location in
            // quotes without unbalanced quotes; a null keyword or location becomes empty.
            string keyword = (GetSelectedKeyword() ?? "").Replace("\"", "").Trim();
            string location = (_requestedLocation ?? "").Replace("\"", "").Trim();
            string siteKeyword = _selectedSocialSiteKey;
            // Providers are normalized, filtered to the run allowlist and capped at
            // _maxProvidersPerRun. Because plans are grouped by provider, this order decides which
            // provider's plans are tried first.
            List<string> activeProviders = _providerOrder
                .Select(NormalizeProvider)
                .Where(p => _providerAllowlistForRun.Contains(p, StringComparer.OrdinalIgnoreCase))
                .Take(_maxProvidersPerRun)
                .ToList();

            foreach (string provider in activeProviders)
            {
                // Domains that differ only in case produce a single set of plans. With a location,
                // each domain gets up to eight plans; without one it gets five (identity,
                // quoted_keyword, contact_intent, phone_intent, page_specific). Example: keyword
                // "bakery", location "Kenya" and domain "facebook.com" give the identity query
                // "site:facebook.com bakery Kenya".
                foreach (string domain in domains.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // This break only leaves the domain loop and the provider loop keeps going,
                    // but AddPlan refuses every plan at the cap, so the total never exceeds
                    // _maxTotalPlansPerRun.
                    if (_searchPlans.Count >= _maxTotalPlansPerRun)
                        break;
                    List<string> domainDomains = new List<string> { domain };
                    // Each plan is bound to a single domain, which ActivatePlan later copies into
                    // _activePlanDomains. The main identity plan may walk 2 result pages; most
                    // variants walk only 1.
                    AddPlan(provider, SearchProfile.DomainIdentity,
                            domainDomains,
                            $"site:{domain} {keyword}" + (string.IsNullOrWhiteSpace(location) ? "" : $" {location}"),
                            2, "identity");
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        // The same site query without the location, so results whose text never
                        // names the location can still be found.
                        AddPlan(provider, SearchProfile.DomainIdentity, domainDomains,
                                $"site:{domain} {keyword}",
                                2, "identity_no_country");
                    }
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        // This query has no site: operator and uses the site key only as a plain
                        // word, e.g. facebook "bakery" "Kenya". Results can therefore come from
                        // any host and depend on the relevance filter.
                        AddPlan(provider, SearchProfile.DomainIdentity,
                                domainDomains,
                                $"{siteKeyword} \"{keyword}\" \"{location}\"",
                                2, "discovery_broad");
                    }

                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        AddPlan(provider, SearchProfile.DomainIdentity,
                                domainDomains,
                                $"\"{keyword}\" \"{location}\" \"{siteKeyword}\"",
                                1, "discovery_variant");
                    }

                    // Quoting the keyword asks the engine for the exact phrase rather than loose
                    // word matches.
                    AddPlan(provider, SearchProfile.DomainIdentity,
                            domainDomains,
                            $"site:{domain} \"{keyword}\"" + (string.IsNullOrWhiteSpace(location) ? "" : $" {location}"),
                            1, "quoted_keyword");
                    // Appending "contact" biases results toward snippets that carry contact
                    // details. The plan is tagged DomainContact so later steps can tell it apart
                    // from identity plans.
                    AddPlan(provider, SearchProfile.DomainContact,
                            domainDomains,
                            $"site:{domain} {keyword}" + (string.IsNullOrWhiteSpace(location) ? "" : $" {location}") + " contact",
                            1, "contact_intent");
                    // Appending "phone" biases toward results that show phone numbers, and the
                    // plan is tagged DomainPhone.
                    AddPlan(provider, SearchProfile.DomainPhone,
                            domainDomains,
                            $"site:{domain} {keyword}" + (string.IsNullOrWhiteSpace(location) ? "" : $" {location}") + " phone",
                            1, "phone_intent");
                    // Restricts the site: operator to the domain's /pages path.
                    AddPlan(provider, SearchProfile.DomainIdentity,
                            domainDomains,
                            $"site:{domain}/pages {keyword}" + (string.IsNullOrWhiteSpace(location) ? "" : $" {location}"),
                            1, "page_specific");
                }
            }

            // Only the strict first pass adds other sites' domains. They come after every
            // selected-site plan, so they are reached only once those plans are used up. Here the
            // loops nest domain before provider, unlike the block above, and each domain gets one
            // identity query per provider.
            if (!_isFallbackBroadenedPass)
            {
                foreach (var kv in _socialSiteDomainMap.Where(kv => !string.Equals(kv.Key, selectedSite, StringComparison.OrdinalIgnoreCase)))
                {
                    if (_searchPlans.Count >= _maxTotalPlansPerRun)
                        break;
                    foreach (string domain in kv.Value)
                    {
                        if (_searchPlans.Count >= _maxTotalPlansPerRun)
                            break;
                        foreach (string provider in activeProviders)
                        {
                            if (_searchPlans.Count >= _maxTotalPlansPerRun)
                                break;
                            AddPlan(provider, SearchProfile.DomainIdentity,
                                    new List<string> { domain },
                                    $"site:{domain} {keyword}" + (string.IsNullOrWhiteSpace(location) ? "" : $" {location}"),
                                    1, $"multi_platform_{kv.Key}");
                        }
                    }
                }
            }

            LogExtractor(
                $"Provider allowlist active=" +
                $"{string.Join(",", _providerAllowlistForRun)} selectedSite={_selectedSocialSiteKey} platformMode={_platformModeForRun} " +
                $"totalPlansBuilt={_searchPlans.Count}");
        }

        /// <summary>
        /// Central cap guard for plan building: plans over _maxTotalPlansPerRun are dropped
        /// silently. The logged index is the plan's position in _searchPlans.
        /// </summary>
        private void AddPlan(string provider, SearchProfile profile, List<string> domains, string query, int maxPages, string label)
        {
            if (_searchPlans.Count >= _maxTotalPlansPerRun)
                return;
            SearchQueryPlan queryPlan = new SearchQueryPlan
            {
                Provider = provider,
                Profile = profile,
                Domains = domains,
                Query = query,
                MaxPages = maxPages,
                Label = label
            };
            _searchPlans.Add(queryPlan);
            LogExtractor($"PLAN_BUILT index={_searchPlans.Count - 1} provider={provider} label={label} query={query}");
        }

        /// <summary>
        /// True only when the site key is facebook, instagram or linkedin and the domain list holds
        /// exactly that site's main domain. Example: key "facebook" with {"facebook.com"} gives
        /// true, while {"facebook.com", "m.facebook.com"} gives false because the count is 2.
        /// </summary>
        private bool IsNarrowSiteSelection()
        {
            return ((string.Equals(_selectedSocialSiteKey, "facebook", StringComparison.OrdinalIgnoreCase) &&
                     _selectedSocialSiteDomains.Any(d => d.Equals("facebook.com", StringComparison.OrdinalIgnoreCase))) ||
                    (string.Equals(_selectedSocialSiteKey, "instagram", StringComparison.OrdinalIgnoreCase) &&
                     _selectedSocialSiteDomains.Any(d => d.Equals("instagram.com", StringComparison.OrdinalIgnoreCase))) ||
                    (string.Equals(_selectedSocialSiteKey, "linkedin", StringComparison.OrdinalIgnoreCase) &&
                     _selectedSocialSiteDomains.Any(d => d.Equals("linkedin.com", StringComparison.OrdinalIgnoreCase)))) &&
                   _selectedSocialSiteDomains.Count == 1;
        }

        /// <summary>
        /// One-shot broadening. It returns false when it has already run, when any row was added
        /// this run, or when the selection is not narrow. Otherwise it replaces all plans with
        /// broadened queries over the selected domains and starts the first one with navigation. A
        /// true result means the run goes on instead of completing.
        /// </summary>
        private bool TryActivateSiteBroadeningFallback(string reason)
        {
            if (_siteBroadenFallbackActivated)
            {
                return false;
            }
            if (_runTotalRowsAdded > 0)
            {
                return false;
            }
            if (!IsNarrowSiteSelection())
            {
                return false;
            }
            // The flag is set before plans are built and stays set even if none are built below,
            // so broadening happens at most once per run. A later empty finish goes straight to
            // diagnosis.
            _siteBroadenFallbackActivated = true;
            _isFallbackBroadenedPass = true;
            string keyword = (GetSelectedKeyword() ?? "").Replace("\"", "").Trim();
            string location = (_requestedLocation ?? "").Replace("\"", "").Trim();
            string site = _selectedSocialSiteKey;
            _searchPlans.Clear();
            _providerAllowlistForRun = BuildProviderAllowlistForRun();
            _platformModeForRun = "fallback_broadened";

            // Most of these queries drop the site: operator and rely on domain filtering of
            // results. Example: site "instagram", keyword "bakery", location "Kenya" gives four
            // queries, the last being "site:instagram.com bakery Kenya business". facebook gets
            // five queries and linkedin three.
            List<(string Query, string Label)> broadenedQueries = new List<(string, string)>();
            broadenedQueries.Add(($"{site} {keyword} {location} business contact phone", "fallback_broad_all"));
            broadenedQueries.Add(
                ("\"" + keyword + "\" \"" + location + "\" \"" + site + "\"", "fallback_quoted_combo"));
            broadenedQueries.Add(
                ("\"" + keyword + "\" \"" + location + "\" \"WhatsApp\" \"" + site + "\"", "fallback_whatsapp_combo"));
            if (string.Equals(site, "facebook", StringComparison.OrdinalIgnoreCase))
            {
                broadenedQueries.Add(($"site:facebook.com/pages {keyword} {location}", "fallback_fb_pages"));
                broadenedQueries.Add(($"site:facebook.com/people {keyword} {location}", "fallback_fb_people"));
            }
            else if (string.Equals(site, "instagram", StringComparison.OrdinalIgnoreCase))
            {
                broadenedQueries.Add(($"site:instagram.com {keyword} {location} business", "fallback_ig_business"));
            }
            // Uses the same provider selection as BuildSearchPlansForRun, taken from the allowlist
            // rebuilt just above.
            List<string> fallbackProviders = _providerOrder
                .Select(NormalizeProvider)
                .Where(p => _providerAllowlistForRun.Contains(p, StringComparer.OrdinalIgnoreCase))
                .Take(_maxProvidersPerRun)
                .ToList();
            foreach (string provider in fallbackProviders)
            {
                foreach ((string Query, string Label) fallbackQuery in broadenedQueries)
                {
                    if (_searchPlans.Count >= _maxTotalPlansPerRun)
                        break;
                    // Plans are added directly instead of through AddPlan but keep the same cap.
                    // Each plan gets its own copy of all selected-site domains and may walk 2
                    // pages.
                    _searchPlans.Add(new SearchQueryPlan
                    {
                        Provider = provider,
                        Profile = SearchProfile.DomainIdentity,
                        Domains = _selectedSocialSiteDomains.ToList(),
                        Query = fallbackQuery.Query,
                        MaxPages = 2,
                        Label = fallbackQuery.Label
                    });
                    LogExtractor($"FALLBACK_PLAN_BUILT provider={provider} label={fallbackQuery.Label} query={fallbackQuery.Query} selectedSite={_selectedSocialSiteKey}");
                }
            }
            // No plans built, e.g. an empty allowlist, so the caller goes on to diagnose the empty
            // run.
            if (_searchPlans.Count == 0)
            {
                return false;
            }
            // The usefulness counters are cleared before the new pass so provider usefulness is
            // judged afresh.
            _providerUsefulRows = 0;
            _providerContactHits = 0;
            LogExtractor($"FALLBACK_BROADENING_TRIGGERED reason={reason} selectedSite={_selectedSocialSiteKey} plans={_searchPlans.Count}");
            // Index 0 is the first provider's "fallback_broad_all" query, and true makes
            // ActivatePlan navigate at once.
            ActivatePlan(0, $"site_broaden_fallback_{reason}", true);
            return true;
        }

        /// <summary>
        /// End path for a run with nothing useful. Broadening gets the first chance, and if it
        /// starts a new pass the run continues. Otherwise the run totals are sorted into one
        /// diagnosis, shown to the user, and the run is completed.
        /// </summary>
        private void CompleteNoUsefulResults(string reason)
        {
            if (TryActivateSiteBroadeningFallback(reason))
            {
                return;
            }
            // pureEmpty means no candidate rows and no added rows. parserOnlyNoLinks means result
            // containers were parsed but no candidate row came out of them.
            bool pureEmpty = _runTotalCandidateRows == 0 && _runTotalRowsAdded == 0;
            bool parserOnlyNoLinks = _runTotalParsedContainers > 0 && _runTotalCandidateRows == 0;
            lock (_modelLock)
            {
            }
            string diagnosedReason = "unknown";
            string friendly;
            // Order matters: a parser failure wins over an empty search. Example: 12 containers, 0
            // candidate rows and a positive no-results count give
            // parser_found_containers_but_no_links.
            if (parserOnlyNoLinks && _runTotalParsedContainers > 0)
            {
                diagnosedReason = "parser_found_containers_but_no_links";
                friendly = "Completed: search results were visible, but parser could not extract result links. Check debug log.";
            }
            else if (pureEmpty && _runTrueNoResultsCount > 0)
            {
                diagnosedReason = "search_engine_returned_no_results";
                friendly = "Completed: no matching results found for selected site/location. Try broader keyword or remove location.";
            }
            else if (pureEmpty)
            {
                diagnosedReason = "queries_too_restrictive";
                friendly = "Completed: no candidate rows found. Try broader keyword or different location.";
            }
            else
            {
                diagnosedReason = "no_usable_results_after_filtering";
                friendly = "Completed: results found but filtered out because they did not match selected social media site.";
            }
            // Joins diagnosis and caller reason, e.g.
            // "completed_queries_too_restrictive_provider_issue_all_exhausted".
            string status = $"completed_{diagnosedReason}_{reason}";
            LogExtractor(
                $"RUN_ZERO_OUTPUT_DIAGNOSIS keyword={_activeRunKeyword} selectedSite={_selectedSocialSiteKey} country={_activeRunCountry} " +
                $"googleTrueNoResults={_runTrueNoResultsCount} totalParsedContainers={_runTotalParsedContainers} " +
                $"totalCandidateRows={_runTotalCandidateRows} totalRowsAdded={_runTotalRowsAdded} " +
                $"parserNormalizationFailures={FormatPlatformCounters(_platformParserNormalizationFailures)} finalReason={diagnosedReason}");
            UpdateRunStatusMessage(friendly);
            CompleteRun(ExtractorCycleState.Completed, status);
        }

        #endregion WPP Raw Search Settings

        #region WPP Raw Site Navigation & Search Helpers

        /// <summary>
        /// A null plan gives an empty query; otherwise the plan's query, or empty when it is null,
        /// is passed through _sanitiseit.
        /// </summary>
        private string BuildSearchQueryFromPlan(SearchQueryPlan plan)
        {
            if (plan == null)
                return "";

            return _sanitiseit(plan.Query ?? "");
        }

        /// <summary>
        /// An out-of-range index is ignored and nothing changes. Otherwise this makes the plan
        /// current, copies its profile, domains and provider into the shared active fields, and
        /// resets paging, cycle ids and provider counters so the plan starts at result page 0.
        /// Passing navigate as false lets the caller log first and navigate itself.
        /// </summary>
        private void ActivatePlan(int planIndex, string reason, bool navigate)
        {
            if (planIndex < 0 || planIndex >= _searchPlans.Count)
                return;
            // The epoch rises on every activation, including those that do not navigate.
            _navigationEpoch++;
            _currentSearchPlanIndex = planIndex;
            SearchQueryPlan plan = _searchPlans[_currentSearchPlanIndex];
            _activeSearchProfile = plan.Profile;
            // A null Domains list becomes an empty list, and duplicates that differ in case are
            // removed. The log below reads index 0 only when the list is non-empty.
            _activePlanDomains = (plan.Domains ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            activeSearchProvider = NormalizeProvider(plan.Provider);
            _pagesVisitedInCurrentPlan = 0;
            pageIndex = 0;
            _processingCycleId = -1;
            _pageCycleId = 0;
            _providerUsefulRows = 0;
            _providerContactHits = 0;
            activeSearchQuery = BuildSearchQueryFromPlan(plan);
            // The URL is always built for the first results page, since pageIndex was just reset.
            finalURL = BuildSearchUrl(activeSearchProvider, activeSearchQuery, 0);
            LogExtractor(
                $"Plan activated reason={reason} provider={activeSearchProvider} selectedSite={_selectedSocialSiteKey} " +
                $"passType={(_isFallbackBroadenedPass ? "fallback_broadened" : "initial_selected_site")} " +
                $"domain={(_activePlanDomains.Count > 0 ? _activePlanDomains[0] : "")} platformMode={_platformModeForRun} " +
                $"keywordClass={_keywordClassForRun} planIndex={_currentSearchPlanIndex} planLabel={plan.Label} " +
                $"query={plan.Query} nextUrl={finalURL}");
            // pageIndex is zero-based, so the status shows page 1 right after activation.
            UpdateRunStatusMessage($"Running {activeSearchProvider.ToUpperInvariant()} / {plan.Label} / page {(pageIndex + 1)}");
            if (navigate)
            {
                AdvanceAndNavigateAsync(reason);
            }
        }

        /// <summary>
        /// Scans forward from the plan after the current one and jumps to the first allowed plan
        /// whose provider differs from the active one, skipping the current provider's remaining
        /// plans. Example: providers A, A, A, B, B with plan 0 active activates plan 3. It returns
        /// false without changing anything during a google challenge wait, with no plans, or when
        /// no other provider lies ahead.
        /// </summary>
        private bool TryAdvanceToNextProvider(string reason)
        {
            // Google Challenge Protection: Do not switch providers while waiting for manual human verification
            if (_googleChallengeActive &&
                string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                LogExtractor($"Provider switch blocked during manual Google challenge wait reason={reason} cycleId={_pageCycleId} challenge_state_blocks_provider_switch=true");
                return false;
            }
            if (_searchPlans.Count == 0)
                return false;

            string previousProvider = activeSearchProvider;
            int nextProviderStart = -1;
            for (int i = _currentSearchPlanIndex + 1; i < _searchPlans.Count; i++)
            {
                string candidate = NormalizeProvider(_searchPlans[i].Provider);
                if (!IsProviderAllowedForRun(candidate))
                    continue;
                if (!string.Equals(candidate, previousProvider, StringComparison.OrdinalIgnoreCase))
                {
                    nextProviderStart = i;
                    break;
                }
            }
            if (nextProviderStart < 0)
            {
                return false;
            }
            // The reason is resolved before the counters are cleared, because
            // GetProviderSwitchReason reads them.
            string switchReason = GetProviderSwitchReason(reason);
            LogExtractor($"Provider switch requested from={previousProvider} to={NormalizeProvider(_searchPlans[nextProviderStart].Provider)} reason={switchReason} usefulRows={_providerUsefulRows} contactHits={_providerContactHits}");
            UpdateRunStatusMessage($"Switching provider: {previousProvider.ToUpperInvariant()} -> {NormalizeProvider(_searchPlans[nextProviderStart].Provider).ToUpperInvariant()} ({switchReason})");
            _providerUsefulRows = 0;
            _providerContactHits = 0;
            ActivatePlan(nextProviderStart, $"provider_switch_{switchReason}", true);
            return true;
        }

        /// <summary>
        /// Both counters must be at least 1. Example: 5 useful rows with 0 contact hits counts as
        /// not useful.
        /// </summary>
        private bool IsCurrentProviderUseful()
        {
            return _providerUsefulRows >= 1 && _providerContactHits >= 1;
        }

        /// <summary>
        /// The explicit "challenge_timeout" and "provider_issue" reasons pass through unchanged.
        /// Any other reason is judged by the usefulness counters: not useful gives
        /// "no_useful_results", useful gives "plan_exhausted".
        /// </summary>
        private string GetProviderSwitchReason(string reason)
        {
            if (string.Equals(reason, "challenge_timeout", StringComparison.OrdinalIgnoreCase))
            {
                return "challenge_timeout";
            }
            if (string.Equals(reason, "provider_issue", StringComparison.OrdinalIgnoreCase))
            {
                return "provider_issue";
            }
            if (!IsCurrentProviderUseful())
            {
                return "no_useful_results";
            }
            return "plan_exhausted";
        }

        /// <summary>
        /// Moves to the next allowed plan whatever its provider, unlike TryAdvanceToNextProvider,
        /// then navigates to it. It returns false during a google challenge wait, when the current
        /// plan is the last, or when no allowed plan remains.
        /// </summary>
        private bool TryAdvanceToNextSearchPlan(string reason)
        {
            // Google Challenge Protection: Do not switch providers while waiting for manual human verification
            if (_googleChallengeActive &&
                string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                LogExtractor($"Search plan advance blocked during manual Google challenge wait reason={reason} cycleId={_pageCycleId}");
                LogExtractor($"challenge_state_blocks_provider_switch=true cycleId={_pageCycleId} pageStart={_currentCyclePageStart} reason=plan_advance_blocked");
                return false;
            }
            if (_currentSearchPlanIndex >= _searchPlans.Count - 1)
                return false;
            _currentSearchPlanIndex++;
            // Plans whose provider is outside the run allowlist are stepped over.
            while (_currentSearchPlanIndex < _searchPlans.Count &&
                   !IsProviderAllowedForRun(_searchPlans[_currentSearchPlanIndex].Provider))
            {
                _currentSearchPlanIndex++;
            }
            if (_currentSearchPlanIndex >= _searchPlans.Count)
                return false;
            SearchQueryPlan plan = _searchPlans[_currentSearchPlanIndex];
            // The provider, switch reason and counters are captured before ActivatePlan
            // overwrites activeSearchProvider and resets the counters, so a change of provider
            // can be detected and reported below.
            string previousProvider = activeSearchProvider;
            string switchReason = GetProviderSwitchReason(reason);
            int usefulRows = _providerUsefulRows, contactHits = _providerContactHits;
            // navigate is false so the log lines below run before navigation, which starts with
            // the "next_plan" call at the end.
            ActivatePlan(_currentSearchPlanIndex, reason, false);
            if (!string.Equals(previousProvider, activeSearchProvider, StringComparison.OrdinalIgnoreCase))
            {
                LogExtractor($"Provider switched from={previousProvider} to={activeSearchProvider} reason={switchReason} usefulRows={usefulRows} contactHits={contactHits}");
                _providerUsefulRows = 0;
                _providerContactHits = 0;
            }
            LogExtractor($"Search plan advanced reason={reason} provider={activeSearchProvider} planIndex={_currentSearchPlanIndex} planLabel={plan.Label} profile={_activeSearchProfile} domains={string.Join(",", plan.Domains)} query={plan.Query} nextUrl={finalURL}");
            AdvanceAndNavigateAsync("next_plan");
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: junk filter, then country score, then domain-based
        /// acceptance, then keyword-token matching. A selected-site link with a title is accepted
        /// unless its country score fails, even without email or phone; missing contact details are
        /// only logged.
        /// </summary>
        private bool IsRowRelevantForIntent(DataResultModel row, string snippet, string containerText)
        {
            string link = row?.link ?? "";
            string title = row?.title ?? "";
            if (IsLikelyJunkResult(row, snippet, containerText))
            {
                LogExtractor($"Container skipped provider={activeSearchProvider} pageStart={_currentCyclePageStart} reason=relevance_junk_page title={title} link={link}");
                return false;
            }
            // country relevance scoring
            int countryScore = CalculateCountryRelevanceScore(row, snippet, containerText, _requestedLocation);
            // The title is cut to at most 60 characters, and Math.Min keeps short titles from
            // throwing.
            LogExtractor($"COUNTRY_RELEVANCE_SCORE score={countryScore} title={title.Substring(0, Math.Min(60, title.Length))} link={link}");

            // For selected-site links, consumer-product searches need a score of at least 30 and
            // all other searches at least 0. Example: "kenya" in the text (+40) and "india" also
            // present (-30) gives 10. That row is rejected for a product search but accepted
            // otherwise. With no location the score is 50 and always passes.
            if (IsSelectedSocialDomain(link) && !string.IsNullOrWhiteSpace(title))
            {
                // for product searches, reject low country score results early
                if (_keywordClassForRun == KeywordClass.ConsumerProduct && countryScore < 30)
                {
                    LogExtractor($"COUNTRY_ROW_REJECTED reason=low_country_score_product_search score={countryScore} title={title}");
                    return false;
                }
                if (countryScore < 0)
                {
                    LogExtractor($"COUNTRY_ROW_REJECTED reason=foreign_country_conflict score={countryScore} title={title}");
                    return false;
                }
                bool hasAnyContactInfo = !string.IsNullOrWhiteSpace(row?.email) || !string.IsNullOrWhiteSpace(row?.mobileNumber);
                LogExtractor(hasAnyContactInfo
                    ? $"RESULT_ACCEPTED_WITH_CONTACT provider={activeSearchProvider} title={title} link={link} countryScore={countryScore}"
                    : $"RESULT_ACCEPTED_WITHOUT_CONTACT provider={activeSearchProvider} title={title} link={link} countryScore={countryScore}");
                return true;
            }
            // Other social or contact domains need a score of 20 or more. A whole-word ISO code
            // match alone (+20) is enough.
            if (IsSocialOrContactDomain(link) && !string.IsNullOrWhiteSpace(title) && countryScore >= 20)
            {
                return true;
            }
            // Tokens shorter than three characters are dropped. With no tokens, both matches below
            // are false and the row is rejected.
            var terms = _keywordIntentTokens != null
                ? _keywordIntentTokens.Where(t => !string.IsNullOrWhiteSpace(t) && t.Length >= 3).Distinct().ToList()
                : new List<string>();
            string combined = (title + " " + snippet + " " + containerText + " " + link).ToLowerInvariant();
            bool titleMatch = terms.Any(t => (title ?? "").ToLowerInvariant().Contains(t));
            // require at least 1 keyword token in title or combined if tokens exist
            bool combinedMatch = terms.Any(t => combined.Contains(t));
            // Accepted when any token appears as a substring of the lowercased title, snippet,
            // container text or link.
            return titleMatch || combinedMatch;
        }

        /// <summary>
        /// Additive score with 50 as the neutral value when no country is chosen. Country name in
        /// text +40. Matching dial code +50, otherwise the first listed foreign prefix -60. First
        /// city alias +25. Whole-word ISO-2 code +20. Each listed foreign country name -30.
        /// +880/+91/+92 in text without the country name -40. Example: "Kenya" with "kenya" in the
        /// title and phone "+254..." scores 40 + 50 = 90 before other signals.
        /// </summary>
        private int CalculateCountryRelevanceScore(DataResultModel row, string snippet, string containerText, string selectedCountry)
        {
            if (string.IsNullOrWhiteSpace(selectedCountry))
                return 50;
            // Null title or link add nothing here, because string concatenation treats null as
            // empty.
            string combined = (row?.title + " " + snippet + " " + containerText + " " + row?.link).ToLowerInvariant();
            string countryLower = selectedCountry.ToLowerInvariant();
            int score = 0;
            // exact country name in text
            if (combined.Contains(countryLower))
            {
                score += 40;
                LogExtractor($"COUNTRY_SIGNAL_MATCHED signal=country_name value={selectedCountry}");
            }
            // phone number with matching country code
            string phone = row?.mobileNumber ?? "";
            if (!string.IsNullOrWhiteSpace(phone))
            {
                // Countries missing from GetDialCodeForCountry give an empty expected code. The
                // else branch then runs and penalizes any listed prefix.
                string expectedCode = GetDialCodeForCountry(selectedCountry);
                if (!string.IsNullOrWhiteSpace(expectedCode) && (phone.StartsWith("+" + expectedCode) || phone.StartsWith(expectedCode)))
                {
                    score += 50;
                    LogExtractor($"PHONE_COUNTRY_MATCH_BOOST phone={phone} country={selectedCountry}");
                }
                else
                {
                    // penalize foreign dial codes
                    string[] commonCodes = { "880", "91", "92", "971", "55", "61", "44", "1", "64" };
                    // Only the first matching prefix is penalized, and the expected code is never
                    // counted as foreign. Example: country "Ghana" (233) with phone "+91 98..."
                    // misses +233, skips "880", matches "91" and scores -60.
                    foreach (string code in commonCodes)
                    {
                        if (code != expectedCode && (phone.StartsWith("+" + code) || phone.StartsWith(code)))
                        {
                            score -= 60;
                            LogExtractor($"PHONE_COUNTRY_PREFIX_CONFLICT phone={phone} foreignPrefix={code} selectedCountry={selectedCountry}");
                            break;
                        }
                    }
                }
            }
            // known city/area aliases
            if (_countryCityAliases.TryGetValue(selectedCountry, out var aliases))
            {
                // At most one alias scores, however many appear.
                foreach (string alias in aliases)
                {
                    if (combined.Contains(alias.ToLowerInvariant()))
                    {
                        score += 25;
                        LogExtractor($"COUNTRY_SIGNAL_MATCHED signal=city value={alias}");
                        break;
                    }
                }
            }
            // ISO-2 code in text
            string iso2 = GetIso2ForCountry(selectedCountry);
            // Word boundaries stop letters inside words from counting. For "Kenya", "nairobi, ke"
            // adds 20 but "bakery" does not.
            if (!string.IsNullOrWhiteSpace(iso2) &&
                System.Text.RegularExpressions.Regex.IsMatch(combined, $@"\b{System.Text.RegularExpressions.Regex.Escape(iso2.ToLowerInvariant())}\b"))
            {
                score += 20;
            }
            // penalize foreign country
            string[] foreignCountries = { "bangladesh", "india", "pakistan", "brazil", "australia", "uae", "dubai", "nigeria", "kenya" };
            // Each foreign name found subtracts 30 on its own, so two matches give -60. "uae" and
            // "dubai" name the United Arab Emirates, so they are not foreign when it is selected.
            foreach (string foreign in foreignCountries)
            {
                string foreignCountry = foreign == "uae" || foreign == "dubai" ? "united arab emirates" : foreign;
                if (foreignCountry != countryLower && combined.Contains(foreign))
                {
                    score -= 30;
                    LogExtractor($"COUNTRY_MISMATCH_DETECTED foreign={foreign} selected={selectedCountry}");
                }
            }
            // strong foreign phone code penalty
            if (combined.Contains("+880") || combined.Contains("+91") || combined.Contains("+92"))
            {
                // This penalty applies only when the selected country's name is absent, and it
                // stacks with the phone-prefix penalty above.
                if (!combined.Contains(countryLower))
                    score -= 40;
            }
            return score;
        }

        /// <summary>
        /// Case-insensitive lookup that returns "" for unlisted countries. "United States" and
        /// "Canada" share "1". The table is rebuilt on every call.
        /// </summary>
        private string GetDialCodeForCountry(string country)
        {
            var codes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Bangladesh", "880" }, { "Ghana", "233" }, { "United Arab Emirates", "971" },
                { "Brazil", "55" }, { "Australia", "61" }, { "India", "91" },
                { "Pakistan", "92" }, { "New Zealand", "64" }, { "United Kingdom", "44" },
                { "United States", "1" }, { "Canada", "1" }, { "Nigeria", "234" },
                { "Kenya", "254" }, { "South Africa", "27" }
            };
            return codes.TryGetValue(country, out string code) ? code : "";
        }

        /// <summary>
        /// Case-insensitive lookup that returns "" for unlisted countries. "United Kingdom" maps to
        /// "GB", which then becomes the word matched in CalculateCountryRelevanceScore.
        /// </summary>
        private string GetIso2ForCountry(string country)
        {
            var codes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Bangladesh", "BD" }, { "Ghana", "GH" }, { "United Arab Emirates", "AE" },
                { "Brazil", "BR" }, { "Australia", "AU" }, { "India", "IN" }, { "Pakistan", "PK" },
                { "New Zealand", "NZ" }, { "United Kingdom", "GB" }, { "United States", "US" },
                { "Canada", "CA" }, { "Nigeria", "NG" }, { "Kenya", "KE" }, { "South Africa", "ZA" }
            };
            return codes.TryGetValue(country, out string code) ? code : "";
        }

        /// <summary>
        /// Case-insensitive substring test on the whole link, so a marker can match anywhere in it.
        /// Example: ".../company/acme" gives true. Empty or whitespace links give false.
        /// </summary>
        private static bool IsBusinessProfileLikePath(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
                return false;
            string l = link.ToLowerInvariant();
            return l.Contains("/page") || l.Contains("/pages/") || l.Contains("/profile") ||
                   l.Contains("/business") || l.Contains("/shop") || l.Contains("/company") ||
                   l.Contains("/about") || l.Contains("/contact");
        }

        /// <summary>
        /// A row is junk when its link contains any path marker, matched as a substring so "/help"
        /// also hits "/helpdesk". It is also junk when title, text or link mention one of the
        /// listed portals and the link is not on the selected site.
        /// </summary>
        private bool IsLikelyJunkResult(DataResultModel row, string snippet, string containerText)
        {
            string link = (row?.link ?? "").ToLowerInvariant();
            string title = (row?.title ?? "").ToLowerInvariant();
            string text = (snippet + " " + containerText).ToLowerInvariant();
            string combinedCheck = title + " " + text + " " + link;
            string[] junkMarkers = new string[]
            {
                "/help","/support","/download","/privacy","/terms","/policy","/cookie","/cookies",
                "/login","/signin","/developer","/developers","/docs","/documentation","/wiki",
                "/account","/settings","/translate"
            };
            // Only the link is checked for these markers, not the title or snippet.
            if (junkMarkers.Any(m => link.Contains(m)))
                return true;
            // Chinese portal content outside the selected social site
            if (combinedCheck.Contains("百度") || combinedCheck.Contains("baidu") ||
                combinedCheck.Contains("zhihu") || combinedCheck.Contains("weibo"))
            {
                if (!IsSelectedSocialDomain(row?.link ?? ""))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// WaitFrom is read in seconds. Example: 3 gives 3000 ms, while 0 or negative gives the
        /// 1500 ms default.
        /// </summary>
        private int ComputePageDelayMs()
        {
            int waitSeconds = Math.Max(0, WaitFrom);
            if (waitSeconds > 0)
                return waitSeconds * 1000;
            return 1500;
        }

        /// <summary>
        /// Records the request time that PageTimeoutTimer_Tick measures from. Stop then Start
        /// restarts the timer's interval. With no timer, only the timestamp is set.
        /// </summary>
        private void StartPageTimeoutWatch()
        {
            _currentPageRequestedAtUtc = DateTime.UtcNow;
            if (_pageTimeoutTimer != null)
            {
                _pageTimeoutTimer.Stop();
                _pageTimeoutTimer.Start();
            }
        }

        private void StopPageTimeoutWatch()
        {
            if (_pageTimeoutTimer != null)
            {
                _pageTimeoutTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on each timer tick. During a google challenge wait it hands over to challenge
        /// handling and never times out. Otherwise it acts only while navigating or waiting for a
        /// results page, once _pageReadyTimeoutMs has passed since StartPageTimeoutWatch.
        /// </summary>
        private void PageTimeoutTimer_Tick(object sender, EventArgs e)
        {
            if (!_runActive || !keepRunning)
                return;
            
            // Do not timeout if waiting for manual Google challenge completion
            if (_googleChallengeActive && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                HandleGoogleChallengeTimeoutIfNeeded(GetCurrentBrowserUrl(), "timer_tick");
                return;
            }

            if (_cycleState != ExtractorCycleState.WaitingForResultsPage &&
                _cycleState != ExtractorCycleState.Navigating)
            {
                return;
            }
            double elapsedMs = (DateTime.UtcNow - _currentPageRequestedAtUtc).TotalMilliseconds;
            if (elapsedMs < _pageReadyTimeoutMs)
                return;
            // The watch is stopped first so later ticks do not report the same page again while
            // failure handling runs.
            StopPageTimeoutWatch();
            LogExtractor($"Page timeout cycleId={_pageCycleId} pageStart={_currentCyclePageStart} provider={activeSearchProvider} requested={_lastRequestedSearchUrl} elapsedMs={(int)elapsedMs}");
            HandlePageFailureAndContinue("page_timeout");
        }

        /// <summary>
        /// Each failure adds to a counter. Below three, the failed page is skipped and navigation
        /// goes on. At three it tries another provider with "provider_issue", and if none lies
        /// ahead it ends the run through CompleteNoUsefulResults, which may still start the
        /// broadened pass.
        /// </summary>
        private void HandlePageFailureAndContinue(string reason)
        {
            if (!_runActive || !keepRunning)
                return;
            
            // Do not count page failures while waiting for manual Google challenge completion
            if (_googleChallengeActive && string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                // Keep cycle state as challenge-pending
                SetCycleState(ExtractorCycleState.GoogleChallengePending, "challenge_wait_page_failure_blocked");
                LogExtractor($"Page failure flow paused during manual Google challenge wait reason={reason} cycleId={_pageCycleId}");
                LogExtractor($"challenge_state_blocks_page_advance=true cycleId={_pageCycleId} pageStart={_currentCyclePageStart} reason=page_failure_blocked");
                return;
            }

            // Example: the third consecutive failure reaches the threshold below.
            _consecutivePageFailures++;
            _cycleReason = reason ?? "page_failure";
            LogExtractor($"Page failure cycleId={_pageCycleId} pageStart={_currentCyclePageStart} provider={activeSearchProvider} reason={_cycleReason} failures={_consecutivePageFailures}");
            if (_consecutivePageFailures >= 3)
            {
                if (TryAdvanceToNextProvider("provider_issue"))
                {
                    // The counter resets only after a successful switch, so the new provider
                    // starts with a clean count.
                    _consecutivePageFailures = 0;
                    return;
                }
                CompleteNoUsefulResults("provider_issue_all_exhausted");
                return;
            }
            // pageIndex is a result offset stepped by 10, so the failed page is skipped rather
            // than retried.
            pageIndex += 10;
            AdvanceAndNavigateAsync("skip_failed_page");
        }

        #endregion WPP Raw Site Navigation & Search Helpers
    }
}
