// Stand-in for the EPiServer.Licensing assembly (restriction types of a licence), which no registry serves.
using System;

namespace EPiServer.Licensing.RestrictionTypes
{
    public class MultiSiteRestriction : RestrictionEntry
    {
        public string Limit { get; set; }

        public override ValidationResult Validate() => new ValidationResult(false, "The licence cannot be verified");
    }

    public class ValidToRestriction : RestrictionEntry
    {
        public DateTime Date { get; set; }

        public override ValidationResult Validate() => new ValidationResult(false, "The licence cannot be verified");
    }

    public class NotCommercialRestriction : RestrictionEntry
    {
        public string Description { get; set; }

        public override ValidationResult Validate() => new ValidationResult(false, "The licence cannot be verified");
    }

    public class VersionRestriction : RestrictionEntry
    {
        public override ValidationResult Validate() => new ValidationResult(false, "The licence cannot be verified");
    }
}
