using System;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Properties;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Defines the different global roles available
    /// </summary>
    [Serializable]
    [Flags]
    public enum GlobalRoles
    {
        /// <summary>
        /// User has no global roles
        /// </summary>
        None,
        /// <summary>
        /// User are a full system administrator
        /// </summary>
        [Display(Name = "GlobalRoles_Administrator", ResourceType = typeof(Resources))]
        Administrator = 1,
        /// <summary>
        /// User can edit/delete/add new media formats.
        /// </summary>
        [Display(Name = "GlobalRoles_MediaFormatAdministrator", ResourceType = typeof(Resources))]
        MediaFormatAdministrator = 4,
        /// <summary>
        /// User can edit/delete/add new categories, and has access to all categories.
        /// </summary>
        [Display(Name = "GlobalRoles_CategoryAdministrator", ResourceType = typeof(Resources))]
        CategoryAdministrator = 8,

        /// <summary>
        /// User can create and add users on agreements they manage. In addition the user can browse all shelters.
        /// </summary>
        [Display(Name = "GlobalRoles_AgreementsAdministrator", ResourceType = typeof(Resources))]
        [Obsolete("Use AgreementsUser instead")]
        AgreementsAdministrator = 16,

        /// <summary>
        /// User can create and add users on agreements they manage. In addition the user can browse all shelters.
        /// </summary>
        [Display(Name = "GlobalRoles_AgreementsUser", ResourceType = typeof(Resources))]
        AgreementsUser = 16,

        /// <summary>
        /// User can run the service's operational functions (OAuth pin codes and tokens, queued
        /// operations, scheduled jobs).
        /// </summary>
        Contributor = 2
    }
}
