/*
 * Small support members of the social-media extractor form: the debug log, the run status text on
 * label2, the cycle state, run id and run time cap, HTML node and text helpers, result URL
 * normalization (unwrapping Google and Bing redirect wrappers), platform counters, parser HTML
 * snapshots, and the background fallback mining that fetches a result row's page with HttpClient
 * and fills the row's empty e-mail and mobile fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using HtmlAgilityPack;

namespace WASender
{
    public partial class SocialMediaExtractor : WaAutoReplyBot.MyMaterialForm
    {
        /// <summary>
        /// Lower-case titles that say nothing about the result; see TryReplaceGenericTitle.
        /// </summary>
        private readonly HashSet<string> _genericTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "facebook", "instagram", "linkedin", "tiktok", "youtube", "twitter", "log in", "login", "sign up",
            "signup", "home", "photos", "videos", "about", "posts", "reels", "untitled", "page not found"
        };

        /// <summary>
        /// Shared by every fallback mining request; the browser belongs to the run.
        /// </summary>
        private static readonly HttpClient _fallbackMiningHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Row key -> run id of its last mining, so a row repeated by later plans is fetched once per run.
        /// </summary>
        private readonly Dictionary<string, string> _fallbackMinedRunByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private void LogExtractor(string message)
        {
            Config.WriteDebugLog("SocialMediaExtractor", message);
        }

        /// <summary>
        /// Shows the run status on the status label (label2); safe from any thread.
        /// </summary>
        private void UpdateRunStatusMessage(string message)
        {
            try
            {
                if (IsDisposed || label2 == null || label2.IsDisposed) return;
                if (InvokeRequired)
                {
                    BeginInvoke((MethodInvoker)(() => UpdateRunStatusMessage(message)));
                    return;
                }
                label2.Text = message ?? "";
                LogExtractor("RUN_STATUS message=" + message);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void SetCycleState(ExtractorCycleState state, string reason)
        {
            ExtractorCycleState previous;
            lock (_stateLock)
            {
                previous = _cycleState;
                _cycleState = state;
                _cycleReason = reason ?? "";
            }
            LogExtractor("CYCLE_STATE " + previous + "->" + state + " reason=" + reason + " cycleId=" + _pageCycleId);
        }

        private string CreateRunId()
        {
            return DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private bool IsRunTimeExceeded()
        {
            if (_runStartedAtUtc == DateTime.MinValue) return false;
            return (DateTime.UtcNow - _runStartedAtUtc).TotalMilliseconds > _maxRunDurationMs;
        }

        /// <summary>
        /// The nodes matching the XPath, or an empty list when nothing matches or the query fails.
        /// </summary>
        private List<HtmlNode> SelectNodesList(HtmlNode node, string xpath)
        {
            if (node == null || string.IsNullOrWhiteSpace(xpath)) return new List<HtmlNode>();
            try
            {
                HtmlNodeCollection nodes = node.SelectNodes(xpath);
                return nodes != null ? nodes.ToList() : new List<HtmlNode>();
            }
            catch (Exception ex)
            {
                LogExtractor("SelectNodes failed xpath=" + xpath + " error=" + ex.Message);
                return new List<HtmlNode>();
            }
        }

        /// <summary>
        /// The node's decoded text with whitespace collapsed; "" for null or on error.
        /// </summary>
        private static string SafeNodeText(HtmlNode node)
        {
            if (node == null) return "";
            try
            {
                return NormalizeResultTitle(node.InnerText);
            }
            catch
            {
                return "";
            }
        }

        private static string NormalizeResultTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "";
            return Regex.Replace(HttpUtility.HtmlDecode(title), @"\s+", " ").Trim();
        }

        /// <summary>
        /// HTML-decodes a result href, makes a relative one absolute on the active provider's host
        /// and unwraps Google /url?q= (or url=) and Bing /ck/a?u=a1&lt;base64url&gt; redirect
        /// wrappers. Anything else is returned decoded and trimmed; blank gives "".
        /// </summary>
        private string NormalizeResultUrl(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl)) return "";
            string url = HttpUtility.HtmlDecode(rawUrl).Trim();
            if (url.StartsWith("//", StringComparison.Ordinal))
            {
                url = "https:" + url;
            }
            else if (url.StartsWith("/", StringComparison.Ordinal))
            {
                string provider = NormalizeProvider(activeSearchProvider);
                string host = provider == "bing" ? "www.bing.com"
                    : provider == "yahoo" ? "search.yahoo.com"
                    : provider == "baidu" ? "www.baidu.com"
                    : (string.IsNullOrWhiteSpace(_googleHost) ? "www.google.com" : _googleHost);
                url = "https://" + host + url;
            }

            try
            {
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return url;
                string uriHost = uri.Host.ToLowerInvariant();
                var query = HttpUtility.ParseQueryString(uri.Query);
                if (uriHost.Contains("google.") && uri.AbsolutePath == "/url")
                {
                    string target = (query["q"] ?? query["url"] ?? "").Trim();
                    if (IsValidHttpLink(target)) return target;
                }
                else if (uriHost.Contains("bing.") && uri.AbsolutePath.StartsWith("/ck/a", StringComparison.OrdinalIgnoreCase))
                {
                    string u = (query["u"] ?? "").Trim();
                    if (u.StartsWith("a1", StringComparison.Ordinal)) u = u.Substring(2);
                    string b64 = u.Replace('-', '+').Replace('_', '/');
                    b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                    string target = Encoding.UTF8.GetString(Convert.FromBase64String(b64)).Trim();
                    if (IsValidHttpLink(target)) return target;
                }
            }
            catch { }
            return url;
        }

        /// <summary>
        /// The platform of a URL's host (facebook, instagram, linkedin, tiktok, youtube, twitter,
        /// telegram, whatsapp), "other" for any other host, "unknown" when no host can be read.
        /// </summary>
        private string InferPlatformFromUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(NormalizeResultUrl(url), UriKind.Absolute, out uri) || string.IsNullOrWhiteSpace(uri.Host)) return "unknown";
            string host = uri.Host.ToLowerInvariant();
            Func<string, bool> on = d => host == d || host.EndsWith("." + d, StringComparison.Ordinal);
            if (on("facebook.com") || on("fb.com")) return "facebook";
            if (on("instagram.com")) return "instagram";
            if (on("linkedin.com")) return "linkedin";
            if (on("tiktok.com")) return "tiktok";
            if (on("youtube.com") || on("youtu.be")) return "youtube";
            if (on("x.com") || on("twitter.com")) return "twitter";
            if (on("t.me") || on("telegram.me")) return "telegram";
            if (on("wa.me") || on("whatsapp.com")) return "whatsapp";
            return "other";
        }

        private void IncrementPlatformCounter(Dictionary<string, int> counters, string platform, int delta)
        {
            if (counters == null) return;
            string key = string.IsNullOrWhiteSpace(platform) ? "unknown" : platform.Trim().ToLowerInvariant();
            int current;
            counters.TryGetValue(key, out current);
            counters[key] = current + delta;
        }

        /// <summary>
        /// "facebook:3,instagram:1" in key order, or "none" when there is nothing to show.
        /// </summary>
        private string FormatPlatformCounters(Dictionary<string, int> counters)
        {
            if (counters == null || counters.Count == 0) return "none";
            return string.Join(",", counters.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Select(x => x.Key + ":" + x.Value));
        }

        /// <summary>
        /// Writes the page HTML to ParserSnapshots beside the logs, named by provider and time; never throws.
        /// </summary>
        private void SaveParserHtmlSnapshot(string provider, string html)
        {
            try
            {
                string dir = Path.Combine(Config.LogDirectory, "ParserSnapshots");
                Directory.CreateDirectory(dir);
                string name = string.IsNullOrWhiteSpace(provider) ? "unknown" : provider.Trim();
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                string path = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".html");
                File.WriteAllText(path, html ?? "", Encoding.UTF8);
                LogExtractor("PARSER_SNAPSHOT_SAVED provider=" + provider + " path=" + path);
            }
            catch (Exception ex)
            {
                LogExtractor("PARSER_SNAPSHOT_FAILED provider=" + provider + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// For each of the page's rows that has a link but lacks an e-mail or a mobile, fetches the
        /// row's page in the background (at most two at once through _minerSemaphore) and fills the
        /// row's empty fields, in the model and the grid. Results of an older run are dropped.
        /// </summary>
        private void QueueFallbackMining(ParsePageResult result, int cycleId, int pageStart, string runId)
        {
            if (result == null || result.Rows == null || result.Rows.Count == 0 || string.IsNullOrWhiteSpace(runId)) return;
            CancellationToken token = _runCts?.Token ?? CancellationToken.None;

            foreach (DataResultModel row in result.Rows)
            {
                if (row == null || !IsValidHttpLink(row.link) || IsSearchEngineLink(row.link)) continue;
                if (!string.IsNullOrWhiteSpace(row.email) && !string.IsNullOrWhiteSpace(row.mobileNumber)) continue;
                string rowKey = BuildRowKey(row);
                string baseIdentity = BuildBaseRowIdentity(row);
                if (string.IsNullOrWhiteSpace(rowKey)) continue;
                lock (_fallbackMinedRunByKey)
                {
                    string minedRun;
                    if (_fallbackMinedRunByKey.TryGetValue(rowKey, out minedRun) && minedRun == runId) continue;
                    _fallbackMinedRunByKey[rowKey] = runId;
                }

                DataResultModel parsedRow = row;
                string link = row.link;
                LogExtractor("FALLBACK_MINING_QUEUED cycleId=" + cycleId + " pageStart=" + pageStart + " url=" + link);
                _ = Task.Run(async () =>
                {
                    bool entered = false;
                    try
                    {
                        await _minerSemaphore.WaitAsync(token);
                        entered = true;
                        if (runId != _activeRunId) return;

                        // The key the merge keeps the row under: its own, or the one its base identity maps to; null before the merge.
                        Func<string> findModelKey = () =>
                        {
                            string mappedKey;
                            if (_resultByKey.ContainsKey(rowKey)) return rowKey;
                            if (!string.IsNullOrWhiteSpace(baseIdentity) && _rowKeyByBaseIdentity.TryGetValue(baseIdentity, out mappedKey)
                                && _resultByKey.ContainsKey(mappedKey)) return mappedKey;
                            return null;
                        };
                        lock (_modelLock)
                        {
                            string key = findModelKey();
                            DataResultModel current = key != null ? _resultByKey[key] : parsedRow;
                            if (!string.IsNullOrWhiteSpace(current.email) && !string.IsNullOrWhiteSpace(current.mobileNumber)) return;
                        }

                        string html;
                        using (HttpResponseMessage response = await _fallbackMiningHttp.GetAsync(link, token))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                LogExtractor("FALLBACK_MINING_FAILED url=" + link + " status=" + (int)response.StatusCode);
                                return;
                            }
                            html = await response.Content.ReadAsStringAsync();
                        }
                        if (runId != _activeRunId)
                        {
                            LogExtractor("FALLBACK_MINING_DROPPED url=" + link + " reason=run_changed");
                            return;
                        }

                        // Like deep enrichment: up to 5000 characters of visible text plus up to 100 links.
                        var doc = LoadHtmlDoc(html);
                        foreach (HtmlNode n in SelectNodesList(doc.DocumentNode, "//script | //style")) n.Remove();
                        string text = SafeNodeText(doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode);
                        if (text.Length > 5000) text = text.Substring(0, 5000);
                        List<string> hrefs = SelectNodesList(doc.DocumentNode, "//a[@href]")
                            .Select(a => HttpUtility.HtmlDecode(a.GetAttributeValue("href", "")).Trim())
                            .Where(h => h.Length > 0)
                            .Take(100)
                            .ToList();
                        string combined = text + "\n" + string.Join("\n", hrefs);

                        string foundEmail = ExtractEmailFromText(combined);
                        string foundPhone = ExtractMobileFromText(combined);
                        foreach (string href in hrefs)
                        {
                            if (string.IsNullOrWhiteSpace(foundEmail) && href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                                foundEmail = href.Substring(7).Split('?')[0].Trim();
                            if (!string.IsNullOrWhiteSpace(foundPhone)) continue;
                            string phoneRaw = href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? href.Substring(4) : "";
                            Match wa = Regex.Match(href, @"(?:wa\.me|api\.whatsapp\.com|whatsapp\.com/send)\S*?(\+?\d[\d\s\-]{7,})", RegexOptions.IgnoreCase);
                            if (wa.Success) phoneRaw = wa.Groups[1].Value;
                            string normalizedPhone;
                            if (phoneRaw.Length > 0 && TryNormalizePhoneForRequestedRegion(phoneRaw.Replace(" ", "").Replace("-", "").Trim(), out normalizedPhone, out _))
                                foundPhone = normalizedPhone;
                        }
                        if (string.IsNullOrWhiteSpace(foundEmail) && string.IsNullOrWhiteSpace(foundPhone))
                        {
                            LogExtractor("FALLBACK_MINING_NO_CONTACT url=" + link);
                            return;
                        }

                        bool gained = false;
                        lock (_modelLock)
                        {
                            if (runId != _activeRunId) return;
                            // A row the merge has not taken in yet is filled in place and carries the values into the merge.
                            string key = findModelKey();
                            DataResultModel target = key != null ? _resultByKey[key] : parsedRow;
                            if (string.IsNullOrWhiteSpace(target.email) && !string.IsNullOrWhiteSpace(foundEmail))
                            {
                                target.email = foundEmail;
                                gained = true;
                            }
                            if (string.IsNullOrWhiteSpace(target.mobileNumber) && !string.IsNullOrWhiteSpace(foundPhone))
                            {
                                target.mobileNumber = foundPhone;
                                gained = true;
                            }
                        }
                        if (!gained) return;
                        Interlocked.Increment(ref _runTotalRowsEnriched);
                        LogExtractor("FALLBACK_MINING_MERGED url=" + link + " email=" + foundEmail + " phone=" + foundPhone);

                        if (IsDisposed || !dataGridView1.IsHandleCreated) return;
                        dataGridView1.BeginInvoke((MethodInvoker)(() =>
                        {
                            try
                            {
                                if (runId != _activeRunId) return;
                                string key;
                                DataResultModel r = null;
                                int gridIdx;
                                lock (_modelLock)
                                {
                                    key = findModelKey();
                                    if (key != null) r = _resultByKey[key];
                                }
                                if (r != null && _gridRowByKey.TryGetValue(key, out gridIdx) && gridIdx < dataGridView1.Rows.Count)
                                {
                                    dataGridView1.Rows[gridIdx].Cells[2].Value = r.email;
                                    dataGridView1.Rows[gridIdx].Cells[3].Value = r.mobileNumber;
                                }
                            }
                            catch { }
                        }));
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        LogExtractor("FALLBACK_MINING_CANCELLED url=" + link);
                    }
                    catch (Exception ex)
                    {
                        LogExtractor("FALLBACK_MINING_FAILED url=" + link + " error=" + ex.Message);
                    }
                    finally
                    {
                        if (entered) _minerSemaphore.Release();
                    }
                });
            }
        }
    }
}
