/*
 * Runs at site start as an EPiServer initialization module. It settles the media base URL, shares
 * it with MediaItemQuery, schedules the TinyMCE button install and hooks the page and property
 * save events. On each save, long-string values are parsed as HTML, and every attribute value that
 * starts with the internal media prefix is swapped for a published URL from the media content
 * service.
 */
using System;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using HtmlAgilityPack;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.EPiServer.Plugins.QuasaRo;
using log4net;
using Page = EPiServer.Core.PageData;

namespace QuasaRo.EPiServer.Plugins
{
  /// <summary>
  /// Provides initializatoin during site startup.
  /// </summary>
  [ModuleDependency( typeof ( InitializationModule ) )]
  [InitializableModule]
  public class PluginStartup : IInitializableModule
  {
    private IClient _client;
    private static readonly ILog Log = LogManager.GetLogger( typeof ( PluginStartup ) );
    private static string _mediaBaseUrl;
    private static string _internalUrlStart;

    /// <summary>
    /// Gets or sets the QuasaRo client used by the plugin.
    /// </summary>
    internal IClient Client
    {
      // Created on first use by ClientFactory.GetSdkClient; setting it replaces the client
      // GetPublishedUrl uses for its channel and publish identifier.
      get { return _client ?? ( _client = ClientFactory.GetSdkClient() ); }
      set { _client = value; }
    }

    internal static string MediaBaseUrl
    {
      get { return _mediaBaseUrl; }
      set
      {
        // A non-empty value gets a trailing slash, so a base of abc becomes abc/, and the cached
        // prefix is cleared so InternalUrlStart is rebuilt from the new base.
        if ( _mediaBaseUrl != value )
        {
          if ( !string.IsNullOrEmpty( value ) )
          {
            string urlBase = value;
            if ( !string.IsNullOrEmpty( urlBase ) && !urlBase.EndsWith( "/" ) )
              urlBase += "/";
            _mediaBaseUrl = urlBase;
          }
          else
          {
            _mediaBaseUrl = value;
          }
          _internalUrlStart = null;
        }
      }
    }

    private static string InternalUrlStart
    {
      // Built lazily from the base: with base abc/, internal URLs are those starting with
      // abc/Media/, compared ignoring case.
      get { return _internalUrlStart ?? ( _internalUrlStart = MediaBaseUrl + "Media/" ); }
    }

    #region Implementation of IInitializableModule

    public void Initialize( InitializationEngine context )
    {
      // Deferred until initialization completes; the installer logs its own errors.
      context.InitComplete += ( sender, args ) => TinyMceEditorSettingsInstaller.InstallIvButtonsIfMissing();

      // One handler serves both saving and creating a page.
      DataFactory.Instance.SavingPage += InstanceSavingPage;
      DataFactory.Instance.CreatingPage += InstanceSavingPage;
      PageDB.BeforeSavingProperty += InstanceSavingProperty;

      MediaBaseUrl = ClientConfigurationSection.Instance.DefaultMediaUrlBase;
      // Without a configured base, the core service address followed by MediaStreamService is
      // used.
      if ( string.IsNullOrEmpty( MediaBaseUrl ) )
        MediaBaseUrl = ClientConfigurationSection.Instance.QuasaRoCore.CurrentAddress + "/MediaStreamService/";
      MediaBaseUrl = VirtualPathUtility.AppendTrailingSlash( MediaBaseUrl );

      // QuasaRoEditorButtonPlugin passes this value to the editor script as quasaro_mediaUrlBase.
      MediaItemQuery.DefaultMediaUrlBase = MediaBaseUrl;
    }

    private void InstanceSavingProperty( object sender, PropertyEventArgs e )
    {
      // Only modified dynamic properties are rewritten; a null value is treated as empty text, and
      // a null result means nothing changed, so the value is left as is.
      if ( e.Property.IsDynamicProperty && e.Property.IsModified )
      {
        var propertyData = e.Property as PropertyLongString;
        if ( propertyData != null )
        {
          object value = propertyData.Value;
          string html = "";
          if ( value != null )
          {
            html = value.ToString();
          }
          string newHtml = ReplaceInternalLinksWithPublished( html );

          if ( newHtml != null )
          {
            propertyData.Value = newHtml;
          }
        }
      }
    }
    private void InstanceSavingPage( object sender, PageEventArgs e )
    {
      try
      {
        // When e.Page is null the page is loaded by its link, and a page that cannot be found is
        // skipped.
        Page page = e.Page ?? DataFactory.Instance.GetPage( e.PageLink );
        if ( page == null )
          return;
        foreach ( PropertyData propertyData in page.Property )
        {
          if ( !propertyData.IsPropertyData )
            continue;
          var propertyLongString = propertyData as PropertyLongString;
          if ( propertyLongString == null )
            continue;
          object value = propertyLongString.Value;
          string html = "";
          if ( value != null )
          {
            html = value.ToString();
          }
          string newHtml = ReplaceInternalLinksWithPublished( html );

          if ( newHtml != null )
          {
            propertyLongString.Value = newHtml;
          }
        }
      }
      catch ( global::QuasaRo.Common.License.LicenseException )
      {
        // License errors reach the caller; any other failure, including an internal URL that does
        // not fit the expected pattern, is only logged and the save goes ahead.
        throw;
      }
      catch ( Exception exception )
      {
        Log.Error( "QuasaRo error on saving page ", exception );
      }
    }

    public void Uninitialize( InitializationEngine context )
    {
    }

    public void Preload( string[] parameters )
    {

    }

    #endregion

    internal string ReplaceInternalLinksWithPublished( string html )
    {
      // Null is returned for empty input and when no attribute changed, which tells both save
      // handlers to leave the value alone.
      if ( string.IsNullOrEmpty( html ) )
        return null;
      var htmlDocument = new HtmlDocument();
      htmlDocument.LoadHtml( html );
      bool isChanged = ReplaceInternalLinksWithPublished( htmlDocument.DocumentNode );
      if ( !isChanged )
        return null;
      return htmlDocument.DocumentNode.InnerHtml;
    }

    private bool ReplaceInternalLinksWithPublished( HtmlNode node )
    {
      bool isChanged = false;
      if ( node != null )
      {
        // Every attribute of every node is checked, not only src or href, and the walk continues
        // after a change so all matches in the tree are replaced.
        foreach ( HtmlAttribute attribute in node.Attributes )
        {
          if ( ReplaceInternalLinksWithPublished( attribute ) )
            isChanged = true;
        }
        foreach ( HtmlNode child in node.ChildNodes )
        {
          if ( ReplaceInternalLinksWithPublished( child ) )
            isChanged = true;
        }
      }
      return isChanged;
    }

    private bool ReplaceInternalLinksWithPublished( HtmlAttribute attribute )
    {
      if ( !IsInternalUrl( attribute.Value ) )
      {
        return false;
      }
      string publishedUrl = GetPublishedUrl( attribute.Value );
      attribute.Value = publishedUrl;
      return true;
    }

    private string GetPublishedUrl( string internalUrl )
    {
      IMediaContentService mediaContentService = Client.CreateChannel<IMediaContentService>();

      // Example: base/Media/w100/abcdefghij/photo.jpg gives optionalFlags w100/, key abcdefghij
      // and tail /photo.jpg, so the result is base/publishedmedia/w100/ followed by the token and
      // /photo.jpg; without flags the group is empty.
      Match match = Regex.Match( internalUrl, @"\/media\/(?<optionalFlags>.*?\/)?(?<key>[a-z,0-9]{10,})\/[^\/]+$",
        RegexOptions.IgnoreCase );
      if ( !match.Success )
        throw new ArgumentException( string.Format( "Supplied string is not an internal url: {0}", internalUrl ), "internalUrl" );
      var keyGroup = match.Groups[ "key" ];
      string key = keyGroup.Value;
      string optionalFlags = match.Groups[ "optionalFlags" ].Value;
      string filenameExtension = internalUrl.Substring( keyGroup.Index + keyGroup.Length );
      // Each replaced link costs one PublishMedia call made with the client's publish identifier.
      string publishToken = mediaContentService.PublishMedia( key, Client.PublishIdentifier );
      return MediaBaseUrl + "publishedmedia/" + optionalFlags + publishToken + filenameExtension;
    }

    private bool IsInternalUrl( string value )
    {
      return value.StartsWith( InternalUrlStart, StringComparison.CurrentCultureIgnoreCase );
    }
  }
}
