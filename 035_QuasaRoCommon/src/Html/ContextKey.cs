namespace QuasaRo.Common.Html
{
    /// <summary>
    /// Keys for render options passed in a RenderContext.
    /// </summary>
    public enum ContextKey
    {
        Id,
        ContentType,

        // Used when falling back to IMG element to replace the first source
        Alt,

        // This is for example HTML width and height and not really a resized version
        Width,

        Height,

        Title,

        Url,

        Name,

        Target,

        // Whether to show controls or not
        Controls,

        // Whether to automatically play at start or not
        Autoplay,

        // Language code for active textTrack. Resembles srcLang attribute. As default, user preferred language is used if available
        ActiveTextTrackLanguage,

        // Controls for debug mode, this includes media information and logging
        Debug,

        DisableTextTracks,

        // Inhibits the possibility to start fullscreen-mode
        DisableFullscreen,

        // Start muted
        Muted,

        // Loop the playback
        Loop,

        DisableLoaderIcon,

        // Custom CSS classes to apply
        Class,

        // Reorder sources resembling user preferences
        Dynamic,

        /// <summary>
        /// The keys from here on follow global HTML attributes.
        /// </summary>
        Style,
        AccessKey,
        AutoCapitalize,
        AutoFocus,
        ContentEditable,
        Dir,
        Draggable,
        EnterKeyHint,
        Hidden,
        InputMode,
        Is,
        Lang,
        SpellCheck,
        Poster,
        TabIndex,
        Translate,
        EmbedResizeMode,
        Skin,
        PlaysInline
    }
}
