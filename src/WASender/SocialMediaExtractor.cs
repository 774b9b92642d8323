/*
 * Collects a keyword, a social platform and a country, and turns the country into Google and Bing
 * search settings and phone prefixes for a run that fills the result grid. The country map is read
 * once from a bundled JSON file, with three built-in entries when nothing loads. The two
 * ResolveCountryMapEntry overloads choose an entry, and ApplyCountryMapping copies it into the
 * shared run fields (_googleHost, _googleGl, _bingMarket, _requestedMobilePrefixes and so on), so
 * resolve must come before apply. The constructor wires the help tooltips and a one-second
 * page-timeout timer, and the progress bar and status label report run state.
 */
using HtmlAgilityPack;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;
using TimerControl = System.Windows.Forms.Timer;
using WASender.enums;
using WaAutoReplyBot;

namespace WASender
{
    public partial class SocialMediaExtractor : MyMaterialForm
    {
        /// <summary>
        /// Categories a run's keyword can fall into; the per-run field _keywordClassForRun starts
        /// at General.
        /// </summary>
        private enum KeywordClass
        {
            FinanceB2b,
            Job,
            ShortlyUnsupported,
            General,
            ConsumerProduct,
            LocalService,
            BusinessCompany
        }

        public int pageIndex = 0;
        private readonly object _stateLock = new object();
        public string finalURL = "";
        private System.ComponentModel.BackgroundWorker worker;
        public int WaitFrom = 3;
        public int WaitTo = 6;
        /// <summary>
        /// True while a run may go on: Stop and the end of a run clear it, and Start sets it again.
        /// </summary>
        public bool keepRunning = true;
        public bool IsLoading = false;
        /// <summary>
        /// Steps one page cycle moves through, from preparing and navigating to parsing, filtering
        /// and paging; _cycleState starts at Idle.
        /// </summary>
        private enum ExtractorCycleState
        {
            Idle,
            Preparing,
            NavigatingSearch,
            WaitingDocReady,
            WaitingSerpReady,
            ParsingRows,
            FilteringRows,
            AdvancingPage,
            NavigatingNextPage,
            CompletedRun,
            Stopped,
            Completed,
            Failed,
            Navigating,
            WaitingForResultsPage,
            GoogleChallengePending,
            Parsing,
            UpdatingGrid,
            WaitingForResultsHtml
        }
        private readonly object _modelLock = new object();
        /// <summary>
        /// An initial count of 2 lets at most two holders in at once; any others wait until one
        /// releases.
        /// </summary>
        private readonly SemaphoreSlim _minerSemaphore = new SemaphoreSlim(2);
        /// <summary>
        /// This and the next two maps compare keys ignoring case, so keys that differ only in
        /// letter case refer to the same result, grid row or identity.
        /// </summary>
        private readonly Dictionary<string, DataResultModel> _resultByKey = new Dictionary<string, DataResultModel>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _gridRowByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _rowKeyByBaseIdentity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DateTime.MinValue means no page has been requested yet in this run.
        /// </summary>
        private DateTime _currentPageRequestedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at -1 so no real cycle id matches before the first cycle is processed.
        /// </summary>
        private int _processingCycleId = -1;
        private CancellationTokenSource _runCts;
        /// <summary>
        /// 25000 ms is 25 seconds for a results page to become ready.
        /// </summary>
        private readonly int _pageReadyTimeoutMs = 25000;
        /// <summary>
        /// The constructor sets this timer to tick every 1000 ms, so the 25-second limit can only
        /// be noticed to the nearest second.
        /// </summary>
        private TimerControl _pageTimeoutTimer;
        private int _pageCycleId = 0;
        private ExtractorCycleState _cycleState = ExtractorCycleState.Idle;
        private int _currentCyclePageStart = 0;
        private int _consecutivePageFailures = 0;
        private bool _runActive = false;
        /// <summary>
        /// Marked volatile so a read on another thread sees the latest reason written.
        /// </summary>
        private volatile string _cycleReason = "";
        private DateTime _googleChallengeDetectedAtUtc = DateTime.MinValue;
        /// <summary>
        /// 120000 ms is two minutes; the next field's 60000 ms is one minute.
        /// </summary>
        private readonly int _googleChallengeManualTimeoutMs = 120000;
        private readonly int _googleChallengeNoWidgetTimeoutMs = 60000;
        private bool _googleAbandonedForRun = false;
        private bool _googleChallengeActive = false;
        private bool _googleChallengeShownLogged = false;
        private bool _googleChallengeManualWaitLogged = false;
        private bool _googleChallengeCaptchaWidgetVisibilityKnown = false;
        private bool _googleChallengeCaptchaWidgetVisible = false;
        private bool _googleBrowserCompatibilityLogged = false;
        /// <summary>
        /// Filled by ApplyCountryMapping from the chosen country entry.
        /// </summary>
        private List<string> _requestedMobilePrefixes = new List<string>();
        private SearchProfile? _activeSearchProfile = null;
        private string _displayPrefix = "";
        private List<string> _keywordIntentTokens = new List<string>();
        private string _requestedLocation = "";
        private string _selectedSocialSiteKey = "facebook";
        private List<string> _selectedSocialSiteDomains = new List<string>();
        private string _regionCountryIso2 = "";
        private string _bingMarket = "";
        /// <summary>
        /// These Google and Bing fields hold the settings of the current country;
        /// ApplyCountryMapping overwrites all of them together.
        /// </summary>
        private string _googleHost = "www.google.com";
        private string _googleGl = "";
        private string _googleCr = "";
        private string _googleHl = "en";
        private string _bingCc = "";
        private List<string> _mergedEmailDomainsForRun = new List<string>();
        private List<string> _keywordTermsForRun = new List<string>();
        private readonly List<SearchQueryPlan> _searchPlans = new List<SearchQueryPlan>();
        private int _currentSearchPlanIndex = 0;
        private int _pagesVisitedInCurrentPlan = 0;
        private List<string> _activePlanDomains = new List<string>();
        private bool _suppressCountryChange = false;
        private List<CountrySearchMapEntry> _countrySearchMap = new List<CountrySearchMapEntry>();
        private string _resolvedCountrySource = "";
        private bool _siteBroadenFallbackActivated = false;
        private bool _isFallbackBroadenedPass = false;
        /// <summary>
        /// Case-insensitive set, so "Facebook.com" and "facebook.com" count as the same domain.
        /// </summary>
        private readonly HashSet<string> _socialDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "facebook.com","instagram.com","linkedin.com","tiktok.com","telegram.me","t.me","youtube.com","x.com","twitter.com","pinterest.com"
        };
        /// <summary>
        /// Each entry keeps its leading "@", so it is a full address suffix and not a bare domain.
        /// </summary>
        private readonly List<string> _defaultLeadEmailDomains = new List<string>
        {
            "@gmail.com","@yahoo.com","@outlook.com","@hotmail.com","@live.com","@icloud.com","@proton.me"
        };
        /// <summary>
        /// Google is listed before Bing.
        /// </summary>
        private readonly List<string> _providerOrder = new List<string> { "google", "bing" };
        private List<string> _providerAllowlistForRun = new List<string> { "google", "bing" };
        /// <summary>
        /// The limits cap providers, plans per provider and plans overall; at 2 providers times 24
        /// plans, a run reaches at most 48 plans before the 96 total applies.
        /// </summary>
        private readonly int _maxProvidersPerRun = 2;
        private readonly int _maxPlansPerProvider = 24;
        private readonly int _maxTotalPlansPerRun = 96;
        private readonly int _maxRunDurationMs = 900000; // 15 minutes safety cap
        private DateTime _runStartedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Case-insensitive sets of providers and plans already tried.
        /// </summary>
        private readonly HashSet<string> _providersAttempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _plansAttempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are country names matched ignoring case; each list holds cities or regions of that
        /// country.
        /// </summary>
        private readonly Dictionary<string, List<string>> _countryCityAliases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Bangladesh", new List<string>{ "Dhaka","Chittagong","Khulna","Rajshahi","Sylhet","Barisal","Rangpur","Mymensingh","Comilla","Narayanganj"} },
            { "Ghana", new List<string>{ "Accra","Kumasi","Tema","Takoradi","Cape Coast","Sunyani","Tamale","Ashanti","Greater Accra","Brong-Ahafo"} },
            { "United Arab Emirates", new List<string>{ "Dubai","Abu Dhabi","Sharjah","Ajman","Fujairah","Ras Al Khaimah","Umm Al Quwain","Al Ain"} },
            { "Brazil", new List<string>{ "Sao Paulo","Rio de Janeiro","Brasilia","Salvador","Fortaleza","Belo Horizonte","Manaus","Curitiba","Recife","Porto Alegre"} },
            { "Australia", new List<string>{ "Sydney","Melbourne","Brisbane","Perth","Adelaide","Gold Coast","Newcastle","Canberra","Wollongong","Logan"} },
            { "India", new List<string>{ "Mumbai","Delhi","Bangalore","Hyderabad","Ahmedabad","Chennai","Kolkata","Surat","Pune","Jaipur"} },
            { "Pakistan", new List<string>{ "Karachi","Lahore","Faisalabad","Rawalpindi","Gujranwala","Multan","Peshawar","Quetta","Islamabad"} },
            { "New Zealand", new List<string>{ "Auckland","Wellington","Christchurch","Hamilton","Tauranga","Napier","Dunedin","Palmerston North"} },
            { "United Kingdom", new List<string>{ "London","Birmingham","Manchester","Leeds","Glasgow","Sheffield","Bradford","Liverpool","Edinburgh"} },
            { "United States", new List<string>{ "New York","Los Angeles","Chicago","Houston","Phoenix","Philadelphia","San Antonio","San Diego","Dallas"} },
            { "Canada", new List<string>{ "Toronto","Montreal","Vancouver","Calgary","Edmonton","Ottawa","Winnipeg","Quebec City"} }
        };
        /// <summary>
        /// The keys are the same values NormalizeSiteFilter returns, so its result can be looked up
        /// here; telegram and twitter each have two domains.
        /// </summary>
        private readonly Dictionary<string, List<string>> _socialSiteDomainMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "facebook", new List<string>{ "facebook.com" } },
            { "linkedin", new List<string>{ "linkedin.com" } },
            { "instagram", new List<string>{ "instagram.com" } },
            { "telegram", new List<string>{ "t.me", "telegram.me" } },
            { "tiktok", new List<string>{ "tiktok.com" } },
            { "youtube", new List<string>{ "youtube.com" } },
            { "twitter", new List<string>{ "x.com", "twitter.com" } }
        };

        private int _providerUsefulRows;
        private int _providerContactHits;
        private bool _webView2Initialized;
        private bool _webView2InitFailed;
        private ulong _lastNavigationId;
        /// <summary>
        /// Run counters for parsing, adding, enrichment and rejection outcomes.
        /// </summary>
        private int _runTotalParsedContainers;
        private int _runTotalCandidateRows;
        private int _runTotalRowsAdded;
        private int _runTotalRowsEnriched;
        private int _runEnrichmentBlockedCount;
        private int _runProviderUrlMismatchCount;
        private int _runGoogleLinkMissingSkipCount;
        private int _runUnsupportedTargetCount;
        private int _runExportRowCount;
        private int _runUiChromeRejectedCount;
        private int _runSvgIconRejectedCount;
        private int _runParserChromePollutionCount;
        private int _runTrueNoResultsCount;
        private int _googleNoResultStreak;
        private int _navigationEpoch;
        private bool _enrichmentRunning;
        private int _enrichmentRowsAttempted;
        private int _enrichmentRowsSucceeded;
        private CampaignStatusEnum campaignStatusEnum;
        private WaSenderForm waSenderForm;
        private readonly Dictionary<Control, TooltipInfo> m_ttipMessages;
        private BalloonToolTip m_ttip;

        private string activeSearchProvider = "google";
        private string activeSearchQuery = "";
        /// <summary>
        /// Ignores case, so entries that differ only in letter case are treated as duplicates.
        /// </summary>
        private readonly HashSet<string> _gridDedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _lastRequestedSearchUrl = "";
        private string _lastConfirmedResultsUrl = "";
        private string _lastPageHtml = "";
        private string _platformModeForRun = "default_structured";
        private KeywordClass _keywordClassForRun = KeywordClass.General;
        private string _activeRunId = "";
        private string _activeRunKeyword = "";
        private string _activeRunCountry = "";
        private string _activeRunSite = "";
        private string _expectedNavigationUrl = "";
        private string _expectedProvider = "";
        /// <summary>
        /// Up to 10 rows for deep enrichment, each with a 15000 ms (15-second) limit.
        /// </summary>
        private readonly int _maxDeepEnrichRows = 10;
        private readonly int _enrichmentTimeoutMs = 15000;
        /// <summary>
        /// Per-platform counters keyed by platform name, ignoring case.
        /// </summary>
        private readonly Dictionary<string, int> _platformCandidateFound = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _platformLinkMissingSkips = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _platformParserNormalizationFailures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Controls created by the form designer code.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private MaterialSkin.Controls.MaterialCard materialCard1;
        private MaterialSkin.Controls.MaterialComboBox materialComboBox1;
        private MaterialSkin.Controls.MaterialComboBox materialComboBox2;
        private MaterialSkin.Controls.MaterialButton materialButton1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private MaterialSkin.Controls.MaterialCard materialCard3;
        private MaterialSkin.Controls.MaterialCard materialCard2;
        private Microsoft.Web.WebView2.WinForms.WebView2 webBrowser1;
        private MaterialSkin.Controls.MaterialTextBox2 materialTextBox24;
        private System.Windows.Forms.Label materialLabel2;
        private MaterialSkin.Controls.MaterialTextBox2 materialTextBox23;
        private System.Windows.Forms.Label materialLabel1;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private MaterialSkin.Controls.MaterialButton materialButton2;
        private System.Windows.Forms.DataGridViewTextBoxColumn No;
        private System.Windows.Forms.DataGridViewTextBoxColumn Title;
        private System.Windows.Forms.DataGridViewTextBoxColumn EmailId;
        private System.Windows.Forms.DataGridViewTextBoxColumn MobileNumber;
        private System.Windows.Forms.DataGridViewTextBoxColumn URL;
        private MaterialSkin.Controls.MaterialTextBox2 materialTextBox21;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label materialLabel3;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label materialLabel4;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label materialLabel5;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.PictureBox pictureBox3;
        private MaterialSkin.Controls.MaterialButton materialButton3;
        private System.Windows.Forms.SaveFileDialog savesampleExceldialog;
        private System.Windows.Forms.LinkLabel linkLabel1;

        /// <summary>
        /// Builds the designer controls, sets the app icon, keeps the parent form reference and
        /// prepares the tooltips and the page-timeout timer; it starts no search.
        /// </summary>
        public SocialMediaExtractor(WaSenderForm _waSenderForm)
        {
            InitializeComponent();
            base.Icon = Strings.AppIcon;

            waSenderForm = _waSenderForm;

            // Ties each help picture box to the balloon title, icon and text shown for it.
            m_ttipMessages = new Dictionary<Control, TooltipInfo>()
            {
                {
                    pictureBox1,
                    new TooltipInfo(Strings.KeyWords, ToolTipIcon.Info, Strings.WhatareyouLookingFor +" ."
                                                                   +System.Environment.NewLine
                                                                   +Strings.ieWebDevelopersWebDesignersect
                                                                   +System.Environment.NewLine
                                                                   +Strings.Youcanaddmultiplekeywords + " , "
                                                                   +Strings.KeepeachKeywordinonline)
                },

                {
                    pictureBox2,
                    new TooltipInfo(Strings.Mobile, ToolTipIcon.Info, Strings.TograbMobileNumbers + "."
                                                                    +System.Environment.NewLine
                                                                    +Strings.AddYourCountryCodeonly
                                                                    +System.Environment.NewLine
                                                                    +Strings.KeepeachCountrycodeinonline)
                },
                {
                    pictureBox3,
                    new TooltipInfo(Strings.EmailId, ToolTipIcon.Info, Strings.TograbEmailIds
                                                                  +System.Environment.NewLine
                                                                  +Strings.Addemailidsourcetotargetlike
                                                                  +System.Environment.NewLine
                                                                  +Strings.Keepeachemailinonline)
                },
            };
            m_ttip = new BalloonToolTip(this);
            // The timer is created and given its 1000 ms interval and Tick handler here but is not
            // started.
            _pageTimeoutTimer = new TimerControl();
            _pageTimeoutTimer.Interval = 1000;
            _pageTimeoutTimer.Tick += PageTimeoutTimer_Tick;
        }

        private List<System.Windows.Forms.WebBrowser> webBrowserList = new List<System.Windows.Forms.WebBrowser>();

        /// <summary>
        /// Creates a new worker that reports progress and supports cancellation, wires its three
        /// handlers and resets the status label to Default.
        /// </summary>
        private void initBackgroundWorker()
        {
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            ChangeCampStatus(CampaignStatusEnum.Default);
        }
        /// <summary>
        /// Stores the status on the form and passes it to AutomationCommon to show on label2.
        /// </summary>
        private void ChangeCampStatus(CampaignStatusEnum _campaignStatus)
        {
            campaignStatusEnum = _campaignStatus;
            AutomationCommon.ChangeCampStatus(_campaignStatus, label2);
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e) { }

        /// <summary>
        /// An Exception passed back as the worker's Result means failure: the status becomes Error,
        /// a message box shows it and the method returns early. Any other result ends with
        /// Completed.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Result is Exception)
                {
                    Exception ex = (Exception)e.Result;
                    ChangeCampStatus(CampaignStatusEnum.Error);
                    MessageBox.Show(ex.Message, Strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    stopProgressbar();
                    return;
                }
            }
            catch (Exception)
            {
            }
            stopProgressbar();
            ChangeCampStatus(CampaignStatusEnum.Completed);
        }

        /// <summary>
        /// Shows the bar in marquee mode so it animates while the length of a run is unknown.
        /// </summary>
        private void startProgressBar()
        {
            progressBar1.Show();
            progressBar1.Style = ProgressBarStyle.Marquee;
            progressBar1.MarqueeAnimationSpeed = 30;
        }

        /// <summary>
        /// Hides the bar and sets the speed to 0 and the style back to Blocks, which stops the
        /// marquee animation.
        /// </summary>
        private void stopProgressbar()
        {
            progressBar1.Hide();
            progressBar1.Style = ProgressBarStyle.Blocks;
            progressBar1.MarqueeAnimationSpeed = 0;
        }

        /// <summary>
        /// Makes a keyword ready for a URL query. The word must not be null. Trim removes outer
        /// whitespace, and carriage returns inside the text are then dropped.
        /// </summary>
        private string _sanitiseit(string word)
        {
            word = word.Trim();
            word = word.Replace("\r", "");
            // Literal percent signs go first, so the escapes below are not encoded again. Literal
            // plus signs must be encoded before spaces become "+", or the new pluses would
            // be encoded too. Example: " c++ dev " trims to "c++ dev", becomes "c%2B%2B dev" and
            // then "c%2B%2B+dev". "&", "#" and "=" would end the query value, so they are encoded.
            word = word.Replace("%", "%25");
            word = word.Replace("+", "%2B");
            word = word.Replace("&", "%26").Replace("#", "%23").Replace("=", "%3D");
            word = word.Replace(" ", "+");   // <space> becomes a <plus>
            return word;
        }

        private static string NormalizeSiteFilter(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string v = raw.Trim().ToLowerInvariant();
            if (v.Contains("facebook")) return "facebook";
            if (v.Contains("linkedin")) return "linkedin";
            if (v.Contains("instagram")) return "instagram";
            if (v.Contains("telegram") || v.Contains("t.me")) return "telegram";
            if (v.Contains("tiktok")) return "tiktok";
            if (v.Contains("youtube")) return "youtube";
            if (v.Contains("twitter") || v.Contains("x.com") || v == "x") return "twitter";
            return "facebook";
        }

        /// <summary>
        /// Loads the country map once and later calls return at once because the list is no longer
        /// empty. It looks next to the app domain base directory first, then in the startup path.
        /// </summary>
        private void EnsureCountryMapLoaded()
        {
            if (_countrySearchMap.Count > 0) return;
            string mapPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SocialSearchCountryMap.json");
            if (!File.Exists(mapPath))
                mapPath = Path.Combine(Application.StartupPath, "SocialSearchCountryMap.json");
            try
            {
                if (File.Exists(mapPath))
                {
                    var arr = JArray.Parse(File.ReadAllText(mapPath));
                    foreach (var row in arr.OfType<JObject>())
                    {
                        string iso2 = ((string)row["iso2"] ?? "").ToUpperInvariant();
                        _countrySearchMap.Add(new CountrySearchMapEntry
                        {
                            country_name = (string)row["country_name"] ?? "",
                            iso2 = iso2,
                            dial_codes = (row["dial_codes"] as JArray)?.Values<string>().Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>(),
                            google_host = (string)row["google_host"] ?? "www.google.com",
                            google_gl = ((string)row["google_gl"] ?? iso2).ToUpperInvariant(),
                            google_cr = (string)row["google_cr"] ?? ("country" + iso2),
                            google_hl = (string)row["google_hl"] ?? "en",
                            bing_market = (string)row["bing_market"] ?? "",
                            bing_cc = ((string)row["bing_cc"] ?? iso2).ToUpperInvariant(),
                            default_language = (string)row["default_language"] ?? "en",
                            phone_country_prefix = (string)row["phone_country_prefix"] ?? ""
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure is logged and not thrown. Entries added before the
                // failure stay, and the built-in defaults are then skipped because the list is no
                // longer empty.
                LogExtractor("Country map load failed path=" + mapPath + " error=" + ex.Message);
            }

            // The three built-in entries are used only when nothing was loaded from the file. This
            // means the map is never empty after this method, so later FirstOrDefault lookups on
            // it always find an entry.
            if (_countrySearchMap.Count == 0)
            {
                _countrySearchMap.Add(new CountrySearchMapEntry
                {
                    country_name = "United Arab Emirates",
                    iso2 = "AE",
                    dial_codes = new List<string>{ "+971","971","00971" },
                    google_host = "www.google.com",
                    google_gl = "AE",
                    google_cr = "countryAE",
                    google_hl = "en",
                    bing_market = "en-AE",
                    bing_cc = "AE",
                    default_language = "en",
                    phone_country_prefix = "971"
                });
                _countrySearchMap.Add(new CountrySearchMapEntry
                {
                    country_name = "Bangladesh",
                    iso2 = "BD",
                    dial_codes = new List<string>{ "+880","880","00880" },
                    google_host = "www.google.com",
                    google_gl = "BD",
                    google_cr = "countryBD",
                    google_hl = "en",
                    bing_market = "en-BD",
                    bing_cc = "BD",
                    default_language = "en",
                    phone_country_prefix = "880"
                });
                _countrySearchMap.Add(new CountrySearchMapEntry
                {
                    country_name = "India",
                    iso2 = "IN",
                    dial_codes = new List<string>{ "+91","91","0091" },
                    google_host = "www.google.com",
                    google_gl = "IN",
                    google_cr = "countryIN",
                    google_hl = "en",
                    bing_market = "en-IN",
                    bing_cc = "IN",
                    default_language = "en",
                    phone_country_prefix = "91"
                });
            }
        }

        /// <summary>
        /// Chooses a country from phone prefixes first, then from location text, then the AE entry
        /// or else the first entry. Since the map is never empty after loading, it never returns
        /// null.
        /// </summary>
        private CountrySearchMapEntry ResolveCountryMapEntry(List<string> prefixes, string location)
        {
            EnsureCountryMapLoaded();
            string loc = (location ?? "").Trim().ToLowerInvariant();
            if (prefixes != null && prefixes.Count > 0)
            {
                foreach (string p0 in prefixes)
                {
                    string p = NormalizePrefixForMatch(p0);
                    if (string.IsNullOrWhiteSpace(p)) continue;

                    // Both the requested prefix and each dial code go through
                    // NormalizePrefixForMatch, so they are compared in the same form. Prefixes are
                    // tried in order, and the first one that matches any entry decides.
                    CountrySearchMapEntry exact = _countrySearchMap.FirstOrDefault(x => x.dial_codes.Any(d => NormalizePrefixForMatch(d) == p));
                    if (exact != null) return exact;
                }
            }

            if (!string.IsNullOrWhiteSpace(loc))
            {
                // Matches when the location contains a country name or is exactly an iso2 code.
                // Example: "Dubai Marina" lower-cases to "dubai marina", which contains "dubai",
                // so the AE entry matches if it is in the map. Likewise "in" alone matches India
                // by iso2.
                CountrySearchMapEntry byLoc = _countrySearchMap.FirstOrDefault(x =>
                    loc.Contains((x.country_name ?? "").ToLowerInvariant()) ||
                    loc.Equals((x.iso2 ?? "").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) ||
                    (x.iso2 == "AE" && (loc.Contains("uae") || loc.Contains("dubai") || loc.Contains("abu dhabi"))) ||
                    (x.iso2 == "BD" && loc.Contains("bangladesh")));
                if (byLoc != null) return byLoc;
            }

            // Final fallback when no prefix or location matched.
            return _countrySearchMap.FirstOrDefault(x => x.iso2 == "AE") ?? _countrySearchMap.FirstOrDefault();
        }

        /// <summary>
        /// Chooses a country by a fixed order (dropdown name, then phone prefix, then location
        /// text, then default) and reports in source which rule won. The dropdown name must equal
        /// country_name, ignoring case; a name missing from the map falls through to the next rule.
        /// </summary>
        private CountrySearchMapEntry ResolveCountryMapEntry(string selectedCountryName, List<string> prefixes, string location, out string source)
        {
            source = "default";
            EnsureCountryMapLoaded();

            // 1) Primary precedence: dropdown selected country must always win.
            if (!string.IsNullOrWhiteSpace(selectedCountryName))
            {
                CountrySearchMapEntry byDropdown = _countrySearchMap.FirstOrDefault(x =>
                    string.Equals(x.country_name, selectedCountryName, StringComparison.OrdinalIgnoreCase));
                if (byDropdown != null)
                {
                    source = "dropdown";
                    return byDropdown;
                }
            }

            // 2) Secondary precedence: explicit prefix/phone hint.
            if (prefixes != null && prefixes.Count > 0)
            {
                // Each prefix is first checked for an exact dial-code match and then for the "88"
                // shorthand, before the next prefix is tried. So an earlier prefix that hits
                // either rule wins over a later one.
                foreach (string p0 in prefixes)
                {
                    string p = NormalizePrefixForMatch(p0);
                    if (string.IsNullOrWhiteSpace(p)) continue;

                    CountrySearchMapEntry byPrefix = _countrySearchMap.FirstOrDefault(x => x.dial_codes.Any(d => NormalizePrefixForMatch(d) == p));
                    if (byPrefix != null)
                    {
                        source = "exact_prefix";
                        return byPrefix;
                    }

                    // Backward compatibility for existing templates: "88" commonly denotes Bangladesh.
                    if (p == "88")
                    {
                        CountrySearchMapEntry bd = _countrySearchMap.FirstOrDefault(x => string.Equals(x.iso2, "BD", StringComparison.OrdinalIgnoreCase));
                        if (bd != null)
                        {
                            source = "shorthand_prefix";
                            return bd;
                        }
                    }
                }
            }

            // 3) Tertiary precedence: location text.
            if (!string.IsNullOrWhiteSpace(location))
            {
                // The two-argument overload ends in its own AE-or-first default, so here any
                // non-blank location returns with source "location".
                CountrySearchMapEntry byLoc = ResolveCountryMapEntry(new List<string>(), location);
                if (byLoc != null)
                {
                    source = "location";
                    return byLoc;
                }
            }

            // Reached only when the dropdown, the prefixes and the location all gave nothing, so
            // source is "default".
            source = "default";
            return _countrySearchMap.FirstOrDefault(x => x.iso2 == "AE") ?? _countrySearchMap.FirstOrDefault();
        }

        /// <summary>
        /// Copies a chosen entry into the run's search fields. A null entry leaves every previous
        /// setting unchanged.
        /// </summary>
        private void ApplyCountryMapping(CountrySearchMapEntry entry)
        {
            if (entry == null) return;

            // iso2 is set first because the fallbacks below build on it.
            _regionCountryIso2 = entry.iso2 ?? "";
            _googleHost = string.IsNullOrWhiteSpace(entry.google_host) ? "www.google.com" : entry.google_host;
            _googleGl = string.IsNullOrWhiteSpace(entry.google_gl) ? _regionCountryIso2 : entry.google_gl;
            _googleCr = string.IsNullOrWhiteSpace(entry.google_cr) ? ("country" + _regionCountryIso2) : entry.google_cr;
            _googleHl = string.IsNullOrWhiteSpace(entry.google_hl) ? "en" : entry.google_hl;
            _bingMarket = string.IsNullOrWhiteSpace(entry.bing_market) ? ("en-" + _regionCountryIso2) : entry.bing_market;
            _bingCc = string.IsNullOrWhiteSpace(entry.bing_cc) ? _regionCountryIso2 : entry.bing_cc;

            List<string> countryCodes = GetCountryPhonePrefixes(entry);
            // Prefixes are replaced only when the entry gives at least one, so an entry without
            // codes keeps the prefixes of the previous run.
            if (countryCodes.Count > 0)
            {
                _requestedMobilePrefixes = countryCodes;
            }

            // Built from the first returned code, so a first code of "971" shows as "+971". When
            // the entry gives no codes it is empty, even though older prefixes were kept above.
            _displayPrefix = countryCodes.Count > 0 ? "+" + countryCodes[0] : "";
            LogExtractor("Country mapping applied country=" + entry.country_name + " iso2=" + _regionCountryIso2 + " googleHost=" + _googleHost + " googleGl=" + _googleGl + " googleCr=" + _googleCr + " googleHl=" + _googleHl + " bingMarket=" + _bingMarket + " bingCc=" + _bingCc);
        }

    }
}
