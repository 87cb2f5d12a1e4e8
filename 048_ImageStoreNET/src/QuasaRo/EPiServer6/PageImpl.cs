/*
 * Resolves the pages recorded in image usage entries, where each page is stored as a string like
 * ID=2&WorkID=85. ParsePageIdentity turns that string into a PageReference, and GetPageNoAccess
 * loads the page. The results are used to tell deleted or system pages, to describe and order
 * usages, and to find page URLs with a language fallback. DataFactory here means EPiServer's
 * class, so the image store's factory is always written with its full namespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Meridium;
using EPiServer;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Web.Hosting;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.CMS.EPiServerInterfaces;
using log4net;
using DataFactory = EPiServer.DataFactory;

namespace QuasaRo.EPiServer6
{
	/// <summary> Implementation of the IPage interface for EPiServer 6.x.</summary>
	public class PageImpl : IPage 
    {

        /// <summary>
        /// Used only by SortUsedImages, to record usage entries that could not be resolved.
        /// </summary>
        private static readonly ILog Log =
			LogManager.GetLogger(typeof(PageImpl));

        #region IPage Members

        /// <summary>
        /// A failure to parse or load the page counts as deleted, as does a null page. The page's
        /// IsDeleted flag is not consulted, so a page in the recycle bin that still loads gives
        /// false.
        /// </summary>
        public bool IsPageDeleted(string pageIdentity)
        {
            PageData page;
            try
            {
                page = GetPageNoAccess(ParsePageIdentity(pageIdentity));
            }
            catch
            {
                return true;
            }
            return page == null;
        }

        /// <summary>
        /// A failure to parse or load gives false here, the opposite default to IsPageDeleted.
        /// </summary>
        public bool IsSystemPage(string pageIdentity)
        {
            var sysPages = new List<string>() {"SysRoot", "SysRecycleBin"};
            PageData page;
            try
            {
                page = GetPageNoAccess(ParsePageIdentity(pageIdentity));
            }
            catch
            {
                return false;
            }
            return sysPages.Contains(page.PageTypeName);
        }

        /// <summary>
        /// Gets a readable format of the image usage parsing out the db page identity format.
        /// </summary>
        /// <param name="image">Image holding usage.</param>
        /// <param name="asHtml">True if output format is html.</param>
        /// <returns>Formatted string</returns>
        public string GetParsedUsageInfo(UsedImage image, bool asHtml)
        {
            string usage = "";
            string sitePrefix = ImageStoreNET.Classes.Data.DataFactory.Instance.SitePrefix;
            // A different site prefix means the page is not loaded. A value starting with http
            // becomes a link or a plain line; any other value becomes the prefix plus the raw
            // identity in brackets.
            if (sitePrefix != image.SitePrefix)
            {
                if (image.PageIdentity.ToLower().StartsWith("http"))
                {
                    // Old style: Page is on on another domain
                    if (asHtml)
                        usage = "<a href=\"" + image.PageIdentity + "\" target=\"_blank\" >" + image.PageIdentity + "</a>";
                    else
                        usage = image.PageIdentity + "\n";                    
                }
                else
                {
                    if (asHtml)
                        usage = image.SitePrefix + "???? [" + image.PageIdentity + "]";
                    else
                        usage = image.SitePrefix + "???? [" + image.PageIdentity + "]\n";
                }
            }
            else
            {
                //PageIdentity format: ID=2&WorkID=85
                PageReference pageRef = ParsePageIdentity(image.PageIdentity);
                // Parsing and loading here are not inside a try block, so a malformed identity or
                // a failed load propagates to the caller.
                PageData page = GetPageNoAccess(pageRef);
                if (asHtml)
                {
                    // For ID=2&WorkID=85 the edit link carries id=2_85, and the bracket shows
                    // 2-85.
                    usage +=
                        "<a href='" + ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.EditUrl() + "/?id=" + pageRef.ID + "_" + pageRef.WorkID +
                        "' target=\"_IS_POPUP_EDIT\">" + HttpUtility.HtmlEncode(page.PageName) + "</a> [" + pageRef.ID + "-" + pageRef.WorkID + "] ";
                    // Status is compared as translated text, so it must match what GetFileStatus
                    // builds from the same /versionstatus/ keys.
                    var status = GetFileStatus(image);
                    // Deleted takes precedence over status. Otherwise the Replace inserts </b>
                    // before each '[', which bolds the link part of the line.
                    if (page.IsDeleted)
                        usage += "<img src=\"/App_Themes/Default/Images/ExplorerTree/PageTree/FullWasteBasket.gif\" alt=\"" +TranslateClass.Translate("/pagetypes/pagetype[@name='SysRecycleBin']/name") +"\">";
                    else if(status == TranslateClass.Translate("/versionstatus/previouslypublished") || status ==  TranslateClass.Translate("/versionstatus/rejected"))
                    {
                        usage += "<img src=\"/App_Themes/Default/Images/ExplorerTree/PageTree/Unpublished.gif\" alt=\"" + status + "\">";
                    }
                    else
                        usage = "<b>" + usage.Replace("[", "</b>[");
                }
                else
                {
                    // Gives "name ( status [ 2-85 ]", an optional recycle-bin or
                    // previously-published note, then " )" and a newline; rejected versions get no
                    // note here.
                    usage += page.PageName + " ( " + GetFileStatus(image) + " [ " + pageRef.ID + "-" + pageRef.WorkID + " ]";
                    if (page.IsDeleted)
                        usage += " " + TranslateClass.Translate("/pagetypes/pagetype[@name='SysRecycleBin']/name");
                    else if (GetFileStatus(image) == TranslateClass.Translate("/versionstatus/previouslypublished"))
                        usage += " " + TranslateClass.Translate("/versionstatus/previouslypublished");
                    usage += " )\n";
                }
            }
            return usage;
        }

        /// <summary>
        /// Returns a new list in three groups, each keeping the input order. The first group holds
        /// other-site entries, current versions and entries that failed to resolve; then come
        /// previously published or rejected versions, then deleted pages.
        /// </summary>
        public UsedImageList SortUsedImages(UsedImageList list)
        {
            var externalList = new UsedImageList();
            var unpublishedList = new UsedImageList();
            var deletedList = new UsedImageList();
            var sitePrefix = ImageStoreNET.Classes.Data.DataFactory.Instance.SitePrefix;
            foreach (UsedImage img in list)
            {
                if (!string.Equals(sitePrefix, img.SitePrefix, StringComparison.CurrentCultureIgnoreCase))
                {
                    externalList.Add(img);
                    continue;
                }
                try
                {
                    var page = GetPageNoAccess(ParsePageIdentity(img.PageIdentity));

                    if (page.IsDeleted)
                    {
                        deletedList.Add(img);
                        continue;
                    }

                    // A missing PageWorkStatus property or an unparsable identity throws; the
                    // catch below logs it and puts the entry in the first group.
                    var status = (VersionStatus)page.Property["PageWorkStatus"].Value;
                    if (status == VersionStatus.PreviouslyPublished || status == VersionStatus.Rejected)
                        unpublishedList.Add(img);
                    else
                        externalList.Add(img);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Error parsing used image {0} with pageIdentity {1}. Current site prefix: {2} image prefix: {3}", img.UsedImageId, img.PageIdentity, sitePrefix, img.SitePrefix), ex);
                    externalList.Add(img);
                }
            }
            var newList = new UsedImageList();
            newList.AddRange(externalList);
            newList.AddRange(unpublishedList);
            newList.AddRange(deletedList);
            return newList;
        }

        /// <summary>
        /// Gets the url of a page.
        /// </summary>
        /// <param name="pageId">Id of page.</param>
        /// <param name="lang">Language (two-letter and culture formats allowed).</param>
        /// <returns>Url of page, including virtual path.</returns>
        public string GetPageUrl(int pageId, string lang)
        {
            // Language fallback, for example with sv-SE: try sv-SE, then sv if that gives null,
            // then GetPage with no language selector. A null or empty lang goes straight to the
            // last step.
            var pageRef = new PageReference(pageId);

            PageData page;

            if (string.IsNullOrEmpty(lang))
            {
                page = DataFactory.Instance.GetPage(pageRef);
            }
            else
            {
                page = DataFactory.Instance.GetPage(pageRef, new LanguageSelector(lang));
                if (page == null && lang.Contains("-"))
                    page = DataFactory.Instance.GetPage(pageRef, new LanguageSelector(new System.Globalization.CultureInfo(lang).TwoLetterISOLanguageName));
                if (page == null)
                    page = DataFactory.Instance.GetPage(pageRef);
            }
            return page.LinkURL;
        }

        /// <summary>
        /// Gets the url of a page.
        /// </summary>
        /// <param name="pageId">Id of page.</param>
        /// <param name="lang">Language (two-letter and culture formats allowed).</param>
        /// <returns>Url of page, including virtual path.</returns>
        public string GetPageUrl(string pageId, string lang)
        {
            var pageRef = new PageReference(pageId);
	        
            PageData page;
            
			if (string.IsNullOrEmpty(lang))
			{
            	page = DataFactory.Instance.GetPage(pageRef);
			}
			else
			{
				page = DataFactory.Instance.GetPage(pageRef, new LanguageSelector(lang));
				if (page == null && lang.Contains("-"))
					page = DataFactory.Instance.GetPage(pageRef, new LanguageSelector(new System.Globalization.CultureInfo(lang).TwoLetterISOLanguageName));
				if (page == null)
					page = DataFactory.Instance.GetPage(pageRef);
			}
			return page.LinkURL;
        }

		/// <summary>
		/// Checks if a unified file exists.
		/// </summary>
		/// <param name="url">Url of file</param>
		/// <returns>True if file exists, otherwise false</returns>
        public bool UnifiedFileExists(string url)
        {
            if (String.IsNullOrEmpty(url))
                return false;
            // Only a file returned as a UnifiedFile counts; any other file type, or null, gives
            // false.
            var unifiedFile = System.Web.Hosting.HostingEnvironment.VirtualPathProvider.GetFile(url) as UnifiedFile;
            if (unifiedFile != null)
                return true;
            return false;
        }


        public string GetPageNameFromUrl(string url)
        {
            // Only URLs that parse to a page reference with a positive ID are looked up; any other
            // URL gives null.
            var pageReference = PageReference.ParseUrl(url);
            if (PageReference.IsValue(pageReference) && pageReference.ID > 0)
            {
                var pageData = DataFactory.Instance.GetPage(pageReference);
                return pageData?.PageName;
            }
            return null;
		}

        public int GetPageIdFromUrl(string url)
        {
            var pageReference = PageReference.ParseUrl(url);
            if (PageReference.IsValue(pageReference) && pageReference.ID > 0)
                return pageReference.ID;
            // -1 marks a URL that does not resolve to a positive page ID.
            return -1;
        }
        
        /// <summary>
        /// Parses pageidentity and returns a pagereference object.
        /// </summary>
        /// <param name="pageIdentity">String representing pageid and workid.</param>
        /// <returns>PageReference object.</returns>
        private static PageReference ParsePageIdentity(string pageIdentity)
        {
            //PageIdentity format: ID=2&WorkID=85
            var splitPageIdentity = pageIdentity.Split('&');
            // For ID=2&WorkID=85, splitting on '&' and then on '=' gives 2 and 85, so the result
            // is PageReference(2, 85). Only position matters and key names are not checked; too
            // few parts or non-numeric values throw.
            var id = int.Parse(splitPageIdentity[0].Split('=')[1]);
            var workId = int.Parse(splitPageIdentity[1].Split('=')[1]);
            return new PageReference(id, workId);
        }
        #endregion

        /// <summary>
	    /// Gets the file status.
	    /// </summary>
	    /// <param name="that">MediaObject.</param>
	    /// <returns>File status.</returns>
		private string GetFileStatus(object that) 
	    {
	        // The key is /versionstatus/ plus the lower-cased enum name, for example
	        // /versionstatus/previouslypublished. Any other object type, a missing property or any
	        // exception gives an empty string.
	        if (that is UsedImage)
	        {
				try
	            {
					var that1 = (that as UsedImage);
	                var page = GetPageNoAccess(ParsePageIdentity(that1.PageIdentity));
	                var prop = page.Property["PageWorkStatus"];
	                if (prop != null)
	                {
	                    var status = (VersionStatus)prop.Value;
	                    return
	                        TranslateClass.Translate("/versionstatus/" + status.ToString().ToLower());
	                }
	            }
				catch (Exception){}
			}
			return "";
	    }

        /// <summary>
        /// All identity-based page lookups in this class go through this plain GetPage call.
        /// </summary>
        private static PageData GetPageNoAccess(PageReference pr)
        {
            return DataFactory.Instance.GetPage(pr);
        }


        /// <summary>
        /// An empty pageId and a non-numeric parentId both become EmptyReference, and an empty
        /// folderId becomes 0. A non-empty folderId must be numeric, or int.Parse throws.
        /// </summary>
        public string GetFileManagerBrowserUrl(string pageId, string folderId, string parentId)
        {
            PageReference pageReference = PageReference.EmptyReference;
            int result;

            if (!String.IsNullOrEmpty(pageId))
            {
                pageReference = new PageReference(pageId);
            }

            PageReference parentReference = PageReference.EmptyReference;

            if (int.TryParse(parentId, out result))
            {
                parentReference = new PageReference(result);
            }

            return HtmlEditor.GetFileManagerBrowserUrl(pageReference, parentReference, String.IsNullOrEmpty(folderId) ? 0 : int.Parse(folderId));
        }
    }
}
