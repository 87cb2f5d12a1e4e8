using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Util
{
    /// <summary>
    /// Collects the symbols shown on an asset: one agreement symbol summing up its agreements and
    /// consents ("agreement-valid", "agreement-valid-but-soon-invalid", "agreement-not-set",
    /// "agreement-invalid", or "agreement-mixed" when they differ), then one symbol per metadata
    /// symbol key.
    /// </summary>
    public class AssetSymbolHelper
    {
        private readonly List<string> _agreementTitles = new List<string>();
        private readonly List<AssetSymbol> _metadataSymbols = new List<AssetSymbol>();
        private AgreementSymbolStates? _agreementState;

        public AssetSymbolHelper(ApiVersion apiVersion)
        {
            ApiVersion = apiVersion;
        }

        public ApiVersion ApiVersion { get; }

        public void AddAgreement(AgreementListData agreement)
        {
            AddAgreementSymbol(agreement.ValidToDate, agreement.AgreementIdentifier, agreement.LegalBasis);
        }

        public void AddConsent(ConsentUserAgreementData consent)
        {
            AddAgreementState(consent.GetAgreementSymbolState(), consent.ConsentAgreementName);
        }

        public void AddMetadata(Metadata metadata)
        {
            AddMetadataSymbol(metadata.SymbolKey, metadata.Name, metadata.Value?.ToString());
        }

        /// <summary>
        /// An agreement is agreed until its valid-to date.
        /// </summary>
        protected void AddAgreementSymbol(DateTime? validToDate, string agreementIdentifier, LegalBasis legalBasis)
        {
            AddAgreementState(AgreementState.Agreed.AdjustByExpiration(validToDate).GetAgreementSymbolState(), $"{agreementIdentifier} ({legalBasis})");
        }

        /// <summary>
        /// A blank key adds no symbol; a key already added (e.g. another language's value) is not
        /// added again.
        /// </summary>
        protected void AddMetadataSymbol(string key, string displayName, string value)
        {
            if (string.IsNullOrWhiteSpace(key) || _metadataSymbols.Any(s => s.Symbol == key))
            {
                return;
            }
            _metadataSymbols.Add(new AssetSymbol { Symbol = key, Title = displayName, Value = value });
        }

        private void AddAgreementState(AgreementSymbolStates state, string title)
        {
            _agreementState = _agreementState == null || _agreementState == state ? state : AgreementSymbolStates.Mixed;
            _agreementTitles.Add(title);
        }

        public List<AssetSymbol> ToAssetSymbolList()
        {
            var symbols = new List<AssetSymbol>();
            if (_agreementState != null)
            {
                var name = Regex.Replace(_agreementState.Value.ToString(), "(?<=[a-z])(?=[A-Z])", "-").ToLowerInvariant();
                symbols.Add(new AssetSymbol { Symbol = "agreement-" + name, Title = string.Join(", ", _agreementTitles) });
            }
            symbols.AddRange(_metadataSymbols);
            return symbols;
        }
    }
}
