namespace QuasaRo.UI.Mvc.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("QuasaRo.UI.Mvc.Properties.Resources", typeof(Resources).Assembly);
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
        ///   Looks up a localized string similar to Delete agreement failed, invalid agreementId.
        /// </summary>
        internal static string AgreementController_Delete_Delete_agreement_failed__invalid_agreementId {
            get {
                return ResourceManager.GetString("AgreementController_Delete_Delete_agreement_failed__invalid_agreementId", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Delete agreement file failed, invalid agreementId.
        /// </summary>
        internal static string AgreementController_Delete_Delete_agreement_file_failed__invalid_agreementId {
            get {
                return ResourceManager.GetString("AgreementController_Delete_Delete_agreement_file_failed__invalid_agreementId", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to AddToCollection failed, invalid mediaItemIds.
        /// </summary>
        internal static string CollectionController_AddToCollection_AddToCollection_failed__invalid_mediaItemIds {
            get {
                return ResourceManager.GetString("CollectionController_AddToCollection_AddToCollection_failed__invalid_mediaItemIds", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Delete collection failed, invalid collectionId.
        /// </summary>
        internal static string CollectionController_Delete_Delete_collection_failed__invalid_collectionId {
            get {
                return ResourceManager.GetString("CollectionController_Delete_Delete_collection_failed__invalid_collectionId", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to RemoveFromCollection failed, invalid mediaItemIds.
        /// </summary>
        internal static string CollectionController_RemoveFromCollection_RemoveFromCollection_failed__invalid_mediaItemIds {
            get {
                return ResourceManager.GetString("CollectionController_RemoveFromCollection_RemoveFromCollection_failed__invalid_mediaItemIds", resourceCulture);
            }
        }
    }
}
