/*
 * An HTML editor tool that appears on both the toolbar and the Insert menu and opens the file
 * dialog from the client. Initialize registers the dialog manager script and the tool's own
 * script, sets the label and icon, and builds the client onclick call. That call passes the editor
 * id, the base path, a translated message, the numeric Edit scope, the window features and the
 * user's language. The base path, message and culture are each computed once per instance and
 * cached.
 */
using System;
using EPiServer;
using EPiServer.Editor;
using EPiServer.Editor.Tools;
using System.Web.UI;
using log4net;


namespace ImageStoreNET.Plugins
{
	[ToolboxData("<{0}:Tools.QuasaRo runat=server></{0}:Tools.QuasaRo>")]
	[EditorPlugIn(DisplayName="Insert/edit image with QuasaRo", ToolbarIndex=13001, MenuIndex=12999, Usage = ToolUsage.Toolbar | ToolUsage.Menu, MenuName="InsertMenu")]
	internal class QuasaRoEditorPlugin : ToolBase, IInitializableTool, IConfigurableTool 
	{
		#region " Fields & Constants "
		private static readonly ILog _log = LogManager.GetLogger(typeof(QuasaRoEditorPlugin));
		
		private string _ePiBasePath;
		private string _canNotEditObjectSelectionMessage;
		private string _currentUICultureName;
		#endregion

		#region " Properties "


		private string EPiBasePath
		{
			get
			{
				// Normalises the configured root so script paths can be appended. For example,
				// "/site" becomes "/site/", and a null root becomes "/".
				if (_ePiBasePath == null)
				{	
					_ePiBasePath = ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.RootDir();

					if( _ePiBasePath == null )
					{
						_ePiBasePath = "/";
					}
					else if (!_ePiBasePath.EndsWith("/"))
					{
						_ePiBasePath = _ePiBasePath + "/";
					}

					if( _log.IsDebugEnabled )
					{
						_log.Debug( "EPiBasePath = " + _ePiBasePath );
					}
				}
				return _ePiBasePath;
			}
		}

		private string CanNotEditObjectSelectionMessage
		{
			get
			{
				// Translated once and reused. The fallback text applies when no translation
				// exists.
				if (_canNotEditObjectSelectionMessage == null)
				{
					_canNotEditObjectSelectionMessage = Classes.TranslateClass.Translate("/ImageStoreEPi/EditorPlugin/CanNotEditObjectSelectionMessage", "The selected items can not be edited at the same time.");

					if( _log.IsDebugEnabled )
					{
						_log.Debug( "CanNotEditObjectSelectionMessage = " + _canNotEditObjectSelectionMessage );
					}
				}
				return _canNotEditObjectSelectionMessage;
			}
		}
		/// <summary>
		/// Gets the Current UI cultureName .
		/// </summary>
		public virtual string CurrentUICultureName
		{
			get
			{
				if( string.IsNullOrEmpty( _currentUICultureName ) )
				{
					_currentUICultureName = ImageStoreNET.Classes.Data.DataFactory.Instance.ISecurity.GetCurrentUserLanguage();
					if( _log.IsDebugEnabled )
					{
						_log.Debug( "CurrentUICultureName = " + _currentUICultureName );
					}
				}
				return _currentUICultureName;
			}
		}
		#endregion

		#region " IInitializableTool "
		/// <summary>
		/// Explicit interface implementation, so it runs only when called through
		/// IInitializableTool.
		/// </summary>
		void EPiServer.Editor.Tools.IInitializableTool.Initialize( HtmlEditor editor )
		{
			if( _log.IsDebugEnabled )
			{
				_log.Debug( "Called, editor = " + editor );
			}
	
			// The named include key makes the dialog manager script register only once per page,
			// however many editors use it.
			editor.Page.ClientScript.RegisterClientScriptInclude("IVDialogManager", EPiBasePath + "ImageStoreNET/Scripts/DialogManager.js");

			ClientScriptKey = EPiBasePath + "ImageStoreNet/Scripts/QuasaRoEditorPlugin.js";
			ClientScriptBlock = editor.GetScriptTag(ClientScriptKey, true);
			Label = Context.Server.HtmlEncode(Classes.TranslateClass.Translate("/ImageStoreEPi/EditorPlugin/ButtonToolTip", "Insert/edit image with QuasaRo"));
			IconBase = "QuasaRoEditorPlugin";
			IconType = "gif";
			MenuLabel = "QuasaRo";

			// The scope enum is passed as its integer value because the client call receives it as
			// a number.
			ClientSideOnClick = "OpenQuasaRo('" + editor.ClientID + "','" + EPiBasePath + "','" + CanNotEditObjectSelectionMessage + "', " + ((int)Classes.Handlers.ImageScopes.Edit) + ", 'width=830,height=710,resizable=yes,scrollbars=no', '" + CurrentUICultureName+ "' );";
		}

		/// <summary>
		/// Returns true or false depending on whether or not the tool is available.
		/// </summary>
		/// <returns>True if the tool is available.</returns>
		public bool Available( HtmlEditor editor )
		{
			if( _log.IsDebugEnabled )
			{
				_log.Debug( "Available = true" );
			}
			// The tool is reported available for every editor.
			return true;
		}
		#endregion
	}
}
