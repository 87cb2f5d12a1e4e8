using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.UI.Mvc.Models;

namespace QuasaRo.UI.Mvc.Util
{
    public static class PhotoFlowUtil
    {
        /// <summary>
        /// Row height an image gets before its row is scaled to the flow's width.
        /// </summary>
        public const int TargetRowHeight = 300;

        /// <summary>
        /// Fills rows from left to right; a row is closed when its images at the target height
        /// reach the width, and is then scaled so the images plus <paramref name="spacing"/>
        /// pixels between them span exactly <paramref name="width"/>.
        /// </summary>
        public static ImageFlow<GalleryItem> CreateImageFlow(IList<GalleryItem> items, int width, int spacing)
        {
            var flow = new ImageFlow<GalleryItem> { Width = width, Spacing = spacing };
            var row = new List<Tuple<GalleryItem, double>>();
            double rowWidth = 0;
            foreach (var item in items)
            {
                double aspectRatio = GetAspectRatio(item);
                row.Add(Tuple.Create(item, aspectRatio));
                rowWidth += aspectRatio * TargetRowHeight;
                if (rowWidth + spacing * (row.Count - 1) >= width)
                {
                    double height = (width - spacing * (row.Count - 1)) / row.Sum(r => r.Item2);
                    flow.Rows.Add(CreateRow(row, height));
                    row = new List<Tuple<GalleryItem, double>>();
                    rowWidth = 0;
                }
            }
            if (row.Count > 0)
            {
                flow.Rows.Add(CreateRow(row, TargetRowHeight));
            }
            return flow;
        }

        private static ImageFlowRow<GalleryItem> CreateRow(List<Tuple<GalleryItem, double>> items, double height)
        {
            return new ImageFlowRow<GalleryItem>
            {
                Height = (int)Math.Round(height),
                Items = items.Select(i => new ImageFlowItem<GalleryItem>
                {
                    Item = i.Item1,
                    Width = (int)Math.Round(i.Item2 * height),
                    Height = (int)Math.Round(height)
                }).ToList()
            };
        }

        private static double GetAspectRatio(GalleryItem item)
        {
            var thumbnail = item.Thumbnail;
            if (thumbnail == null || thumbnail.Width <= 0 || thumbnail.Height <= 0)
            {
                return 1;
            }
            return (double)thumbnail.Width / thumbnail.Height;
        }
    }
}
