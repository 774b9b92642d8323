/*
 * Turns one search results page into candidate lead rows for the current search plan. It first
 * rejects challenge pages and classifies the page, returning early on empty HTML, true no-results
 * pages and classified parser failures. Otherwise it picks result containers with a
 * provider-specific XPath family, capped at 150. Each container then goes through link and title
 * recovery, e-mail and phone extraction, then the domain, UI-chrome and relevance filters and
 * same-page dedupe. Per-page counts go into ParsePageResult and run-wide counts into the form's
 * fields. After the loop it flags whole-page parser failures, decides HasNextPage, adds to run
 * totals and passes the result to QueueFallbackMining.
 */
using System;
using System.Linq;
using FluentValidation;
using HtmlAgilityPack;
using OfficeOpenXml;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using MaterialSkin.Controls;
using WaAutoReplyBot;
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using System.Data.OleDb;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Web;
using Microsoft.Web.WebView2.Core;
using RestSharp;
using DataRow = System.Data.DataRow;
using ListView = System.Windows.Forms.ListView;


namespace WASender
{
    public partial class SocialMediaExtractor : WaAutoReplyBot.MyMaterialForm
    {
        // ---------------------------
        // Search browser page parsing
        // ---------------------------
        private ParsePageResult ParseCurrentResultsPage(string pageHtml, string currentUrl)
        {
            // The result is created before any early exit, so every return path hands back an
            // object with PageUrl, PlanLabel and Provider filled rather than null.
            ParsePageResult parseResult = new ParsePageResult();
            // A null URL becomes an empty string, so log concatenation and callers reading PageUrl
            // never meet null.
            parseResult.PageUrl = currentUrl ?? "";

            // The plan lookup is bounds-checked: with three plans, an index of -1 or 3 yields a
            // null plan, and every later label read then falls back to an empty string instead of
            // throwing.
            SearchQueryPlan plan = _searchPlans.Count > 0 && _currentSearchPlanIndex >= 0 && _currentSearchPlanIndex < _searchPlans.Count
                ? _searchPlans[_currentSearchPlanIndex]
                : null;

            parseResult.PlanLabel = (plan != null ? plan.Label : null) ?? "";
            parseResult.Provider = activeSearchProvider;

            LogExtractor("PARSE_PROVIDER_START provider=" + activeSearchProvider + " pageUrl=" + parseResult.PageUrl);

            // This Google check runs before the empty-HTML check, and IsGoogleChallengePage takes
            // no arguments. A challenge can therefore throw even when the HTML passed in is empty.
            if (string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
            {
                if (IsGoogleChallengePage())
                {
                    // The throw leaves the method directly. The per-container try/catch further
                    // down does not cover it, so the caller has to handle this message.
                    throw new InvalidOperationException("google_challenge_interrupt_page");
                }
            }

            // Empty or whitespace HTML returns with zero containers and rows and HasNextPage
            // false. Run totals, classification and QueueFallbackMining are all skipped for such a
            // page.
            if (string.IsNullOrWhiteSpace(pageHtml))
            {
                LogExtractor("Parse skipped reason=empty_html cycleId=" + _pageCycleId + " provider=" + activeSearchProvider + " url=" + parseResult.PageUrl);
                parseResult.HasNextPage = false;
                return parseResult;
            }

            string classificationReason;
            // Classification gets the raw provider string, not the normalized one computed later,
            // along with the URL and full HTML.
            parseResult.PageClassification = ClassifyResultsPage(activeSearchProvider, currentUrl, pageHtml, out classificationReason);
            parseResult.PageClassificationReason = classificationReason;

            LogExtractor("page_classification provider=" + activeSearchProvider
                + " pageStart=" + _currentCyclePageStart
                + " classification=" + parseResult.PageClassification
                + " reason=" + classificationReason
                + " planLabel=" + (plan != null ? plan.Label : "")
                + " url=" + currentUrl);

            // A challenge_page classification raises the same message as the Google-only check
            // above for any provider, so the caller cannot tell the two paths apart by message.
            if (string.Equals(parseResult.PageClassification, "challenge_page", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("google_challenge_interrupt_page");
            }

            // A true no-results page bumps the run-wide counter and, for Google only, the
            // no-result streak. Nothing in this method resets that streak, and no containers are
            // scanned.
            if (string.Equals(parseResult.PageClassification, "true_no_results_page", StringComparison.OrdinalIgnoreCase))
            {
                parseResult.NoResultsDetected = true;
                parseResult.NoResultsReason = classificationReason;

                _runTrueNoResultsCount++;

                if (string.Equals(activeSearchProvider, "google", StringComparison.OrdinalIgnoreCase))
                {
                    _googleNoResultStreak++;
                }

                parseResult.HasNextPage = false;
                return parseResult;
            }

            // A classified parser failure stops before the DOM is loaded. Unlike the post-loop
            // failure check, it saves no HTML snapshot and bumps no platform counter.
            if (string.Equals(parseResult.PageClassification, "parser_failure", StringComparison.OrdinalIgnoreCase))
            {
                parseResult.ParserNormalizationFailure = true;
                parseResult.ParserFailureReason = classificationReason;

                parseResult.HasNextPage = false;
                return parseResult;
            }

            // The HTML is parsed into a DOM only after classification has let the page through, so
            // rejected pages cost no DOM parse.
            HtmlAgilityPack.HtmlDocument htmlDoc = LoadHtmlDoc(pageHtml);

            // The flags come from the normalized provider, while the checks above compare the raw
            // string ignoring case. Any provider that is not bing, yahoo or baidu falls into the
            // Google branches.
            string provider = NormalizeProvider(activeSearchProvider);

            bool isBing = string.Equals(provider, "bing", StringComparison.OrdinalIgnoreCase);
            bool isYahoo = string.Equals(provider, "yahoo", StringComparison.OrdinalIgnoreCase);
            bool isBaidu = string.Equals(provider, "baidu", StringComparison.OrdinalIgnoreCase);

            List<HtmlNode> containers = new List<HtmlNode>();
            // This value only labels which selector branch produced the containers; it is used in
            // logs and nowhere else.
            string selectorFamilyUsed = "none";

            if (isBing)
            {
                // Every branch caps the page at 150 containers with Take, so counts and per-row
                // work stay bounded even when a broad selector matches far more nodes.
                containers = SelectNodesList(
                    htmlDoc.DocumentNode,
                    "//ol[@id='b_results']/li[contains(@class,'b_algo')] | //main//ol[@id='b_results']/li[contains(@class,'b_algo')]"
                ).Take(150).ToList();

                selectorFamilyUsed = "bing_b_results_algo";

                // The looser Bing selector is tried only when the primary one found nothing; both
                // are never combined.
                if (containers.Count == 0)
                {
                    containers = SelectNodesList(
                        htmlDoc.DocumentNode,
                        "//div[@id='b_results']//li[contains(@class,'b_algo')] | //div[@id='b_results']//div[contains(@class,'b_algo')]"
                    ).Take(150).ToList();

                    selectorFamilyUsed = "bing_b_results_fallback";
                }
            }
            else if (isYahoo)
            {
                // The last alternative matches every div with a linked h3 beneath it, so nested
                // wrappers of one result can all match. This is one reason the row-key dedupe
                // below is needed.
                containers = SelectNodesList(
                    htmlDoc.DocumentNode,
                    "//div[contains(@class,'Sr')] | //li[contains(@class,'algo')] | //div[.//h3//a]"
                ).Take(150).ToList();

                selectorFamilyUsed = "yahoo_sr_algo";
            }
            else if (isBaidu)
            {
                containers = SelectNodesList(
                    htmlDoc.DocumentNode,
                    "//div[contains(@class,'result')] | //div[contains(@class,'c-container')] | //div[.//h3//a]"
                ).Take(150).ToList();

                selectorFamilyUsed = "baidu_result";
            }
            else if (string.Equals(parseResult.PageClassification, "no_results_with_alternative_results", StringComparison.OrdinalIgnoreCase))
            {
                containers = SelectNodesList(
                    htmlDoc.DocumentNode,
                    "//div[@id='search']//div[.//h3 and .//a[@href]] | //div[@id='search']//div[.//a[contains(@href,'/url?')]]"
                ).Take(150).ToList();

                selectorFamilyUsed = "google_alternative_results_only";
            }
            else
            {
                // Google: real organic results only.
                containers = SelectNodesList(
                    htmlDoc.DocumentNode,
                    "//div[@id='search']//div[contains(@class,'MjjYud') or contains(@class,'tF2Cxc') or (contains(@class,'Gx5Zad') and contains(@class,'EtOod'))]"
                ).Take(150).ToList();

                selectorFamilyUsed = "google_search_scoped_primary";

                // As with Bing, the looser Google selector is a fallback used only when the
                // primary one returned zero containers.
                if (containers.Count == 0)
                {
                    containers = SelectNodesList(
                        htmlDoc.DocumentNode,
                        "//div[@id='search']//div[.//h3 and .//a[@href]] | //div[@id='search']//div[.//a[contains(@href,'/url?')]]"
                    ).Take(150).ToList();

                    selectorFamilyUsed = "google_search_scoped_fallback";
                }
            }

            // Containers holds the capped count, so it never exceeds 150. Run totals built from it
            // share that cap.
            parseResult.Containers = containers.Count;

            LogExtractor("RESULT_CONTAINER_FOUND provider=" + activeSearchProvider
                + " count=" + containers.Count
                + " selector=" + selectorFamilyUsed);

            LogExtractor("SEARCH_DOM_READY provider=" + activeSearchProvider
                + " pageStart=" + _currentCyclePageStart
                + " containers=" + containers.Count
                + " selector=" + selectorFamilyUsed
                + " url=" + currentUrl);

            LogExtractor("RAW_RESULT_SCAN provider=" + activeSearchProvider
                + " pageStart=" + _currentCyclePageStart
                + " rawResultContainers=" + containers.Count
                + " selector=" + selectorFamilyUsed);

            // Dedupe is per page and case-insensitive: keys that differ only in letter case
            // collapse into one. A repeat on a later page is not caught here.
            HashSet<string> pageUrlDedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < containers.Count; i++)
            {
                HtmlNode div = containers[i];
                // Null containers are skipped before RowsSeen is bumped, so they never count
                // toward the failure checks after the loop.
                if (div == null)
                {
                    LogExtractor("Container skipped provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " reason=null_container");
                    continue;
                }

                // RowsSeen counts every non-null container, including ones later dropped for a
                // missing link or a filter. The rows_seen_but_no_links and chrome-pollution checks
                // after the loop depend on this.
                parseResult.RowsSeen++;

                // Each container has its own try/catch, so one malformed result is logged and
                // skipped. Counters already bumped for it before the exception stay bumped.
                try
                {
                    DataResultModel parsedResult = new DataResultModel();
                    parsedResult.sourceProvider = activeSearchProvider;
                    parsedResult.sourcePlanLabel = (plan != null ? plan.Label : null) ?? "";

                    string snippetText = ExtractSnippetText(div, isBing);
                    // Cleans the snippet into the address field. Example: "Tel: 555, call 600 ..."
                    // becomes "Tel: +555- call +600.". An existing "Tel: +34" first turns into
                    // "Tel: ++34", and the last replace folds it back to "Tel: +34".
                    parsedResult.address = (snippetText ?? "")
                        .Replace(";", "-")
                        .Replace(",", "-")
                        .Replace(" ...", ".")
                        .Replace("Tel: ", "Tel: +")
                        .Replace("Tel.: ", "Tel.: +")
                        .Replace("call ", "call +")
                        .Replace("++", "+");

                    HtmlNode aNode = null;
                    string textNode = "";

                    // Candidate hrefs are gathered once here and reused by the title, link and
                    // search-engine-wrapper fallbacks below, in the same order each time.
                    List<CandidateHrefInfo> candidateHrefInfos = ExtractCandidateHrefInfos(div);

                    string linkSource = "";
                    string sourceNodeType = "";

                    // Capture links with inner h3/h2 titles
                    List<HtmlNode> headingH3NodesInDiv = new List<HtmlNode>();
                    // The class-specific h3 alternative is already covered by the plain .//h3
                    // term. Only the first node returned is used as the title source.
                    HtmlNodeCollection allHeadingsInDiv = div.SelectNodes(".//h3[contains(@class,'zBAuLc') or contains(@class,'LC20lb')] | .//h3 | .//h2");
                    if (allHeadingsInDiv != null)
                    {
                        headingH3NodesInDiv = allHeadingsInDiv.ToList();
                    }

                    if (headingH3NodesInDiv.Count > 0)
                    {
                        HtmlNode foundTitleNode = headingH3NodesInDiv[0];
                        textNode = NormalizeResultTitle(SafeNodeText(foundTitleNode));

                        // The title's anchor is taken only from the heading's direct parent or
                        // from an anchor inside the heading. An anchor wrapping the heading higher
                        // up is not found here and is left to the candidate fallback.
                        if (foundTitleNode.ParentNode != null && string.Equals(foundTitleNode.ParentNode.Name, "a", StringComparison.OrdinalIgnoreCase))
                        {
                            aNode = foundTitleNode.ParentNode;
                        }
                        else
                        {
                            aNode = foundTitleNode.SelectSingleNode(".//a");
                        }
                    }

                    // These two flags feed only the link_missing skip log, so that log shows
                    // whether a heading and a heading href existed.
                    bool headingNodeFound = ((headingH3NodesInDiv != null) && (headingH3NodesInDiv.Count > 0));
                    bool hrefInheadingNode = false;

                    if (aNode != null)
                    {
                        // The raw href is kept in originalLink and the normalized form in link. An
                        // empty href still runs through NormalizeResultUrl but leaves
                        // hrefInheadingNode false.
                        string href = aNode.GetAttributeValue("href", "");
                        hrefInheadingNode = !string.IsNullOrWhiteSpace(href);
                        parsedResult.originalLink = href;
                        parsedResult.link = NormalizeResultUrl(href);
                        linkSource = "direct_heading_anchor";
                        sourceNodeType = aNode.Name;
                        // Math.Min keeps Substring from throwing on values shorter than the 120-
                        // and 80-character log limits.
                        LogExtractor("RESULT_LINK_FOUND provider=" + activeSearchProvider + " index=" + i + " rawHref=" + ((href ?? "").Substring(0, Math.Min(120, (href ?? "").Length))) + " normalizedHref=" + parsedResult.link + " title=" + ((textNode ?? "").Substring(0, Math.Min(80, (textNode ?? "").Length))));
                    }

                    if (isBing)
                    {
                        // For Bing, the cite text is tried when no link was found or the link
                        // points back at a search engine.
                        if (string.IsNullOrWhiteSpace(parsedResult.link) || IsSearchEngineLink(parsedResult.link))
                        {
                            HtmlNode bingCiteNode = div.SelectSingleNode(".//cite");
                            if (bingCiteNode != null)
                            {
                                string citeText = SafeNodeText(bingCiteNode).Trim();
                                if (!string.IsNullOrWhiteSpace(citeText))
                                {
                                    if (citeText.StartsWith("http", StringComparison.OrdinalIgnoreCase) || citeText.Contains("."))
                                    {
                                        string citeUrl = citeText;
                                        if (!citeUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                        {
                                            citeUrl = "https://" + citeUrl;
                                        }

                                        string normalizedCiteUrl = NormalizeResultUrl(citeUrl);
                                        if (IsValidHttpLink(normalizedCiteUrl) && !IsSearchEngineLink(normalizedCiteUrl))
                                        {
                                            parsedResult.link = normalizedCiteUrl;
                                            parsedResult.originalLink = citeText;
                                            linkSource = "bing_cite_fallback";
                                            LogExtractor("RESULT_LINK_FOUND provider=bing index=" + i + " rawHref=" + citeText + " normalizedHref=" + normalizedCiteUrl + " title=" + textNode + " source=cite_fallback");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The title here comes only from the heading and may still be empty; the
                    // fallbacks below fill it in.
                    parsedResult.title = textNode;

                    // Candidates are walked in order, and invalid or search-engine links are
                    // skipped. The title fallback reads the container's first anchor with an href,
                    // not necessarily the candidate that supplied the link. The walk stops once
                    // both link and title are set.
                    if (string.IsNullOrWhiteSpace(parsedResult.link) || string.IsNullOrWhiteSpace(parsedResult.title))
                    {
                        if (candidateHrefInfos != null && candidateHrefInfos.Count > 0)
                        {
                            for (int nCand = 0; nCand < candidateHrefInfos.Count; nCand++)
                            {
                                string nextRaw = candidateHrefInfos[nCand].RawUrl;
                                string nextNorm = NormalizeResultUrl(nextRaw);
                                if (!IsValidHttpLink(nextNorm) || IsSearchEngineLink(nextNorm))
                                {
                                    continue;
                                }

                                if (string.IsNullOrWhiteSpace(parsedResult.link))
                                {
                                    // An earlier originalLink is kept if one exists; otherwise the
                                    // candidate's raw URL is recorded next to its normalized form.
                                    parsedResult.originalLink = string.IsNullOrWhiteSpace(parsedResult.originalLink) ? nextRaw : parsedResult.originalLink;
                                    parsedResult.link = nextNorm;
                                    linkSource = candidateHrefInfos[nCand].LinkSource;
                                    sourceNodeType = candidateHrefInfos[nCand].SourceNodeType;
                                    LogExtractor("URL normalization provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " raw=" + nextRaw + " normalized=" + nextNorm);
                                }

                                if (string.IsNullOrWhiteSpace(parsedResult.title))
                                {
                                    HtmlNode fallbackAnchor = div.SelectSingleNode(".//a[@href]");
                                    parsedResult.title = NormalizeResultTitle(SafeNodeText(fallbackAnchor));
                                }

                                if (!string.IsNullOrWhiteSpace(parsedResult.link) && !string.IsNullOrWhiteSpace(parsedResult.title))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // When no anchor gave a title, the snippet stands in. For example, a
                    // 200-character snippet is cut to its first 140 characters and trimmed, so the
                    // title may end up shorter than 140.
                    if (string.IsNullOrWhiteSpace(parsedResult.title))
                    {
                        string fallbackTitle = NormalizeResultTitle(snippetText);
                        const int MAX_TITLE_CHARS = 140;
                        if (fallbackTitle.Length > MAX_TITLE_CHARS)
                        {
                            fallbackTitle = fallbackTitle.Substring(0, MAX_TITLE_CHARS).Trim();
                        }
                        parsedResult.title = fallbackTitle;
                    }

                    // TryReplaceGenericTitle gets the snippet and link as a last chance to swap a
                    // title, whichever fallback produced it.
                    parsedResult.title = TryReplaceGenericTitle(parsedResult.title, snippetText, parsedResult.link);

                    // Rows without a link are dropped, but the drop is recorded first. The Google
                    // counter rises only for non-Bing/Yahoo/Baidu providers.
                    if (string.IsNullOrWhiteSpace(parsedResult.link))
                    {
                        if (!isBing && !isYahoo && !isBaidu)
                        {
                            _runGoogleLinkMissingSkipCount++;
                        }

                        bool anyHrefInContainer = candidateHrefInfos.Count > 0;
                        string platformHint = "unknown";
                        if (candidateHrefInfos.Count > 0)
                        {
                            // The platform hint comes from the first candidate's raw URL. If that
                            // gives "unknown", title and snippet keywords are tried in the order
                            // facebook, instagram, linkedin, so the first match wins.
                            platformHint = InferPlatformFromUrl(candidateHrefInfos[0].RawUrl);
                        }

                        if (string.Equals(platformHint, "unknown", StringComparison.OrdinalIgnoreCase))
                        {
                            string hintSearch = ((parsedResult.title ?? "") + " " + (snippetText ?? "")).ToLowerInvariant();
                            if (hintSearch.Contains("facebook")) platformHint = "facebook";
                            else if (hintSearch.Contains("instagram")) platformHint = "instagram";
                            else if (hintSearch.Contains("linkedin")) platformHint = "linkedin";
                        }

                        // The skip counter is bumped even when the hint stays "unknown", so that
                        // bucket collects unattributed skips.
                        IncrementPlatformCounter(_platformLinkMissingSkips, platformHint, 1);

                        bool hasTitle = !string.IsNullOrWhiteSpace(parsedResult.title);

                        LogExtractor("Container skipped provider=" + activeSearchProvider
                            + " pageStart=" + _currentCyclePageStart
                            + " index=" + i
                            + " reason=link_missing"
                            + " platform=" + platformHint
                            + " matchedSelector=" + selectorFamilyUsed
                            + " hasHeading=" + headingNodeFound.ToString()
                            + " hasHrefInHeading=" + hrefInheadingNode.ToString()
                            + " hasAnyHref=" + anyHrefInContainer.ToString()
                            + " hasTitle=" + hasTitle.ToString());
                        // The row has already been counted in RowsSeen but not in RowsWithLink, so
                        // a page full of such rows triggers rows_seen_but_no_links after the loop.
                        continue;
                    }

                    // Reject results that point at other search engines' URLs with no canonical target
                    if (IsSearchEngineLink(parsedResult.link) && !isBaidu)
                    {
                        // For non-Baidu providers, a link that still points at a search engine
                        // gets one more pass over the candidates. The first valid
                        // non-search-engine URL replaces both link fields and its source is marked
                        // with "_wrapper_recovered". Baidu links skip this check entirely.
                        bool wrapperRecovered = false;
                        for (int nCand2 = 0; nCand2 < candidateHrefInfos.Count; nCand2++)
                        {
                            string nextRaw2 = candidateHrefInfos[nCand2].RawUrl;
                            string nextNorm2 = NormalizeResultUrl(nextRaw2);
                            if (IsValidHttpLink(nextNorm2) && !IsSearchEngineLink(nextNorm2))
                            {
                                parsedResult.originalLink = nextRaw2;
                                parsedResult.link = nextNorm2;
                                linkSource = candidateHrefInfos[nCand2].LinkSource + "_wrapper_recovered";
                                sourceNodeType = candidateHrefInfos[nCand2].SourceNodeType;
                                wrapperRecovered = true;
                                LogExtractor("URL normalization provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " raw=" + nextRaw2 + " normalized=" + nextNorm2 + " recoveredFrom=search_engine_wrapper");
                                break;
                            }
                        }

                        // Without a replacement the row is dropped before any contact extraction
                        // and is not counted in RowsWithLink.
                        if (!wrapperRecovered)
                        {
                            LogExtractor("RESULT_LINK_REJECTED provider=" + activeSearchProvider + " index=" + i + " reason=search_engine_link_after_normalization rawHref=" + ((parsedResult.link ?? "").Substring(0, Math.Min(120, (parsedResult.link ?? "").Length))));
                            continue;
                        }
                    }

                    // The whole container's text is read once and reused for the e-mail fallback,
                    // the phone search and the relevance gate.
                    string containerText = SafeNodeText(div);
                    LogExtractor("SNIPPET_TEXT_CAPTURED provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " snippetLen=" + (snippetText ?? "").Length + " containerTextLen=" + (containerText ?? "").Length);

                    // The snippet is searched for an e-mail first and the whole container only
                    // when that finds none. The two source counters are therefore exclusive for
                    // each row.
                    parsedResult.email = ExtractEmailFromText(snippetText);
                    if (!string.IsNullOrWhiteSpace(parsedResult.email))
                    {
                        parseResult.RowsWithEmailFromSnippet++;
                        LogExtractor("CONTACT_FROM_SNIPPET provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " type=email value=" + parsedResult.email);
                    }
                    else
                    {
                        parsedResult.email = ExtractEmailFromText(containerText);
                        if (!string.IsNullOrWhiteSpace(parsedResult.email))
                        {
                            parseResult.RowsWithEmailFromResultDom++;
                            LogExtractor("CONTACT_FROM_RESULT_DOM provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " type=email value=" + parsedResult.email);
                        }
                    }

                    // The phone search covers title, the cleaned address with its inserted plus
                    // signs, container text and link. A number found in the URL itself can
                    // therefore fill mobileNumber.
                    string phoneSearchText = parsedResult.title + " " + parsedResult.address + " " + containerText + " " + parsedResult.link;
                    parsedResult.mobileNumber = ExtractMobileFromText(phoneSearchText);
                    if (!string.IsNullOrWhiteSpace(parsedResult.mobileNumber))
                    {
                        LogExtractor("CONTACT_FROM_SNIPPET provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " type=phone value=" + parsedResult.mobileNumber);
                    }

                    // Rows without a link have already left the loop above, so this block runs for
                    // every row that reaches this point.
                    if (!string.IsNullOrWhiteSpace(parsedResult.link))
                    {
                        // The domain filter applies only when at least one domain is selected. A
                        // null or empty selection accepts any domain. Out-of-domain rows get their
                        // own counter, which also keeps an all-filtered page from being flagged as
                        // a parser failure.
                        if (_selectedSocialSiteDomains != null && _selectedSocialSiteDomains.Count > 0 && !IsSelectedSocialDomain(parsedResult.link))
                        {
                            parseResult.OutOfDomainResults++;
                            LogExtractor("SOCIAL_DOMAIN_FILTER provider=" + activeSearchProvider
                                + " selectedSite=" + _selectedSocialSiteKey
                                + " url=" + parsedResult.link
                                + " accepted=false reason=out_of_domain");
                            continue;
                        }

                        bool svgIconCandidate;
                        string candidateRejectReason;
                        // Chrome rejections count in both page and run totals. SVG-icon cases are
                        // a subset counted again separately, so one SVG rejection adds two to the
                        // chrome total used after the loop.
                        if (ShouldRejectUiChromeCandidate(parsedResult.link, parsedResult.title, out candidateRejectReason, out svgIconCandidate))
                        {
                            parseResult.UiChromeRejected++;
                            _runUiChromeRejectedCount++;
                            if (svgIconCandidate)
                            {
                                parseResult.SvgIconRejected++;
                                _runSvgIconRejectedCount++;
                            }

                            LogExtractor("Candidate rejected reason=" + candidateRejectReason
                                + " provider=" + activeSearchProvider
                                + " pageStart=" + _currentCyclePageStart
                                + " selector=" + selectorFamilyUsed
                                + " sourceNodeType=" + sourceNodeType
                                + " linkSource=" + linkSource
                                + " title=" + parsedResult.title
                                + " link=" + parsedResult.link);
                            continue;
                        }

                        // RowsWithLink counts rows that passed the domain and chrome filters but
                        // have not yet met the relevance gate or dedupe.
                        parseResult.RowsWithLink++;

                        LogExtractor("Candidate row source provider=" + activeSearchProvider
                            + " pageStart=" + _currentCyclePageStart
                            + " selectorFamily=" + selectorFamilyUsed
                            + " sourceNodeType=" + sourceNodeType
                            + " linkSource=" + linkSource
                            + " title=" + parsedResult.title
                            + " link=" + parsedResult.link);

                        IncrementPlatformCounter(_platformCandidateFound, InferPlatformFromUrl(parsedResult.link), 1);
                    }

                    // E-mail and mobile counts are taken before the relevance gate and dedupe, so
                    // rows dropped below still appear in these counts.
                    if (!string.IsNullOrWhiteSpace(parsedResult.email))
                    {
                        parseResult.RowsWithEmail++;
                    }

                    if (!string.IsNullOrWhiteSpace(parsedResult.mobileNumber))
                    {
                        parseResult.RowsWithMobile++;
                    }

                    // Additional candidate-level relevance validation
                    if (!IsRowRelevantForIntent(parsedResult, snippetText, containerText))
                    {
                        // Rows failing the relevance check are counted so that a page with links
                        // but zero surviving candidates can be told apart after the loop.
                        parseResult.RowsRejectedByRelevance++;
                        LogExtractor("RESULT_CANDIDATE_REJECTED provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " reason=relevance_gate_failed title=" + parsedResult.title + " link=" + parsedResult.link);
                        continue;
                    }

                    // Only the first row with a given key is kept. A later duplicate is logged and
                    // dropped, though its counters above were already bumped.
                    string rowKey = BuildRowKey(parsedResult);
                    if (pageUrlDedupe.Add(rowKey))
                    {
                        parseResult.Rows.Add(parsedResult);
                        LogExtractor("RESULT_CANDIDATE_EXTRACTED provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " title=" + parsedResult.title + " link=" + parsedResult.link + " email=" + parsedResult.email + " mobile=" + parsedResult.mobileNumber);
                    }
                    else
                    {
                        LogExtractor("Page-level duplicate suppressed provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " rowKey=" + rowKey + " reason=same_page_duplicate");
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the row is dropped and the loop goes
                    // on to the next container.
                    LogExtractor("Container parse error provider=" + activeSearchProvider + " pageStart=" + _currentCyclePageStart + " index=" + i + " error=" + ex.Message);
                }
            }

            // A page with seen containers, no linked rows and no out-of-domain rows is treated as
            // a parser failure. The platform counter uses the selected site key rather than a
            // URL-inferred platform, and the raw HTML is saved as a snapshot.
            if (!parseResult.NoResultsDetected && parseResult.RowsSeen > 0 && parseResult.RowsWithLink == 0 && parseResult.OutOfDomainResults == 0)
            {
                parseResult.ParserNormalizationFailure = true;
                parseResult.ParserFailureReason = "rows_seen_but_no_links";

                string platform = _selectedSocialSiteKey;
                IncrementPlatformCounter(_platformParserNormalizationFailures, platform, 1);

                LogExtractor("parser_normalization_failure provider=" + activeSearchProvider
                    + " pageStart=" + _currentCyclePageStart
                    + " planLabel=" + (plan != null ? plan.Label : "")
                    + " platform=" + platform
                    + " reason=" + parseResult.ParserFailureReason
                    + " rowsSeen=" + parseResult.RowsSeen
                    + " containers=" + parseResult.Containers
                    + " url=" + currentUrl);

                SaveParserHtmlSnapshot(activeSearchProvider, pageHtml);
            }

            // Example: with 12 rows seen, the threshold is Math.Max(5, 6) = 6. Four chrome
            // rejections, two of them SVG, total 6 and meet it. If at most one row survived, the
            // page is flagged and that row is discarded.
            int chromeRejectedTotal = parseResult.UiChromeRejected + parseResult.SvgIconRejected;

            if (!parseResult.NoResultsDetected
                && parseResult.RowsSeen >= 10
                && chromeRejectedTotal >= Math.Max(5, parseResult.RowsSeen / 2)
                && parseResult.Rows.Count <= 1)
            {
                // This reason overwrites rows_seen_but_no_links when both checks hold, because
                // chrome rejections happen before RowsWithLink is counted.
                parseResult.ParserNormalizationFailure = true;
                parseResult.ParserFailureReason = "parser_failure_chrome_pollution";
                _runParserChromePollutionCount++;

                LogExtractor("parser_failure_chrome_pollution provider=" + activeSearchProvider
                    + " pageStart=" + _currentCyclePageStart
                    + " planLabel=" + (plan != null ? plan.Label : "")
                    + " rowsSeen=" + parseResult.RowsSeen
                    + " uiChromeRejected=" + parseResult.UiChromeRejected
                    + " svgIconRejected=" + parseResult.SvgIconRejected
                    + " url=" + currentUrl);

                // Clearing here means the run total and QueueFallbackMining see zero rows for a
                // polluted page.
                parseResult.Rows.Clear();
            }
            else if (!parseResult.NoResultsDetected
                && parseResult.RowsWithLink > 0
                && parseResult.Rows.Count == 0
                && parseResult.RowsRejectedByRelevance > 0)
            {
                LogExtractor("zero_candidate_relevance_filter provider=" + activeSearchProvider
                    + " pageStart=" + _currentCyclePageStart
                    + " planLabel=" + (plan != null ? plan.Label : "")
                    + " rowsWithLink=" + parseResult.RowsWithLink
                    + " rowsRejectedByRelevance=" + parseResult.RowsRejectedByRelevance
                    + " url=" + currentUrl);
            }

            LogExtractor("CONTACT_EXTRACTION_SUMMARY provider=" + activeSearchProvider
                + " pageStart=" + _currentCyclePageStart
                + " planLabel=" + (plan != null ? plan.Label : "")
                + " rowsWithEmail=" + parseResult.RowsWithEmail
                + " rowsWithMobile=" + parseResult.RowsWithMobile
                + " emailFromSnippet=" + parseResult.RowsWithEmailFromSnippet
                + " emailFromResultDom=" + parseResult.RowsWithEmailFromResultDom
                + " candidates=" + parseResult.Rows.Count
                + " containers=" + parseResult.Containers);

            // The next-page check reads the HTML for any page that gets this far, including pages
            // just flagged as parser failures.
            parseResult.HasNextPage = HasNextPageForProvider(activeSearchProvider, pageHtml);

            // Run totals use the capped container count and the row count after any clearing.
            // Early-return pages add nothing.
            _runTotalParsedContainers += parseResult.Containers;
            _runTotalCandidateRows += parseResult.Rows.Count;

            LogExtractor("RESULT_PARSE_SUMMARY provider=" + activeSearchProvider
                + " containers=" + parseResult.Containers
                + " rowsSeen=" + parseResult.RowsSeen
                + " rowsWithLink=" + parseResult.RowsWithLink
                + " candidateRows=" + parseResult.Rows.Count
                + " outOfDomain=" + parseResult.OutOfDomainResults
                + " parserNormalizationFailure=" + parseResult.ParserNormalizationFailure);

            LogExtractor("Parse completed cycleId=" + _pageCycleId
                + " pageStart=" + _currentCyclePageStart
                + " provider=" + activeSearchProvider
                + " url=" + parseResult.PageUrl
                + " planLabel=" + (plan != null ? plan.Label : "")
                + " pageClassification=" + parseResult.PageClassification
                + " pageClassificationReason=" + parseResult.PageClassificationReason
                + " noResultsDetected=" + parseResult.NoResultsDetected
                + " noResultsReason=" + parseResult.NoResultsReason
                + " parserNormalizationFailure=" + parseResult.ParserNormalizationFailure
                + " parserFailureReason=" + parseResult.ParserFailureReason
                + " containers=" + parseResult.Containers
                + " rowsSeen=" + parseResult.RowsSeen
                + " rowsWithLink=" + parseResult.RowsWithLink
                + " outOfDomainResults=" + parseResult.OutOfDomainResults
                + " uiChromeRejected=" + parseResult.UiChromeRejected
                + " svgIconRejected=" + parseResult.SvgIconRejected
                + " rowsRejectedByRelevance=" + parseResult.RowsRejectedByRelevance
                + " rowsWithEmail=" + parseResult.RowsWithEmail
                + " rowsWithMobile=" + parseResult.RowsWithMobile
                + " rowsWithEmailFromSnippet=" + parseResult.RowsWithEmailFromSnippet
                + " rowsWithEmailFromResultDom=" + parseResult.RowsWithEmailFromResultDom
                + " candidateRows=" + parseResult.Rows.Count);

            // Fallback mining receives the result on every path that reaches here, failure-flagged
            // or cleared pages included, together with the cycle id, page start and run id.
            QueueFallbackMining(parseResult, _pageCycleId, _currentCyclePageStart, _activeRunId);

            return parseResult;
        }
    }
}
