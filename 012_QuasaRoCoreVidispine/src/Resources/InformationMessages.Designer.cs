namespace QuasaRo.Core.Vidispine.Resources {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class InformationMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal InformationMessages() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("QuasaRo.Core.Vidispine.Resources.InformationMessages", typeof(InformationMessages).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Videos are stored on the Vidispine server; {0}% of its storage is in use (storage type {1})..
        /// </summary>
        internal static string UploadLicenseMessageNoLimit {
            get {
                return ResourceManager.GetString("UploadLicenseMessageNoLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Vidispine storage is {0}% full and is running out of space (storage type {1}). Videos may not be stored until space is freed..
        /// </summary>
        internal static string UploadLicenseMessageSpaceLimit {
            get {
                return ResourceManager.GetString("UploadLicenseMessageSpaceLimit", resourceCulture);
            }
        }
    }
}
