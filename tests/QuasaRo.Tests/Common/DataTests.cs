using System;
using System.Drawing;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Display;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Util;
using Xunit;

namespace QuasaRo.Tests.Common
{
    public class DataTests
    {
        [Fact]
        public void PopulationQueryCloneCopiesFormatsAndMetadataFilters()
        {
            var query = new MediaItemQuery();
            query.Populate.MediaFormats.Add(new ThumbnailFormat { Width = 200, Effects = { new ResizeEffect(200, 0) } });
            query.Populate.Metadata.Add(new MetadataQuery { Filter = { IsAltText = true, Take = 3 } });

            var clone = query.Populate.Clone();
            var format = (ThumbnailFormat)clone.MediaFormats[0];
            ((ResizeEffect)format.Effects[0]).Width = 50;
            clone.Metadata[0].Filter.IsAltText = false;

            Assert.Equal(200, ((ResizeEffect)((ThumbnailFormat)query.Populate.MediaFormats[0]).Effects[0]).Width);
            Assert.True(query.Populate.Metadata[0].Filter.IsAltText);
            Assert.Equal(3, clone.Metadata[0].Filter.Take);
        }

        [Fact]
        public void BindingAClonedElementLeavesTheOriginalAsItWas()
        {
            var element = new HtmlElement { TagName = "img" };
            element.Attributes.Add("src", new AttributeValue(AttributeBindName.Url, "blank.gif"));
            var clone = (HtmlElement)element.Clone();
            clone.Bind(new BindContext { Attributes = { [AttributeBindName.Url] = "http://x/media/1/a.jpg" } });
            Assert.Equal("http://x/media/1/a.jpg", clone.Attributes["src"].DefaultValue);
            Assert.Equal("blank.gif", element.Attributes["src"].DefaultValue);
        }

        [Fact]
        public void FormatEqualityNeedsSameTypeAndFields()
        {
            var image = new ImageFormat { Width = 100, KeepAspectRatio = false, Dpi = 72 };
            var copy = (ImageFormat)image.Clone();
            Assert.Equal(image, copy);
            Assert.NotEqual<MediaFormatBase>(new ThumbnailFormat { Width = 100, KeepAspectRatio = false }, new ImageFormat { Width = 100, KeepAspectRatio = false });
            copy.Effects.Add(new CropEffect());
            Assert.NotEqual(image, copy);
            Assert.True(new WebMediaFormat().IsEmpty);
            Assert.False(new WebMediaFormat { AspectRatio = 1.5 }.IsEmpty);
        }

        [Fact]
        public void AgreementCacheKeyTellsFieldsApart()
        {
            var a = new AgreementQuery { SearchTerm = "x|1", MediaItemId = 0 };
            var b = new AgreementQuery { SearchTerm = "x", MediaItemId = 1 };
            Assert.NotEqual(a.GetCacheKey(), b.GetCacheKey());
            Assert.Equal(b.GetCacheKey(), new AgreementQuery { SearchTerm = "x", MediaItemId = 1 }.GetCacheKey());
        }

        [Fact]
        public void MetadataValueIsConvertedToTheDefinitionsType()
        {
            var integer = Metadata.CreateInstance(new MetadataDefinition { Id = 7, MetadataType = MetadataTypes.Integer }, isTitle: true);
            integer.Value = "42";
            Assert.IsType<MetadataInteger>(integer);
            Assert.Equal(42, ((MetadataInteger)integer).IntegerValue);
            Assert.Equal(7, integer.MetadataDefinitionId);
            Assert.True(integer.IsTitle);

            var dec = new MetadataDecimal { Value = "1.5" };
            Assert.Equal(1.5m, dec.DecimalValue);
            dec.Value = " ";
            Assert.True(dec.IsNull);
            Assert.Throws<FormatException>(() => new MetadataBoolean { Value = "maybe" });
            Assert.Throws<NotImplementedException>(() => Metadata.CreateInstance(new MetadataDefinition()));
        }

        [Fact]
        public void AdjustByExpirationReplacesExpiryFlags()
        {
            Assert.Equal(AgreementState.AgreedButExpired, AgreementState.Agreed.AdjustByExpiration(DateTime.UtcNow.AddDays(-1)));
            Assert.Equal(AgreementState.AgreedButSoonExpired, AgreementState.AgreedButExpired.AdjustByExpiration(DateTime.UtcNow.AddDays(1)));
            Assert.Equal(AgreementState.Agreed, AgreementState.AgreedButSoonExpired.AdjustByExpiration((DateTimeOffset?)null));
        }

        [Fact]
        public void PublishInfoFromTheWireStillEqualsEmpty()
        {
            var wire = JsonConverter.Default.Deserialize<PublishInfo>(JsonConverter.Default.Serialize(new PublishInfo("site", null)));
            Assert.False(wire == PublishInfo.Empty);
            wire.PublishIdentifier = null;
            Assert.True(wire == PublishInfo.Empty);
            Assert.True((PublishInfo)null == PublishInfo.Empty);
            Assert.True(new PublishInfo("site", null) != (PublishInfo)null);
            var details = new PublishInfo("site", new PublishDetailsData { Url = "http://x", User = "u" });
            Assert.Equal("u", new PublishDetails { Data = details.PublishDetails }.GetUserData<PublishDetailsData>().User);
        }

        [Fact]
        public void AreaOfInterestFollowsTheCrop()
        {
            var aoi = new AreaOfInterest(100, 0, 100, 100, 400, 200);
            aoi.AdjustForCrop(new Size(400, 200), new Rectangle(50, 0, 200, 200));
            Assert.Equal(0.25, aoi.X, 6);
            Assert.Equal(0.5, aoi.Width, 6);
            aoi.AdjustForCrop(new Size(200, 200), new Rectangle(150, 150, 50, 50));
            Assert.Equal(1.0, aoi.Width, 6);
        }

        [Fact]
        public void EnumDisplayNamesComeFromTheResources()
        {
            Assert.Equal("Web safe", MediaFormatOutputTypes.WebSafe.GetName());
            Assert.Equal(new[] { ValidToDateFilter.ShowAll, ValidToDateFilter.Valid, ValidToDateFilter.WithoutValidToDate, ValidToDateFilter.SoonExpires, ValidToDateFilter.Expired },
                typeof(ValidToDateFilter).GetOrderedEnumValues<ValidToDateFilter>().ToArray());
        }

        [Fact]
        public void AssetSymbols_SumUpAgreementsAndKeepOneSymbolPerKey()
        {
            var helper = new AssetSymbolHelper(ApiVersion.V1);
            helper.AddAgreement(new AgreementListData { AgreementIdentifier = "A1", LegalBasis = LegalBasis.Agreement, ValidToDate = DateTime.UtcNow.AddDays(5) });
            Assert.Equal("agreement-valid-but-soon-invalid", helper.ToAssetSymbolList().Single().Symbol);
            helper.AddConsent(new ConsentUserAgreementData { Status = ConsentStatus.Disagreed, ConsentAgreementName = "C" });
            helper.AddMetadata(new MetadataBoolean { SymbolKey = "approved", Name = "Approved", Value = true });
            helper.AddMetadata(new MetadataBoolean { SymbolKey = "approved", Name = "Approved", Value = true });
            var symbols = helper.ToAssetSymbolList();
            Assert.Equal(new[] { "agreement-mixed", "approved" }, symbols.Select(x => x.Symbol));
            Assert.Equal("A1 (Agreement), C", symbols[0].Title);
        }
    }
}
