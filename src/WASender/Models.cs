/*
 * Data types the Social Media Data Extractor's parts share: the result row, the search plan and
 * its profile, a country map entry, candidate links, one parsed page and one grid merge, plus the
 * campaign status shown on the status label.
 */
using System.Collections.Generic;

namespace WASender.enums
{
    /// <summary>
    /// ChangeCampStatus turns these values into label text. Completed and Complete display the same
    /// way, and Default shows as "Ready".
    /// </summary>
    public enum CampaignStatusEnum
    {
        Default,
        Running,
        Pause,
        Stopped,
        Completed,
        Complete,
        Error
    }
}

namespace WASender
{
    public enum SearchProfile
    {
        DomainIdentity,
        DomainBusiness,
        DomainContact,
        DomainPhone
    }

    /// <summary>
    /// One extracted row, in which any string field may be null. sourceProvider and sourcePlanLabel
    /// record which provider and plan produced it.
    /// </summary>
    public class DataResultModel
    {
        public string title;
        public string email;
        public string mobileNumber;
        public string link;
        public string originalLink;
        public string address;
        public string sourceProvider;
        public string sourcePlanLabel;
    }

    /// <summary>
    /// One search to run. The browser's active provider and query are checked against the values
    /// built from this plan and are reset when they differ.
    /// </summary>
    public class SearchQueryPlan
    {
        public string Provider;
        public SearchProfile Profile;
        public List<string> Domains;
        public string Query;
        /// <summary>
        /// This is the number of pages visited before the run moves to the next plan. With 3, pages
        /// 1 and 2 each request a further page (pageIndex += 10), and after page 3 the check 3 &lt;
        /// 3 fails. A missing plan counts as 1.
        /// </summary>
        public int MaxPages;
        public string Label;
    }

    public class CountrySearchMapEntry
    {
        public string country_name;
        public string iso2;
        /// <summary>
        /// dial_codes starts as an empty list, so it can be enumerated right after construction.
        /// </summary>
        public List<string> dial_codes = new List<string>();
        public string google_host;
        public string google_gl;
        public string google_cr;
        public string google_hl;
        public string bing_market;
        public string bing_cc;
        public string default_language;
        public string phone_country_prefix;
    }

    public class CandidateHrefInfo
    {
        public string RawUrl;
        public string SourceNodeType;
        public string LinkSource;
    }

    /// <summary>
    /// Result of parsing one page. Rows starts empty, and HasNextPage decides whether the run pages
    /// on.
    /// </summary>
    public class ParsePageResult
    {
        public string PageUrl;
        public string Provider;
        public string PlanLabel;
        public string PageClassification;
        public string PageClassificationReason;
        public bool NoResultsDetected;
        public string NoResultsReason;
        public bool ParserNormalizationFailure;
        public string ParserFailureReason;
        public bool HasNextPage;
        public int Containers;
        public int RowsSeen;
        public int RowsWithLink;
        public int RowsWithEmail;
        public int RowsWithEmailFromSnippet;
        public int RowsWithEmailFromResultDom;
        public int RowsWithMobile;
        public int RowsRejectedByRelevance;
        public int OutOfDomainResults;
        public int UiChromeRejected;
        public int SvgIconRejected;
        public List<DataResultModel> Rows = new List<DataResultModel>();
    }

    /// <summary>
    /// Counts from merging one page into the grid. AddedRows feeds the early-abandon check for the
    /// plan.
    /// </summary>
    public class GridApplySummary
    {
        public int AddedRows;
        public int UpdatedRows;
        public int StaleRowsCleared;
    }
}
