/*
 * A property control for a media reference stored as one comma-separated string of file id, width,
 * height and loop. In edit mode it builds a hidden field holding that string, a disabled display
 * box, picker and clear buttons, and three text boxes. Inline script keeps the hidden field in
 * step with these inputs, and ApplyEditChanges saves the hidden field's value. In view mode it
 * looks up a media definition by the file's original extension, fills the $URL$, $WIDTH$, $HEIGHT$
 * and $LOOP$ placeholders, and emits the resulting markup. The parsed parts are cached lazily in
 * fields, and the setters override them without touching the stored string.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using File=System.IO.File;
using WebControl=System.Web.UI.WebControls.WebControl;
using Meridium;
using Meridium.Web;

using EPiServer.Core;

namespace ImageStoreNET.Developer.WebControls
{
	public class PropertyComplexMediaControl : EPiServer.Web.PropertyControls.PropertyStringControl
	{
		/// <summary>
		/// int.MinValue marks the id as not yet parsed from Values.
		/// </summary>
		private int _dataObjectID = int.MinValue;
		private StringList _values;
		private ImageStoreNET.Classes.Data.DataObject _dataObject;
		private string _width;
		private string _height;
		private string _currentUICultureName;
		private string _loop;
		private HtmlInputText _hiData;

		private StringList Values
		{
			get
			{
				// Parses the stored value once. For example "42,320,240,true" gives id "42", width
				// "320", height "240" and loop "true". A null value gives four empty strings.
				if( _values == null )
				{
					if( PropertyData.Value != null )
					{
						_values = new StringList();

						string[] vals = PropertyData.Value.ToString().Split( ',' );
						foreach( string val  in vals )
						{
							_values.Add( val );
						}
					}
					if( _values == null )
					{
						_values = new StringList();
						// dataobjectid
						// width
						// height
						// loop
						for( int i = 0; i < 4; i++ )
						{
							_values.Add("");
						}
					}
				}

				return _values;
			}
		}

		private ImageStoreNET.Classes.Data.DataObject DataObject
		{
			get
			{
				// Only positive ids are looked up, so an id of 0 or below always yields null.
				if( _dataObject == null && DataObjectID > 0 )
				{
					ImageStoreNET.Classes.Data.DataFactory.Instance.GetDataObject( DataObjectID, out _dataObject );
				}
				return _dataObject;
			}
		}

		public int DataObjectID
		{
			get
			{
				if( _dataObjectID == int.MinValue )
				{
					if( Values != null && Values.Count > 0 )
					{
						_dataObjectID = StringUtil.ToInt( Values[ 0 ] );
					}
					else
					{
						_dataObjectID = 0;
					}
				}
				return _dataObjectID;
			}
			set
			{
				// Clearing the cached object makes the next DataObject read fetch the object for
				// the new id.
				_dataObjectID = value;
				_dataObject = null;
			}
		}

		public string Width
		{
			get
			{
				if( _width == null )
				{
					// Reads the second part of the stored string unless a value was set through
					// the setter.
					_width = Values[ 1 ];
				}
				return _width;
			}
			set
			{
				_width = value;
			}
		}

		public string Height
		{
			get
			{
				if( _height == null )
				{
					_height = Values[ 2 ];
				}
				return _height;
			}
			set
			{
				_height = value;
			}
		}

		public virtual string CurrentUICultureName
		{
			get
			{
				// Looked up again while the cached name is null or empty.
				if( string.IsNullOrEmpty( _currentUICultureName ) )
				{
					_currentUICultureName = ImageStoreNET.Classes.Data.DataFactory.Instance.ISecurity.GetCurrentUserLanguage();
				}
				return _currentUICultureName;
			}
		}

		public string Loop
		{
			get
			{
				if( _loop == null )
				{
					_loop = Values[ 3 ];
				}
				return _loop;
			}
			set
			{
				_loop = value;
			}
		}

		private static string EPiTranslate( string that, string fallback )
		{
			// Every key is placed under the control's translation path, and the fallback text is
			// used when no translation exists.
			return ImageStoreNET.Classes.TranslateClass.Translate("/ImageStoreEPi/Edit/PropertyQuasaRoComplexMedia/" + that, fallback);
		}

		public override void ApplyEditChanges()
		{
			// Saves whatever the client script last wrote into the hidden field. This requires
			// CreateChildControls to have run in edit mode, since only that path creates _hiData.
			base.SetValue( _hiData.Value);
		}

		protected override void CreateChildControls()
		{
			RenderType renderType = RenderType;
			if (renderType == EPiServer.Core.RenderType.Edit)
			{
				_hiData = new HtmlInputText( "hidden" );
				// The hidden field starts from Values joined with commas, so values given through
				// the Width, Height or Loop setters are not included.
				_hiData.Value = ( PropertyData.Value != null ) ? Values.ToString( "," ) : "";
				_hiData.ID = PropertyData.Name;
				Controls.Add( _hiData );

				Controls.Add( new LiteralControl( "<table>" ) );
				// Media file
				TextBox inpDisplayValue = new TextBox();
				inpDisplayValue.Attributes.Add( "disabled", "true" );
				inpDisplayValue.Style.Add( "width", "200px" );
				inpDisplayValue.ID = "inpDisplayValue";
				// The script reads the current file id from this attribute to preselect the file
				// in the picker.
				inpDisplayValue.Attributes.Add( "fileID", Convert.ToString(DataObjectID) );

				Controls.Add( new LiteralControl( "<tr><td>" + EPiTranslate("FileCaption", "File") + "</td><td>" ) );
				if (DataObject != null)
				{
					// Uses the same "title (id)(extension)" format that the script's callback
					// writes after a selection.
					inpDisplayValue.Text = DataObject.MetaDataDefaultValue + " (" + DataObject.Id + ")(" + DataObject.OriginalFileExtension + ")";
				}
				Controls.Add( inpDisplayValue );

				HtmlInputButton btn = new HtmlInputButton( "button" );
				btn.Value = "...";
				// Client function names are prefixed with ClientID so several instances of this
				// control on one page do not clash.
				btn.Attributes.Add( "onclick", ClientID + "selectComplexMediaFile();" );
				Controls.Add( btn );
				Controls.Add( new LiteralControl( "&nbsp;" ) );

				HtmlInputButton clearButton = new HtmlInputButton();
				clearButton.Value = ImageStoreNET.Classes.TranslateClass.Translate("/ImageStoreEPi/Edit/Clear", "Clear");
				clearButton.Attributes.Add( "class", "EPEdit-smallButton" );
				clearButton.Attributes.Add( "OnClick", ClientID + "Clear( );" );
				Controls.Add( clearButton );

				Controls.Add( new LiteralControl( "</td></tr>" ) );

				// Width
				TextBox inpWidthInput = new TextBox();
				inpWidthInput.Style.Add( "width", "200px" );
				inpWidthInput.ID = "widthInput";
				// The hidden field is rebuilt only on blur or after a picker callback, so typed
				// values count once the box loses focus.
				inpWidthInput.Attributes.Add( "onblur", ClientID + "complexMediaSetValues();" );

				Controls.Add( new LiteralControl( "<tr><td>" + EPiTranslate("WidthCaption", "Width") + "</td><td>" ) );
				inpWidthInput.Text = Width;
				Controls.Add( inpWidthInput );
				Controls.Add( new LiteralControl( "</td></tr>" ) );

				// Height
				TextBox inpHeightInput = new TextBox();
				inpHeightInput.Style.Add( "width", "200px" );
				inpHeightInput.ID = "heightInput";
				inpHeightInput.Text = Height;
				inpHeightInput.Attributes.Add( "onblur", ClientID + "complexMediaSetValues();" );

				Controls.Add( new LiteralControl( "<tr><td>" + EPiTranslate("HeightCaption", "Height") + "</td><td>" ) );
				Controls.Add( inpHeightInput );
				Controls.Add( new LiteralControl( "</td></tr>" ) );

				// Loop
				TextBox inpLoopInput = new TextBox();
				inpLoopInput.Style.Add( "width", "200px" );
				inpLoopInput.ID = "loopInput";
				inpLoopInput.Text = Loop;
				inpLoopInput.Attributes.Add( "onblur", ClientID + "complexMediaSetValues();" );

				Controls.Add( new LiteralControl( "<tr><td>" + EPiTranslate("LoopCaption", "Loop") + "</td><td>" ) );
				Controls.Add( inpLoopInput );
				Controls.Add( new LiteralControl( "</td></tr>" ) );

				Controls.Add( new LiteralControl( "</table>" ) );

				// The script loads the dialog manager, opens the picker with the current id when
				// it is above 0, and writes the choice back into the display box.
				// complexMediaSetValues then writes "fileID,width,height,loop" into the hidden
				// field, the same order the Values property parses. Clear empties every field,
				// including the hidden one.
				Controls.Add( new LiteralControl( @"

<script src='" + ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.RootDir() + @"ImageStoreNet/Scripts/DialogManager.js' type='text/javascript'></script>

<script type=""text/javascript"">
	function " + ClientID + @"selectComplexMediaFile(){
		//var hiddenInput = document.getElementById( '" + _hiData.ClientID + @"' );
		var displayInput = document.getElementById( '" + inpDisplayValue.ClientID + @"' );
		var fileID = displayInput.getAttribute( 'fileID' );
		if( fileID && parseInt( fileID ) > 0 ){
			fileID = '&imageId=' + fileID;
		}else{
			fileID = '';
		}
		var url = '" + ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.RootDir() + @"ImageStoreNET/Edit/Default2.aspx?applicationMode2=158&timestamp='+(new Date()).getTime() + fileID;
		IV.OpenDialog( url, " + ClientID + @"ComplexMediaCallback, null, 'width=830,height=710,resizable=yes,scrollbars=no','" + CurrentUICultureName + @"');	
	}
	function " + ClientID + @"ComplexMediaCallback( ret ){
		var displayInput = document.getElementById( '" + inpDisplayValue.ClientID + @"' );
		if( ret && ret.length > 0 ){
			displayInput.value = ret[ 0 ].Title + ' (' + ret[ 0 ].ID + ')(' + ret[ 0 ].OriginalFileExtension + ')';
			displayInput.setAttribute('fileID',ret[ 0 ].ID);
			" + ClientID + @"complexMediaSetValues();
		} else {

			// IV-1269 
			displayInput.value = '';
			displayInput.setAttribute('fileID','');
			" + ClientID + @"complexMediaSetValues();
		}
	}
	function " + ClientID + @"complexMediaSetValues(){
		var hiddenInput = document.getElementById( '" + _hiData.ClientID + @"' );
		var displayInput = document.getElementById( '" + inpDisplayValue.ClientID + @"' );
		var widthInput = document.getElementById( '" + inpWidthInput.ClientID + @"' );
		var heightInput = document.getElementById( '" + inpHeightInput.ClientID + @"' );
		var loopInput = document.getElementById( '" + inpLoopInput.ClientID + @"' );
		hiddenInput.value = displayInput.getAttribute( 'fileID' ) + ',' + widthInput.value + ',' + heightInput.value + ',' + loopInput.value;
	}

	function " + ClientID + @"Clear( ){
		var displayInput = document.getElementById( '" + inpDisplayValue.ClientID + @"' );
		var hiddenInput = document.getElementById( '" + _hiData.ClientID + @"' );
		var widthInput = document.getElementById( '" + inpWidthInput.ClientID + @"' );
		var heightInput = document.getElementById( '" + inpHeightInput.ClientID + @"' );
		var loopInput = document.getElementById( '" + inpLoopInput.ClientID + @"' );
	
		displayInput.value = '';
		displayInput.setAttribute('fileID','');
		hiddenInput.value = '';
		widthInput.value = '';
		heightInput.value = '';
		loopInput.value = '';
	}

</script>" ) );
				// Edit mode stops here, so the media markup is rendered only outside edit mode.
				return;
			}
			if (DataObject != null)
			{
		    	// The media definition is chosen by the file's original extension, ignoring case.
		    	ImageStoreNET.Classes.Data.ComplexMediaDefinition d = ImageStoreNET.Classes.Data.DataFactory.Instance.ComplexMediaDefinitions.GetByNameIgnoreCase(DataObject.OriginalFileExtension);
			{
			    if (d!=null){
				    string mediaDefinition = d.MediaDefinition;
				    if (mediaDefinition != null)
				    {
					    ImageStoreNET.Classes.Util.UrlBuilder ub = ImageStoreNET.Classes.Util.UrlBuilder.Create();
					    ub.Id = DataObject.Id;
					    string url = ub.ToString();
					    // For example, a definition "<embed src='$URL$' width='$WIDTH$'>" with
					    // width 320 gives the built file URL and width='320'. Width, height and
					    // loop are HTML-encoded, but the URL is inserted as built.
					    mediaDefinition = mediaDefinition.Replace( "$URL$", url );
					    mediaDefinition = mediaDefinition.Replace( "$WIDTH$", HttpUtility.HtmlEncode( Width ) );
					    mediaDefinition = mediaDefinition.Replace( "$HEIGHT$", HttpUtility.HtmlEncode( Height ) );
					    mediaDefinition = mediaDefinition.Replace( "$LOOP$", HttpUtility.HtmlEncode( Loop ) );
					    Controls.Add( new LiteralControl( mediaDefinition ) );
					    return;
				    }
			    }
                else if (PropertyData != null){
                    // The missing-definition text is shown only when the
                    // DisplayMissingDefinitionMessage attribute equals "true", in any letter case.
                    // A found definition with a null MediaDefinition renders nothing.
                    string displayMissingDefinitionMessage = this.Attributes["DisplayMissingDefinitionMessage"];
                    if (displayMissingDefinitionMessage != null && displayMissingDefinitionMessage.ToLower().Equals("true")){
                        Controls.Add(new LiteralControl("Missing definition for files of type \"" + DataObject.OriginalFileExtension + "\""));    
                    }

                }
			}
        }
        }

	}
}
