namespace QuasaRo.UI.Mvc.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ErrorPages {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ErrorPages() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("QuasaRo.UI.Mvc.Properties.ErrorPages", typeof(ErrorPages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to An error has occurred.
        /// </summary>
        internal static string AnErrorHasOccurred {
            get {
                return ResourceManager.GetString("AnErrorHasOccurred", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error {0}.
        /// </summary>
        internal static string HttpErrorCodeXHeader {
            get {
                return ResourceManager.GetString("HttpErrorCodeXHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The request could not be completed (HTTP status {0})..
        /// </summary>
        internal static string HttpErrorCodeXMessage {
            get {
                return ResourceManager.GetString("HttpErrorCodeXMessage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to More information is written to the application log..
        /// </summary>
        internal static string MoreInformationInLog {
            get {
                return ResourceManager.GetString("MoreInformationInLog", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Page not found.
        /// </summary>
        internal static string PageNotFoundHeader {
            get {
                return ResourceManager.GetString("PageNotFoundHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The page you are looking for does not exist or has been moved..
        /// </summary>
        internal static string PageNotFoundMessage {
            get {
                return ResourceManager.GetString("PageNotFoundMessage", resourceCulture);
            }
        }
    }
}
