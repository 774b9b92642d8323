/*
 * Helper members of the social-media extractor form turn search-result HTML into candidate links,
 * titles and snippets, reject search-page clutter, and build per-provider queries and result-page
 * URLs. Candidate URLs are gathered from anchors and data attributes and unwrapped from redirect
 * wrappers. They are then screened by the title, icon and search-UI checks and by the
 * social-domain lists. Rows are identified by a normalised URL key, and phone numbers are reduced
 * to ASCII digits and matched or converted against the requested country prefixes. The methods
 * share the form's run state, so those fields must be set before a run uses them: the requested
 * location, keyword terms, mobile prefixes, selected and plan domains, locale settings and the
 * Google no-result streak.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using Clipboard = System.Windows.Forms.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;
using IDataObject = System.Windows.Forms.IDataObject;
using Control = System.Windows.Forms.Control;
using InputLanguage = System.Windows.Forms.InputLanguage;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using SearchOption = System.IO.SearchOption;
using TextBox = System.Windows.Forms.TextBox;
using WinTimer = System.Windows.Forms.Timer;

namespace WASender
{
    public partial class SocialMediaExtractor : WaAutoReplyBot.MyMaterialForm
    {
        /// <summary>
        /// Returns the title unchanged unless it counts as generic. A generic title is replaced by
        /// the result snippet first and by a slug from the link path second, and the log records
        /// which replacement was used or that none was found.
        /// </summary>
        private string TryReplaceGenericTitle(string title, string snippet, string link)
        {
            if (string.IsNullOrWhiteSpace(title)) return title;
            string normalized = title.Trim();
            string lower = normalized.ToLowerInvariant();
            // A title is generic when its lowercase form is exactly in _genericTitles. A title of
            // at most 20 characters is also generic when it contains any entry or is just
            // "facebook" or "instagram"; longer titles must match exactly.
            bool isGeneric = _genericTitles.Contains(lower) || (lower.Length <= 20 &&
                (_genericTitles.Any(g => lower.Contains(g)) || lower == "facebook" || lower == "instagram"));
            if (!isGeneric) return title;

            if (!string.IsNullOrWhiteSpace(snippet))
            {
                // The snippet is used only when, after NormalizeResultTitle, it is longer than 10
                // characters and is not itself a generic title.
                string snippetNorm = NormalizeResultTitle(snippet);
                if (snippetNorm.Length > 10 && !_genericTitles.Contains(snippetNorm.ToLowerInvariant()))
                {
                    // Only the first '.', '!' or '?' is considered, and the snippet is cut there
                    // only when that mark sits between 11 and 139 characters in; the mark itself
                    // is dropped. A snippet with no such cut is still limited to 140 characters.
                    int sentenceEnd = snippetNorm.IndexOfAny(new[] { '.', '!', '?' });
                    if (sentenceEnd > 10 && sentenceEnd < 140) snippetNorm = snippetNorm.Substring(0, sentenceEnd);
                    if (snippetNorm.Length > 140) snippetNorm = snippetNorm.Substring(0, 140).Trim();
                    LogExtractor("GENERIC_TITLE_REPLACED original=" + normalized + " replacement=snippet link=" + link);
                    return snippetNorm;
                }
            }

            // A link that is not an absolute URI makes the Uri constructor throw; the empty catch
            // swallows it and the method falls through to the rejection log.
            if (!string.IsNullOrWhiteSpace(link))
            {
                try
                {
                    Uri uri = new Uri(link);
                    string[] pathSegs = (uri.AbsolutePath ?? "").Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string slug = "";
                    for (int i = pathSegs.Length - 1; i >= 0; i--)
                    {
                        string seg = pathSegs[i];
                        if (Regex.IsMatch(seg, @"^\d+$") || seg.StartsWith("locale", StringComparison.OrdinalIgnoreCase)
                            || seg == "posts" || seg == "groups" || seg == "photos" || seg == "pages" || seg == "people") continue;
                        slug = seg.Replace("-", " ").Replace("_", " ").Replace("%20", " ");
                        break;
                    }
                    // Slugs shorter than 3 characters are ignored. The first letter is upper-cased
                    // and the host picks the prefix, so the example above becomes "Facebook - Joes
                    // Bakery"; other hosts get the bare slug.
                    if (!string.IsNullOrWhiteSpace(slug) && slug.Length >= 3)
                    {
                        slug = char.ToUpper(slug[0]) + slug.Substring(1);
                        string platform = (uri.Host ?? "").Replace("www.", "");
                        string platformPrefix = "";
                        if (platform.Contains("facebook")) platformPrefix = "Facebook";
                        else if (platform.Contains("instagram")) platformPrefix = "Instagram";
                        else if (platform.Contains("linkedin")) platformPrefix = "LinkedIn";
                        string derived = !string.IsNullOrWhiteSpace(platformPrefix) ? platformPrefix + " - " + slug : slug;
                        if (derived.Length > 140) derived = derived.Substring(0, 140).Trim();
                        LogExtractor("GENERIC_TITLE_REPLACED original=" + normalized + " replacement=url_slug link=" + link);
                        return derived;
                    }
                }
                catch { }
            }

            // Reaching this point leaves the original, untrimmed title in place.
            LogExtractor("GENERIC_TITLE_REJECTED original=" + normalized + " link=" + link + " reason=no_better_alternative");
            return title;
        }

        /// <summary>
        /// Picks the descriptive text of one result block, using engine-specific caption classes
        /// for Bing and for the default engine. Any exception during selection leaves the list
        /// empty, which leads to the whole-container fallback below.
        /// </summary>
        private static string ExtractSnippetText(HtmlNode container, bool isBingProvider)
        {
            if (container == null) return "";
            var snippets = new List<string>();
            try
            {
                var selectors = new List<HtmlNode>();
                string selector = isBingProvider
                    ? ".//div[contains(@class,'b_caption') or contains(@class,'b_snippet')] | .//p[contains(@class,'b_lineclamp')]"
                    : ".//div[contains(@class,'s3v9rd') or contains(@class,'ilUpNd') or contains(@class,'VwiC3b')]";
                var nodes = container.SelectNodes(selector);
                if (nodes != null) selectors.AddRange(nodes);
                // Plain <p> elements are used only when none of the class selectors matched.
                if (selectors.Count == 0)
                {
                    var pNodes = container.SelectNodes(".//p");
                    if (pNodes != null) selectors.AddRange(pNodes);
                }
                foreach (var node in selectors)
                {
                    string txt = SafeNodeText(node);
                    if (!string.IsNullOrWhiteSpace(txt)) snippets.Add(txt);
                }
            }
            catch { }
            // With no non-blank candidate, the text of the whole container is returned, or "" if
            // that is blank too.
            if (snippets.Count == 0)
            {
                string fallback = SafeNodeText(container);
                if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
                return "";
            }
            // The longest candidate wins, so "Open now" loses to "Bakery in Dubai serving cakes
            // daily".
            return snippets.OrderByDescending(x => x.Length).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Adds the HTML-decoded raw value plus every URL that can be dug out of it. One raw string
        /// may therefore add several entries, including duplicates, because the list is not
        /// de-duplicated here. Blank input adds nothing.
        /// </summary>
        private void AddCandidateHref(List<string> hrefs, string raw)
        {
            if (hrefs == null || string.IsNullOrWhiteSpace(raw)) return;
            string decoded = HttpUtility.HtmlDecode(raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(decoded)) return;
            hrefs.Add(decoded);

            // The first literal http(s) URL inside the value, such as a target embedded in a
            // tracking string.
            var absoluteMatch = Regex.Match(decoded, @"(https?:\/\/[^\s""'<>]+)", RegexOptions.IgnoreCase);
            if (absoluteMatch.Success) hrefs.Add(absoluteMatch.Groups[1].Value);

            // Generic redirect parameters (u, url, target, dest, destination, redirect) that
            // follow ? or &; the captured value is URL-decoded before it is added.
            var redirectMatch = Regex.Match(decoded, @"(?:\?|&)(?:u|url|target|dest|destination|redirect)=([^&]+)", RegexOptions.IgnoreCase);
            if (redirectMatch.Success)
            {
                string extracted = HttpUtility.UrlDecode(redirectMatch.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(extracted)) hrefs.Add(extracted);
            }

            var googleRedirectMatch = Regex.Match(decoded, @"\/url\?(?:q|url|u)=([^&\s""'<>]+)", RegexOptions.IgnoreCase);
            if (googleRedirectMatch.Success)
            {
                string extracted = HttpUtility.UrlDecode(googleRedirectMatch.Groups[1].Value);
                if (!string.IsNullOrWhiteSpace(extracted)) hrefs.Add(extracted);
                hrefs.Add("https://www.google.com/url?q=" + googleRedirectMatch.Groups[1].Value);
            }

            // When the value mentions Facebook or Instagram, a literal facebook.com or
            // instagram.com URL nested inside it is added as well. Percent-encoded targets do not
            // fit this pattern.
            if (decoded.IndexOf("facebook.com/l.php", StringComparison.OrdinalIgnoreCase) >= 0 ||
                decoded.IndexOf("instagram.com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                decoded.IndexOf("facebook.com", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var nestedSocial = Regex.Match(decoded, @"(https?:\/\/(?:[a-z0-9\-]+\.)?(?:facebook|instagram)\.com\/[^\s""'<>]+)", RegexOptions.IgnoreCase);
                if (nestedSocial.Success) hrefs.Add(nestedSocial.Groups[1].Value);
            }
        }

        /// <summary>
        /// Flags result titles that are search-page controls rather than results. Matching is a
        /// case-insensitive substring test, so any title containing a blocked phrase is flagged
        /// too, such as "Dubai News Today" because of "news".
        /// </summary>
        private static bool IsUiChromeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim().ToLowerInvariant();
            var blocked = new[]
            {
                "press / to jump to the search box",
                "quick settings",
                "sign in",
                "see more",
                "tools",
                "ai mode",
                "search settings",
                "safe search",
                "feedback",
                "search box",
                "web result with site links",
                "images",
                "news",
                "shopping",
                "videos",
                "maps"
            };
            return blocked.Any(b => t.Contains(b));
        }

        /// <summary>
        /// Flags SVG namespaces, .svg files, favicon and logo paths and the image hosts of Google
        /// and Bing, so icons inside result blocks are not taken as result links. Blank input
        /// returns false.
        /// </summary>
        private static bool IsSvgOrIconUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            string u = url.ToLowerInvariant();
            return u.Contains("w3.org/2000/svg") ||
                   u.EndsWith(".svg") ||
                   u.Contains("/favicon") ||
                   u.Contains("/logo") ||
                   u.Contains("gstatic.com") ||
                   u.Contains("google.com/images") ||
                   u.Contains("googleusercontent.com") ||
                   u.Contains("bing.com/sa/simg") ||
                   u.Contains("th.bing.com/th");
        }

        /// <summary>
        /// Unlike the icon check, a blank URL counts as UI here and is rejected. Fragment and
        /// javascript: links are UI. A /search? URL is UI unless it is on facebook.com,
        /// instagram.com or linkedin.com, so facebook.com/search?q=x passes this check.
        /// </summary>
        private static bool IsSearchEngineUiUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return true;
            string u = url.ToLowerInvariant();
            if (u.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.StartsWith("#", StringComparison.OrdinalIgnoreCase)) return true;
            return u.Contains("google.com/preferences") ||
                   u.Contains("accounts.google.com") ||
                   u.Contains("policies.google.com") ||
                   u.Contains("support.google.com") ||
                   u.Contains("bing.com/account") ||
                   u.Contains("bing.com/profile") ||
                   u.Contains("/setprefs") ||
                   u.Contains("/advanced_search") ||
                   (u.Contains("/search?") && !u.Contains("facebook.com") && !u.Contains("instagram.com") && !u.Contains("linkedin.com"));
        }

        /// <summary>
        /// The checks run in a fixed order and the first hit sets the reason: title chrome, then
        /// icon asset, then search-engine UI URL. Only the icon case sets svgOrIcon. A blank URL
        /// with a normal title therefore ends with "search_engine_ui_url".
        /// </summary>
        private bool ShouldRejectUiChromeCandidate(string url, string title, out string reason, out bool svgOrIcon)
        {
            reason = "";
            svgOrIcon = false;
            if (IsUiChromeText(title)) { reason = "ui_title_chrome"; return true; }
            if (IsSvgOrIconUrl(url)) { reason = "svg_or_icon_asset"; svgOrIcon = true; return true; }
            if (IsSearchEngineUiUrl(url)) { reason = "search_engine_ui_url"; return true; }
            return false;
        }

        /// <summary>
        /// Feeds each listed attribute of one node through AddCandidateHref, including ping and
        /// onclick values, whose embedded URLs are picked up by the regex steps there.
        /// </summary>
        private void AddCandidateHrefsFromNodeAttributes(List<string> hrefs, HtmlNode node)
        {
            if (hrefs == null || node == null) return;
            var attributeNames = new[] { "href", "data-href", "data-url", "data-cturl", "data-rw", "ping", "data-m", "onclick" };
            foreach (var attrName in attributeNames)
            {
                string attrValue = node.GetAttributeValue(attrName, "");
                if (string.IsNullOrWhiteSpace(attrValue)) continue;
                AddCandidateHref(hrefs, attrValue);
                // data-m holds JSON-like text. Its "u", "url" and "target" string values are
                // pulled out by regex rather than by a JSON parser. Each value goes through
                // AddCandidateHref again, after the whole attribute already has.
                if (string.Equals(attrName, "data-m", StringComparison.OrdinalIgnoreCase))
                {
                    var mURL = Regex.Match(attrValue, @"""u""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                    if (mURL.Success) AddCandidateHref(hrefs, mURL.Groups[1].Value);
                    var mURL2 = Regex.Match(attrValue, @"""url""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                    if (mURL2.Success) AddCandidateHref(hrefs, mURL2.Groups[1].Value);
                    var mTarget = Regex.Match(attrValue, @"""target""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase);
                    if (mTarget.Success) AddCandidateHref(hrefs, mTarget.Groups[1].Value);
                }
            }
        }

        /// <summary>
        /// Returns the same candidates as ExtractCandidateHrefInfos, reduced to their raw URL
        /// strings with case-insensitive de-duplication.
        /// </summary>
        private List<string> ExtractCandidateHrefs(HtmlNode container)
        {
            return ExtractCandidateHrefInfos(container)
                .Select(x => x.RawUrl)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Collects the raw candidate URLs of one result block together with where each came from.
        /// Every anchor href and anchor data-url is taken, then data-* attributes from at most the
        /// first 30 matching descendants. Values are neither decoded nor validated here.
        /// </summary>
        private List<CandidateHrefInfo> ExtractCandidateHrefInfos(HtmlNode container)
        {
            var infos = new List<CandidateHrefInfo>();
            if (container == null) return infos;

            var anchors = container.SelectNodes(".//a[@href]");
            if (anchors != null)
            {
                foreach (var a in anchors)
                {
                    string href = a.GetAttributeValue("href", "");
                    if (string.IsNullOrWhiteSpace(href)) continue;
                    infos.Add(new CandidateHrefInfo { RawUrl = href, SourceNodeType = a.Name, LinkSource = "anchor_href" });
                    string dataUrl = a.GetAttributeValue("data-url", "");
                    if (!string.IsNullOrWhiteSpace(dataUrl)) infos.Add(new CandidateHrefInfo { RawUrl = dataUrl, SourceNodeType = a.Name, LinkSource = "anchor_data_url" });
                }
            }

            // Anchors that carry data-url match this query too, so the same value can be gathered
            // twice under different LinkSource tags.
            var extraNodes = container.SelectNodes(".//*[@data-href or @data-url or @data-cturl or @data-m]");
            if (extraNodes != null)
            {
                foreach (var node in extraNodes.Take(30))
                {
                    foreach (var attrName in new[] { "data-href", "data-url", "data-cturl", "data-m" })
                    {
                        string attrValue = node.GetAttributeValue(attrName, "");
                        if (!string.IsNullOrWhiteSpace(attrValue))
                            infos.Add(new CandidateHrefInfo { RawUrl = attrValue, SourceNodeType = node.Name, LinkSource = "result_block_" + attrName });
                    }
                }
            }

            // Grouping keeps the first entry per URL, compared without case, so anchor tags win
            // over the result_block_ tags for the same value.
            return infos
                .Where(x => !string.IsNullOrWhiteSpace(x.RawUrl))
                .GroupBy(x => x.RawUrl, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        private static bool IsLikelyEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string lower = value.Trim().ToLowerInvariant();
            if (lower.Contains("example.") || lower.Contains("@email.") || lower.Contains("@mail.")) return false;
            if (lower.EndsWith(".jpg") || lower.EndsWith(".png") || lower.EndsWith(".gif")) return false;
            return true;
        }

        /// <summary>
        /// Turns a 0-based result offset into each engine's paging parameter; the query is appended
        /// as given, with no escaping here. For startIndex 10 the URLs get Bing first=11, Yahoo
        /// b=11, Baidu pn=10 and Google start=10. Bing, Yahoo and Baidu clamp negative offsets;
        /// Google does not.
        /// </summary>
        private string BuildSearchUrl(string provider, string query, int startIndex)
        {
            string normalized = NormalizeProvider(provider);
            if (normalized == "bing")
            {
                int first = startIndex + 1;
                if (first < 1) first = 1;
                string bingLocale = "";
                // Market and country code are added only when _bingMarket is set.
                if (!string.IsNullOrWhiteSpace(_bingMarket))
                    bingLocale = "&mkt=" + _bingMarket + "&cc=" + _bingCc;
                return "https://www.bing.com/search?setlang=en&q=" + query + "&first=" + first + bingLocale;
            }
            if (normalized == "yahoo")
            {
                int startPos = startIndex + 1;
                if (startPos < 1) startPos = 1;
                return "https://search.yahoo.com/search?p=" + query + "&b=" + startPos;
            }
            if (normalized == "baidu")
            {
                int startPos = Math.Max(0, startIndex);
                return "https://www.baidu.com/s?wd=" + query + "&pn=" + startPos;
            }
            // Any provider that NormalizeProvider does not map to bing, yahoo or baidu falls
            // through to Google.
            string googleLocale = "";

            // After repeated zero-result pages, append gl/hl only.
            if (_googleNoResultStreak >= 2 && !string.IsNullOrWhiteSpace(_googleGl))
            {
                googleLocale = "&gl=" + _googleGl + "&hl=" + _googleHl;
            }

            string googleHost = string.IsNullOrWhiteSpace(_googleHost) ? "www.google.com" : _googleHost;
            string variant = string.IsNullOrWhiteSpace(googleLocale) ? "no_region" : "gl_only";
            LogExtractor("GOOGLE_URL_VARIANT_SELECTED variant=" + variant + " googleNoResultStreak=" + _googleNoResultStreak);
            return "https://" + googleHost + "/search?q=" + query + "&start=" + startIndex + googleLocale;
        }

        /// <summary>
        /// Clears the current processing cycle: -1 marks no active cycle, and a null reason is
        /// stored as empty.
        /// </summary>
        private void ResetCycleState(string reason = "")
        {
            _cycleReason = reason ?? "";
            _processingCycleId = -1;
        }

        private static string NormalizeUrlForIdentity(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return "";
            try
            {
                var uri = new Uri(link.Trim());
                string host = (uri.Host ?? "").ToLowerInvariant();
                if (host.StartsWith("www.")) host = host.Substring(4);
                string path = (uri.AbsolutePath ?? "").Trim().Trim('/').ToLowerInvariant();
                return host + "/" + path;
            }
            catch
            {
                return (link ?? "").Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// HTML-decodes, lower-cases and collapses whitespace runs to one space, so "Joe&amp;#39;s
        /// Bakery" becomes "joe's bakery".
        /// </summary>
        private static string NormalizeIdentityText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string n = HttpUtility.HtmlDecode(value).Trim().ToLowerInvariant();
            n = Regex.Replace(n, @"\s+", " ");
            return n;
        }

        /// <summary>
        /// Maps each digit from the listed native scripts to its ASCII digit by its offset from
        /// that block's zero code point. Every other character, including ASCII digits, is copied
        /// unchanged. Null or blank input is returned as is.
        /// </summary>
        private static string NormalizeUnicodeDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                // Bengali
                else if (c >= 0x09E6 && c <= 0x09EF) sb.Append((char)('0' + (c - 0x09E6)));
                // Arabic-Indic
                else if (c >= 0x0660 && c <= 0x0669) sb.Append((char)('0' + (c - 0x0660)));
                // Extended Arabic-Indic
                else if (c >= 0x06F0 && c <= 0x06F9) sb.Append((char)('0' + (c - 0x06F0)));
                // Devanagari
                else if (c >= 0x0966 && c <= 0x096F) sb.Append((char)('0' + (c - 0x0966)));
                // Thai
                else if (c >= 0x0E50 && c <= 0x0E59) sb.Append((char)('0' + (c - 0x0E50)));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only ASCII digits after script digits are mapped, so "+971 50-123 4567" becomes
        /// "971501234567"; blank input gives "".
        /// </summary>
        private static string DigitsOnly(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return new string(NormalizeUnicodeDigits(value).Where(c => c >= '0' && c <= '9').ToArray());
        }

        /// <summary>
        /// The identity of a result row is the normalised link when that yields anything. Otherwise
        /// it is a fallback built from the normalised title and originalLink, and it is empty when
        /// all three are blank.
        /// </summary>
        private static string BuildBaseRowIdentity(DataResultModel item)
        {
            string u1 = NormalizeUrlForIdentity(item?.link ?? "");
            string t1 = NormalizeIdentityText(item?.title ?? "");
            if (!string.IsNullOrWhiteSpace(u1)) return "url:" + u1;

            string u2 = NormalizeUrlForIdentity(item?.originalLink ?? "");
            if (!string.IsNullOrWhiteSpace(t1) || !string.IsNullOrWhiteSpace(u2))
                return ("fallback:" + t1 + "|" + u2).Trim('|');
            return "";
        }

        /// <summary>
        /// A row key is the base identity unchanged, so two rows whose links differ only in case,
        /// www, query or trailing slash share one key.
        /// </summary>
        private static string BuildRowKey(DataResultModel item)
        {
            return BuildBaseRowIdentity(item);
        }

        /// <summary>
        /// Reduces a configured prefix to digits and drops an international "00", so "+971" and
        /// "00971" both give "971".
        /// </summary>
        private static string NormalizePrefixForMatch(string rawPrefix)
        {
            if (string.IsNullOrWhiteSpace(rawPrefix)) return "";
            string digits = DigitsOnly(rawPrefix);
            if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits.Substring(2);
            return digits;
        }

        /// <summary>
        /// Accepts a number with 8 to 15 digits, counted after script digits are mapped and a
        /// leading "00" is removed. The result always carries a leading "+", whatever the input
        /// started with. Example: "00971 50 123 4567" gives "+971501234567", and "12345" gives "".
        /// </summary>
        private static string NormalizePhoneCandidate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string digits = DigitsOnly(raw);
            if (string.IsNullOrWhiteSpace(digits)) return "";
            if (digits.StartsWith("00", StringComparison.Ordinal))
            {
                digits = digits.Substring(2);
            }
            if (digits.Length < 8 || digits.Length > 15) return "";
            return "+" + digits;
        }

        /// <summary>
        /// Returns true with a "+digits" number when the candidate is well-formed and fits one of
        /// _requestedMobilePrefixes; reason records which rule decided. Prefixes are tried in list
        /// order, and each gets three rules in turn: the number already starts with the prefix, a
        /// local number with leading zeros, a local number without them. The first rule that
        /// accepts wins.
        /// </summary>
        private bool TryNormalizePhoneForRequestedRegion(string rawCandidate, out string normalizedPhone, out string reason)
        {
            normalizedPhone = "";
            reason = "";
            string normalizedFormat = NormalizePhoneCandidate(rawCandidate);
            if (string.IsNullOrWhiteSpace(normalizedFormat))
            {
                reason = "invalid_length_or_format";
                return false;
            }
            string digits = DigitsOnly(normalizedFormat);
            // A number written with "+" or "00" already carries its own country code, so only
            // the prefix match below may accept it; the local-number rules never apply to it.
            bool international = rawCandidate.Trim().StartsWith("+", StringComparison.Ordinal) || DigitsOnly(rawCandidate).StartsWith("00", StringComparison.Ordinal);
            // Without a prefix filter, every well-formed number is accepted as formatted.
            if (_requestedMobilePrefixes == null || _requestedMobilePrefixes.Count == 0)
            {
                normalizedPhone = normalizedFormat;
                reason = "accepted_no_prefix_filter";
                return true;
            }

            foreach (var pRaw in _requestedMobilePrefixes)
            {
                // Blank prefixes, or prefixes with no digits, are skipped.
                string prefix = NormalizePrefixForMatch(pRaw);
                if (string.IsNullOrWhiteSpace(prefix)) continue;
                if (digits.StartsWith(prefix, StringComparison.Ordinal))
                {
                    normalizedPhone = "+" + digits;
                    reason = "accepted_prefix_match";
                    return true;
                }

                // Local number with leading 0: drop the zeros and add the country prefix
                if (!international && digits.StartsWith("0", StringComparison.Ordinal) && prefix.Length >= 2)
                {
                    // Example with prefix "971": "050 123 4567" gives digits "0501234567" and
                    // local "501234567" (9 digits), so the result is "+971501234567". A 1-digit
                    // prefix such as "1" never uses this rule.
                    string local = digits.TrimStart('0');
                    if (local.Length >= 7 && local.Length <= 11)
                    {
                        normalizedPhone = "+" + prefix + local;
                        reason = "accepted_local_to_country";
                        LogExtractor("PHONE_LOCAL_COUNTRY_NORMALIZED raw=" + rawCandidate + " prefix=" + prefix + " local=" + local + " normalized=" + normalizedPhone);
                        return true;
                    }
                }

                // Local number without leading 0: add the country prefix when the length is plausible.
                if (!international && !digits.StartsWith(prefix, StringComparison.Ordinal) && digits.Length >= 8 && digits.Length <= 11)
                {
                    // Applies to 8 to 11 digit numbers that do not start with the prefix,
                    // including zero-led ones the previous rule did not take. Each known prefix
                    // has its own allowed local length. Example: prefix "91" with "98765 43210"
                    // (10 digits) gives "+919876543210".
                    string candidate = prefix + digits;
                    if (candidate.Length >= 10 && candidate.Length <= 15)
                    {
                        bool plausibleMobile = true;
                        if (prefix == "55")
                        {
                            // Accept Brazilian local formats of 10 or 11 digits.
                            plausibleMobile = digits.Length == 10 || digits.Length == 11;
                            if (plausibleMobile && digits.Length == 11)
                            {
                                // An 11-digit Brazilian number must have 9, 8, 7, 6, 5, 3 or 2 as
                                // its third digit. For example, "11987654321" has '9' there and
                                // becomes "+5511987654321".
                                char thirdDigit = digits[2];
                                plausibleMobile = thirdDigit == '9' || thirdDigit == '8' || thirdDigit == '7' || thirdDigit == '6' || thirdDigit == '5' || thirdDigit == '3' || thirdDigit == '2';
                            }
                        }
                        else if (prefix == "880")
                        {
                            plausibleMobile = digits.Length >= 10 && digits.Length <= 11;
                        }
                        else if (prefix == "91")
                        {
                            plausibleMobile = digits.Length == 10;
                        }
                        else if (prefix == "971")
                        {
                            plausibleMobile = digits.Length == 9;
                        }
                        else if (prefix == "61")
                        {
                            plausibleMobile = digits.Length == 9 || digits.Length == 10;
                        }
                        else if (prefix == "1")
                        {
                            plausibleMobile = digits.Length == 10;
                        }
                        else if (prefix == "44")
                        {
                            plausibleMobile = digits.Length >= 10 && digits.Length <= 11;
                        }
                        else if (prefix == "64")
                        {
                            plausibleMobile = digits.Length >= 8 && digits.Length <= 10;
                        }
                        else if (prefix == "92")
                        {
                            plausibleMobile = digits.Length >= 10 && digits.Length <= 11;
                        }
                        else
                        {
                            // Prefixes without a rule of their own accept any local number of 8 to
                            // 11 digits.
                            plausibleMobile = digits.Length >= 8 && digits.Length <= 11;
                        }

                        if (plausibleMobile)
                        {
                            normalizedPhone = "+" + prefix + digits;
                            reason = "accepted_local_no_zero_prefix";
                            LogExtractor("PHONE_LOCAL_COUNTRY_NORMALIZED raw=" + rawCandidate + " prefix=" + prefix + " local=" + digits + " normalized=" + normalizedPhone);
                            return true;
                        }
                    }
                }
            }

            // Reached only when no prefix accepted the number under any rule.
            reason = "prefix_mismatch";
            return false;
        }

        /// <summary>
        /// Location text wins over prefixes, and matching is by substring, so "Dubai Marina" gives
        /// "AE"; "bd" only counts as an exact match and "india" only as a whole word, so "Indiana"
        /// is not India. Otherwise the first prefix in the list that is
        /// 971, 880, 91 or 92 decides. An empty result means unknown.
        /// </summary>
        private static string InferCountryIso2(List<string> prefixes, string location)
        {
            string loc = (location ?? "").Trim().ToLowerInvariant();
            if (loc.Contains("uae") || loc.Contains("united arab emirates") || loc.Contains("dubai") || loc.Contains("abu dhabi")) return "AE";
            if (loc.Contains("bangladesh") || loc == "bd") return "BD";
            if (Regex.IsMatch(loc, @"\bindia\b")) return "IN";
            if (loc.Contains("pakistan")) return "PK";

            if (prefixes != null && prefixes.Count > 0)
            {
                foreach (var p in prefixes)
                {
                    string x = NormalizePrefixForMatch(p);
                    if (x == "971") return "AE";
                    if (x == "880") return "BD";
                    if (x == "91") return "IN";
                    if (x == "92") return "PK";
                }
            }
            return "";
        }
        /// <summary>
        /// True when the host equals a listed domain or is a subdomain of one, or when it contains
        /// wa.me or "whatsapp.". The dot in the suffix test keeps "notfacebook.com" from matching
        /// "facebook.com". Null or unparsable links return false through the catch.
        /// </summary>
        private bool IsSocialOrContactDomain(string link)
        {
            try
            {
                string host = new Uri(link).Host.ToLowerInvariant();
                return _socialDomains.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase))
                       || host.Contains("wa.me") || host.Contains("whatsapp.");
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the active plan's domains when that list is non-empty, otherwise the user-selected
        /// site domains. No list, an empty list or a blank link gives false.
        /// </summary>
        private bool IsSelectedSocialDomain(string link)
        {
            var selectedDomains = (_activePlanDomains != null && _activePlanDomains.Count > 0)
                ? _activePlanDomains
                : _selectedSocialSiteDomains;
            if (string.IsNullOrWhiteSpace(link) || selectedDomains == null || selectedDomains.Count == 0) return false;
            try
            {
                string host = new Uri(link).Host.ToLowerInvariant();
                return selectedDomains.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs a substring test on the whole lower-cased URL, so a match in the host or the query
        /// also counts.
        /// </summary>
        private static bool IsProfileOrContactPath(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return false;
            string l = link.ToLowerInvariant();
            return l.Contains("/profile") || l.Contains("/user/") || l.Contains("/contact") || l.Contains("/about");
        }

        /// <summary>
        /// Removes every inner double quote and wraps the trimmed text in quotes, so  Joe "the"
        /// baker  becomes a quoted Joe the baker. Blank input gives "".
        /// </summary>
        private string QuoteTerm(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return "\"" + value.Trim().Replace("\"", "") + "\"";
        }

        /// <summary>
        /// Only the first keyword term of the run is used, and no terms give "".
        /// </summary>
        private string GetSelectedKeyword()
        {
            if (_keywordTermsForRun == null || _keywordTermsForRun.Count == 0) return "";
            return _keywordTermsForRun[0];
        }

        /// <summary>
        /// The tests run in order and the first match wins, so "iphone 15 near me" is
        /// ConsumerProduct, not LocalService. Other examples: "ssd 512 gb" is ConsumerProduct,
        /// "pizza near me" is LocalService, "acme ltd" is BusinessCompany and "bakery" is General.
        /// </summary>
        private KeywordClass DetermineKeywordClass(string keyword)
        {
            string k = (keyword ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(k)) return KeywordClass.General;

            // Product/consumer item: letters followed by number, or number followed by spec
            if (Regex.IsMatch(k, @"\b[a-z]{2,}\s*\d{1,4}\b", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(k, @"\d{1,4}\s*(pro|max|ultra|plus|lite|gb|tb|mm|ml|kg)\b", RegexOptions.IgnoreCase))
                return KeywordClass.ConsumerProduct;

            // Local service / near-me style
            if (Regex.IsMatch(k, @"\b(near me|near)\b", RegexOptions.IgnoreCase))
                return KeywordClass.LocalService;

            // Business / company
            if (Regex.IsMatch(k, @"\b(co\.?|inc|ltd|llc|pvt)\b", RegexOptions.IgnoreCase))
                return KeywordClass.BusinessCompany;

            return KeywordClass.General;
        }

        private bool IsFacebookInstagramMode()
        {
            // Compares _selectedSocialSiteKey without regard to case.
            return string.Equals(_selectedSocialSiteKey, "facebook", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(_selectedSocialSiteKey, "instagram", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives a short region word for queries. Four long country names are abbreviated first,
        /// then the ISO2 code is used if known, then the first token of the location. Example:
        /// "Dhaka, Bangladesh" with no ISO2 gives "Dhaka".
        /// </summary>
        private string GetSoftRegionTerm()
        {
            string loc = (_requestedLocation ?? "").Trim();
            string loc2 = loc.ToLowerInvariant();
            if (loc2.Contains("united arab emirates")) return "UAE";
            if (loc2.Contains("united states")) return "USA";
            if (loc2.Contains("united kingdom")) return "UK";
            if (loc2.Contains("south korea")) return "Korea";
            if (!string.IsNullOrWhiteSpace(_regionCountryIso2)) return _regionCountryIso2;
            if (string.IsNullOrWhiteSpace(loc)) return "";
            string[] parts = loc.Split(new[] { ' ', ',', '-', '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return loc;
            return parts[0];
        }

        /// <summary>
        /// Only the first domain becomes a site: filter, the same for every provider, so
        /// ["facebook.com","instagram.com"] gives "site:facebook.com".
        /// </summary>
        private string BuildDomainClause(List<string> domains, string provider)
        {
            if (domains == null || domains.Count == 0) return "";
            return "site:" + domains[0];
        }

        /// <summary>
        /// Joins the site filter, keyword, location and a profile suffix with spaces, after
        /// stripping double quotes from keyword and location; blank parts are left out. Example:
        /// keyword "bakery", location "Dubai", domain facebook.com and DomainContact give
        /// site:facebook.com bakery Dubai (about OR contact).
        /// </summary>
        private string BuildProviderQuery(string provider, SearchProfile profile, List<string> domains)
        {
            string keyword = (GetSelectedKeyword() ?? "").Replace("\"", "").Trim();
            string location = (_requestedLocation ?? "").Replace("\"", "").Trim();
            string domainClause = BuildDomainClause(domains, provider);

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(domainClause)) parts.Add(domainClause);
            if (!string.IsNullOrWhiteSpace(keyword)) parts.Add(keyword);
            if (!string.IsNullOrWhiteSpace(location)) parts.Add(location);

            if (profile == SearchProfile.DomainBusiness) parts.Add("business");
            else if (profile == SearchProfile.DomainContact) parts.Add("(about OR contact)");
            else if (profile == SearchProfile.DomainPhone) parts.Add("(phone OR mobile OR whatsapp)");
            // Other profiles: no suffix

            return string.Join(" ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }
}
