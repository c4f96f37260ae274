using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows;

namespace Zalvazo.Internet {
    public class Url {

        private string m_url;
        private string m_favIconLink;
        private string m_pageTitle;
        private bool m_validUrl;


        public Url() { }

        /// <summary>
        /// Performs network requests synchronously; use InfoFromUrlAsync to avoid blocking.
        /// </summary>
        public Url(string url) {
            InfoFromUrl(url);
        }

        public string Address {
            get { return m_url; }
        }

        public string FavIconLink {
            get { return m_favIconLink; }
        }

        public string PageTitle {
            get { return m_pageTitle; }
        }

        public bool IsValid {
            get { return m_validUrl; }
        }

        /// <summary>
        /// Clears asynchronous queue
        /// </summary>
        public static void ClearAsyncQueue()
        {
            AsyncInfoRequest.Instance.ClearWorkerQueue();
        }

        /// <summary>
        /// Cycles through available urls provided to find one that's functional
        /// </summary>
        /// <param name="url"></param>
        /// <param name="defaultUrl"></param>
        /// <returns>whether any of the provided urls work and one was launched</returns>
        public static bool Launch(string url, string defaultUrl) {
            bool success = false;
            // A url is launched only if it answers within 3 seconds. The default is tried only
            // when the first was not launched.
            if (!String.IsNullOrEmpty(url) && Exists(url)) {
                try {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
                    success = true;
                } catch { }
            }

            if (!success && !String.IsNullOrEmpty(defaultUrl) && Exists(defaultUrl)) {
                try {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(defaultUrl));
                    success = true;
                } catch { }
            }
            return success;
        }

        /// <summary>
        /// Checks whether specified url exists (returns a response)
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool Exists(string url) {
            bool exists = false;
            try {
                WebRequest req = WebRequest.Create(url);
                // Any exception, including WebException for HTTP error statuses, counts as not
                // existing.
                req.Timeout = 3000;
                WebResponse response = req.GetResponse();
                response.Close();
                exists = true;
            } catch { }
            return exists;
        }

        /// <summary>
        /// Flags the desire to retrieve information from the given url asynchronously, and
        /// invoke the supplied delegate when complete. The UrlInfoRequestDelegate delegate will 
        /// be passed a Url object which contains all associated information of the request.
        /// </summary>
        /// <param name="url">Url to obtain information for</param>
        /// <param name="reportBackTo">Delegate to report back to</param>
        public void InfoFromUrlAsync(string url, UrlInfoRequestDelegate reportBackTo) {
            // The result is delivered as a new Url built on the worker thread; this instance is
            // not filled in.
            UrlInfoRequest req = default(UrlInfoRequest);

            req.ReportInfoTo = reportBackTo;
            req.Url = url;
            AsyncInfoRequest.Instance.AddToWorkerQueue(req);
        }

        /// <summary>
        /// Given a supplied url string (http:// is added when missing), will attempt to 
        /// locate the FavIcon and the page title of a website.
        /// </summary>
        /// <param name="url"></param>
        public void InfoFromUrl(string url) {
            string urlRead;
            string iconLink = String.Empty;
            XmlDocument header = null;
            string headerText = String.Empty;

            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                url = "http://" + url;
            }

            try {
                //
                // Obtain the string of the webpage

                m_url = url;

                WebRequest webReq = WebRequest.Create(url);
                WebResponse webResp = webReq.GetResponse();
                StreamReader sr = new StreamReader(webResp.GetResponseStream());
                StringBuilder strBuild = new StringBuilder();
                // Set once a response arrives and not cleared by later parse failures. If the
                // request throws, the previous value stays.
                m_validUrl = true;
                bool hasHead = false;

                while (!(sr.EndOfStream)) {
                    urlRead = sr.ReadLine();

                    // Lines before the one holding "<head" are not collected, and text before the
                    // tag on that line is dropped.
                    if (urlRead.IndexOf("<head", StringComparison.OrdinalIgnoreCase) >= 0) {
                        hasHead = true;
                        urlRead = urlRead.Substring(urlRead.IndexOf("<head", StringComparison.OrdinalIgnoreCase));
                    }

                    if (urlRead.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0) { // leave out what follows the head
                        // The line holding "</head>" is cut after the tag, appended, and then ends
                        // the read, so the rest of the page is not read.
                        urlRead = urlRead.Substring(0, urlRead.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) + "</head>".Length);
                    }

                    if (hasHead) {
                        strBuild.Append(urlRead);
                    }

                    if (urlRead.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0) {
                        break;
                    }
                }

                sr.Close();
                webResp.Close();

                headerText = strBuild.ToString();
                // LoadXml throws on a head that isn't well-formed XML. The catch then leaves
                // iconLink empty, but headerText is already set, so the title is still read.
                header = new XmlDocument();
                // Without a resolver, the head's DTD and external entities are not fetched.
                header.XmlResolver = null;
                // Read in lower case, with the head's link, meta and base tags closed as XML needs them.
                header.LoadXml(Regex.Replace(headerText.ToLower(), @"<(link|meta|base)\b([^>]*?)/?>", "<$1$2/>"));

                //
                // Get all <link> tags in the head

                XmlNodeList links = header.GetElementsByTagName("link");
                foreach (XmlNode node in links) {
                    foreach (XmlNode attr in node.Attributes) { // For each attribute in the <link>
                        // Names are already lower case, so this matches rel written in any case in
                        // the page.
                        if ("rel".CompareTo(attr.Name) == 0) { // Check if we are SPECIFICALLY dealing with rel
                            // The outer loop stops at the first link that set iconLink, so the
                            // first link whose rel contains "icon" is used, whichever branch
                            // matched.
                            if (attr.Value.Contains("apple-touch-icon")) { // Attempt to prioritise higher res images for favicon
                                XmlAttribute linkLoc = node.Attributes["href"];
                                // A matching link without href throws here, and the outer catch
                                // falls back to /favicon.ico.
                                iconLink = linkLoc.Value;
                                break;
                            } else if (attr.Value.Contains("icon") || attr.Value.Contains("shortcut icon")) {
                                XmlAttribute linkLoc = node.Attributes["href"];
                                iconLink = linkLoc.Value;
                            }
                        }
                    }
                    if (!String.IsNullOrEmpty(iconLink)) { // end the search for a favicon
                        break;
                    }
                }

                // Give the link back the case it has in the page.
                int iconLinkIndex = headerText.ToLower().IndexOf(iconLink);
                // IndexOf of an empty string returns 0, hence the emptiness test as well.
                if (!String.IsNullOrEmpty(iconLink) && iconLinkIndex >= 0) {
                    iconLink = headerText.Substring(iconLinkIndex, iconLink.Length);
                }
            } catch { }

            // If no favicon link was found then get the favicon.ico off the end of the url
            if (String.IsNullOrEmpty(iconLink)) {
                try {
                    Uri uri = new Uri(url);
                    iconLink = uri.Scheme + "://" + uri.Authority + "/favicon.ico";
                } catch { }
            } else {
                try {
                    Uri uri = new Uri(url);
                    if (Uri.IsWellFormedUriString(iconLink, UriKind.Relative)) {
                        iconLink = uri.Scheme + "://" + uri.Authority + "/" + iconLink;
                    }
                } catch { }
            }
            m_favIconLink = String.Empty;

            // Verify that the iconLink even exists
            try {
                // An empty iconLink makes Create throw, so m_favIconLink stays empty.
                WebRequest reqImg = WebRequest.Create(iconLink);
                WebResponse wresImg = reqImg.GetResponse();
                m_favIconLink = iconLink;
                wresImg.Close();
            } catch { }

            // Attempt to set the website title
            int titleStart = headerText.IndexOf("<title>", StringComparison.OrdinalIgnoreCase) + 7;
            int titleEnd = headerText.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
            if (!(String.IsNullOrEmpty(headerText) || (headerText.Length <= titleEnd) || (headerText.Length <= titleStart))) {
                if (titleEnd - titleStart > 0) {
                    m_pageTitle = headerText.Substring(titleStart, titleEnd - titleStart);
                    m_pageTitle = m_pageTitle.Trim();
                }
            }

            // Requests the icon a second time; an empty or unanswered link leaves FavIconLink
            // null.
            if (!Url.Exists(m_favIconLink)) {
                m_favIconLink = null;
            }
        }
    }
}
