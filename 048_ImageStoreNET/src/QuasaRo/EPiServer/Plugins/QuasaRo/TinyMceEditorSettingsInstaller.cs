/*
 * Makes sure the global TinyMCE settings hold both QuasaRo buttons. A QuasaRo copy, found by a
 * marker in its display name, is edited in place; otherwise the default settings are copied,
 * marked, given the buttons, saved and made the new default. Nothing is saved when both buttons
 * are already there.
 */
using System;
using System.Linq;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using log4net;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
  public class TinyMceEditorSettingsInstaller
  {
    /// <summary>
    /// Marker added to the display name of copied settings; GetQuasaRoSetting finds the copy by
    /// this text, so removing it makes each start create a new copy.
    /// </summary>
    private const string QuasaRoDisplayKey = "(QuasaRo)";
    /// <summary>
    /// Entry name searched for and inserted as a separator in toolbar rows.
    /// </summary>
    internal const string SeparatorName = "separator";
    private static readonly ILog Log = LogManager.GetLogger( typeof ( TinyMceEditorSettingsInstaller ) );

    /// <summary>
    /// Any failure is logged and swallowed, so a settings problem does not stop site start.
    /// </summary>
    public static void InstallIvButtonsIfMissing()
    {
      try
      {
        var repository = new PropertySettingsRepository();
        PropertySettingsWrapper existingWrapper = GetQuasaRoSetting<TinyMCESettings>( repository );

        PropertySettingsWrapper newWrapper;
        if( existingWrapper != null )
        {
          // Edits the QuasaRo copy in place; null means both buttons are already present and
          // nothing is saved.
          newWrapper = InstallMissingQuasaRoButtons( existingWrapper, false );
          if( newWrapper == null )
            return;
          repository.SaveGlobal( newWrapper );
        }
        else
        {
          // The default is copied rather than edited, and the copy becomes the default, so later
          // starts find it by its marker.
          var @default = repository.GetDefault( typeof(TinyMCESettings) );
          newWrapper = InstallMissingQuasaRoButtons( @default, true );
          if( newWrapper == null )
            return;
          repository.SaveGlobal( newWrapper );
          repository.SetDefault( newWrapper.Id );
        }
      }
      catch( Exception e )
      {
        Log.Error( e );
      }
    }

    /// <summary>
    /// Returns null when both buttons exist; otherwise adds what is missing and returns the
    /// wrapper, a marked copy when createCopy is true.
    /// </summary>
    internal static PropertySettingsWrapper InstallMissingQuasaRoButtons( PropertySettingsWrapper wrapper, bool createCopy )
    {
      var settings = wrapper.PropertySettings as TinyMCESettings;
      if( settings == null )
        throw new ApplicationException( string.Format( "The PropertySettingsWrapper {0} has no TinyMCESettings", wrapper.Id ) );

      ButtonPos? ivButton = GetButtonPosition( settings, "quasaroButton" );
      ButtonPos? ivEditorButton = GetButtonPosition( settings, "quasaroEditorButton" );

      if( ivButton != null && ivEditorButton != null )
        return null;
      if( createCopy )
      {
        wrapper = wrapper.Copy();
        wrapper.DisplayName += " " + QuasaRoDisplayKey;
      }
      // Re-read from wrapper, which may now be the copy, so the edits land on the wrapper that is
      // returned.
      settings = (TinyMCESettings)wrapper.PropertySettings;

      // quasaroEditorButton goes right after quasaroButton; below, quasaroButton is inserted at
      // the editor button's index, pushing it right, so the order comes out the same either way.
      if( ivButton != null )
      {
        InstallButton( settings, ivButton.Value.Row, ivButton.Value.Pos + 1, "quasaroEditorButton" );
        return wrapper;
      }
      if( ivEditorButton != null )
      {
        InstallButton( settings, ivEditorButton.Value.Row, ivEditorButton.Value.Pos, "quasaroButton" );
        return wrapper;
      }



      ButtonPos? separatorPos = GetButtonPosition( settings, SeparatorName );
      // An empty toolbar gets one row so row 0 exists for the inserts below.
      if( settings.ToolbarRows.Count == 0 )
      {
        settings.ToolbarRows.Add( new ToolbarRow() );
      }

      bool ivButtonAfterSeparator;
      int pos;
      // Only a separator on row 0 counts. Examples: [a, separator, b] becomes [a, separator,
      // quasaroButton, quasaroEditorButton, separator, b]; with the separator first the buttons go
      // in front of it; [a, b] becomes [a, b, separator, quasaroButton, quasaroEditorButton]; an
      // empty row gets just the two buttons.
      if( separatorPos != null && separatorPos.Value.Row == 0 )
      {
        if( separatorPos.Value.Pos == 0 )
        {
          ivButtonAfterSeparator = false;
          pos = 0;
        }
        else
        {
          ivButtonAfterSeparator = true;
          pos = separatorPos.Value.Pos;
        }
      }
      else
      {
        //No separator on first row
        if( settings.ToolbarRows[0].Buttons.Count > 0 )
        {
          ivButtonAfterSeparator = true;
          pos = settings.ToolbarRows[0].Buttons.Count;
        }
        else
        {
          ivButtonAfterSeparator = false;
          pos = settings.ToolbarRows[0].Buttons.Count;
        }
      }
      if( ivButtonAfterSeparator )
        InstallButton( settings, 0, pos++, SeparatorName );

      InstallButton( settings, 0, pos++, "quasaroButton" );
      InstallButton( settings, 0, pos, "quasaroEditorButton" );
      return wrapper;
    }

    private static void InstallButton( TinyMCESettings settings, int rowIndex, int pos, string button )
    {
      ToolbarRow toolbarRow = settings.ToolbarRows[rowIndex];
      toolbarRow.Buttons.Insert( pos, button );
    }

    private static ButtonPos? GetButtonPosition( TinyMCESettings settings, string name )
    {
      // Returns the first match scanning rows top to bottom, then left to right, or null when the
      // name is absent.
      for( int rowIndex = 0; rowIndex < settings.ToolbarRows.Count; rowIndex++ )
      {
        for( int buttonIndex = 0; buttonIndex < settings.ToolbarRows[rowIndex].Buttons.Count; buttonIndex++ )
        {
          if( settings.ToolbarRows[rowIndex].Buttons[buttonIndex] == name )
          {
            return new ButtonPos( rowIndex, buttonIndex );
          }
        }
      }
      return null;
    }

    private static PropertySettingsWrapper GetQuasaRoSetting<T>( IPropertySettingsRepository p )
    {
      // Match is by display name substring, so any global setting whose name contains the marker
      // is treated as the QuasaRo one.
      return p.GetGlobals( typeof ( T ) ).FirstOrDefault( settingsWrapper => settingsWrapper.DisplayName.Contains( QuasaRoDisplayKey ) );
    }

    /// <summary>
    /// Row index and zero-based position of a button within that row.
    /// </summary>
    private struct ButtonPos
    {
      public readonly int Row;
      public readonly int Pos;

      public ButtonPos( int row, int pos )
      {
        Row = row;
        Pos = pos;
      }
    }
  }
}
