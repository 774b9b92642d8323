/*
 * The user-interface texts the extractor reads (plain English) and the application icon
 * (a placeholder system icon).
 */
using System.Drawing;

namespace WASender
{
    /// <summary>
    /// Holds the extractor's fixed English interface texts as compile-time constants, plus an
    /// AppIcon property that returns the system's generic application icon on every read. The
    /// extractor's export message boxes, for example, take Strings.Export as their caption. Because
    /// they are const, the texts are fixed when the program is built and cannot be switched to
    /// another language at run time.
    /// </summary>
    public static class Strings
    {
        public const string AddYourCountryCodeonly = "Add your country code only, e.g. 971";
        public const string Addemailidsourcetotargetlike = "Add the e-mail domains to target, like @gmail.com";
        public const string DelayInSecondsAfterEachPage = "Delay in seconds after each page";
        public const string EmailId = "Email Id";
        public const string Error = "Error";
        public const string Export = "Export";
        public const string ImportNumberinSender = "Import Number in Sender";
        public const string KeepeachCountrycodeinonline = "Keep each country code in one line";
        public const string KeepeachKeywordinonline = "Keep each keyword in one line";
        public const string Keepeachemailinonline = "Keep each e-mail domain in one line";
        public const string KeyWords = "Keywords";
        public const string Mobile = "Mobile";
        public const string MobileNumber = "Mobile Number";
        public const string SocialMediaDataExtractor = "Social Media Data Extractor";
        public const string Start = "Start";
        public const string Status = "Status";
        public const string Stop = "Stop";
        public const string Title = "Title";
        public const string TograbEmailIds = "To grab e-mail IDs";
        public const string TograbMobileNumbers = "To grab mobile numbers";
        public const string WhatareyouLookingFor = "What are you looking for";
        public const string Youcanaddmultiplekeywords = "You can add multiple keywords";
        public const string ieWebDevelopersWebDesignersect = "i.e. Web Developers, Web Designers etc.";
        public const string to = "to";

        public static Icon AppIcon
        {
            get { return SystemIcons.Application; }
        }
    }
}
