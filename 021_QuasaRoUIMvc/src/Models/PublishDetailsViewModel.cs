/*
 * One display row for a publish event, built from a PublishInformation and optionally one of its
 * PublishDetails. URL, text, user and group come from the detail's user data, while format, size
 * and media URL come from the published media. AllFieldsExceptUrlComparer supplies the equality
 * that MetadataInformationViewModel uses to de-duplicate rows.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.UI.Mvc.Models;

public class PublishDetailsViewModel
{
    public PublishDetailsViewModel()
    {
    }

    public PublishDetailsViewModel(PublishInformation publishInformation, PublishDetails publishDetails)
    {
        PublishingSourceIdentifier = publishInformation.PublishingSourceIdentifier;
        // With no detail or no user data, Url, Text, GroupId and User stay null.
        PublishDetailsData data = publishDetails?.GetUserData<PublishDetailsData>();
        if (data != null)
        {
            if (!string.IsNullOrWhiteSpace(data.Url))
            {
                string url = data.Url;

                if (!url.StartsWith("/") &&
                    !url.Contains("://"))
                {
                    url = "http://" + url;
                }

                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri uri))
                {
                    Url = uri;
                }
            }

            // Text falls back to the raw stored Url string, not the normalised one.
            Text = !string.IsNullOrWhiteSpace(data.Text) ? data.Text : data.Url;
            GroupId = data.GroupId;
            // A blank user becomes an empty string rather than null.
            User = string.IsNullOrWhiteSpace(data.User) ? "" : data.User;
        }

        Media media = publishInformation.Media;
        if (media != null)
        {
            AssetFormat = ContentTypeUtil.GetSubType(media.ContentType);
            if (publishInformation.Media is WebMedia webMedia)
            {
                AssetWidth = webMedia.Width;
                AssetHeight = webMedia.Height;
            }

            // Leading slashes are stripped from the media URL, and media.Url must not be null
            // here.
            MediaUrl = media.Url.TrimStart('/');
        }

        Date = publishDetails?.Date;
    }
    
    public string PublishingSourceIdentifier { get; set; }

    public Uri Url { get; set; }

    public string Text { get; set; }
        
    public string AssetFormat { get; set; }
        
    public int? AssetWidth { get; set; }
        
    public int? AssetHeight { get; set; }

    public string User { get; set; }

    public string AssetSize
    {
        get
        {
            // Both dimensions are needed; a width of 800 and a height of 600 give "(800px*600px)".
            if (!AssetWidth.HasValue || !AssetHeight.HasValue)
            {
                return null;
            }

            return $"({AssetWidth}px*{AssetHeight}px)";
        }
    }

    public DateTime? Date { get; set; }

    public string MediaUrl { get; set; }

    public string GroupId { get; set; }

    /// <summary>
    /// Field hashes are combined by multiplying by 397 and xoring in the next field. The date
    /// counts only in whole minutes, so 10:15:05 and 10:15:50 hash alike.
    /// </summary>
    public static IEqualityComparer<PublishDetailsViewModel> AllFieldsExceptUrlComparer { get; } =
        new LambdaEqualityComparer<PublishDetailsViewModel>(d => d == null ? 0 :
            (
                (
                    (
                        (
                            (
                                (d.PublishingSourceIdentifier?.GetHashCode() ?? 0) * 397 ^
                                (d.Url?.GetHashCode() ?? 0)
                            ) * 397 ^
                            (d.Text?.GetHashCode() ?? 0)
                        ) * 397 ^
                        (d.AssetFormat?.GetHashCode() ?? 0)
                    ) * 397 ^
                    d.AssetWidth.GetHashCode()
                ) * 397 ^
                d.AssetHeight.GetHashCode()
            ) * 397 ^
            (d.Date.HasValue ? ((int)(d.Date.Value.Ticks / TimeSpan.TicksPerMinute)).GetHashCode() : 0)
        );
}
