/*
 * Holds a list of ImageAnalyzerCategory entries; the copy constructor accepts a null source and
 * leaves Categories null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class ImageAnalyzerData
    {
        public List<ImageAnalyzerCategory> Categories
        {
            get;
            set;
        }

        public ImageAnalyzerData()
        {
        }

        public ImageAnalyzerData(ImageAnalyzerData imageAnalyzerData)
        {
            if (imageAnalyzerData == null)
            {
                return;
            }
            // Builds a new list of new category objects, so the copy shares neither the list nor
            // its elements with the source; a null list stays null.
            this.Categories = imageAnalyzerData.Categories?.Select(c => new ImageAnalyzerCategory(c)).ToList();
        }
    }
}
