/*
 * A named category with a float score. The copy constructor copies both values, and a null source
 * leaves Name null and Score 0.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class ImageAnalyzerCategory
    {
        public string Name
        {
            get;
            set;
        }

        public float Score
        {
            get;
            set;
        }

        public ImageAnalyzerCategory()
        {
        }

        public ImageAnalyzerCategory(ImageAnalyzerCategory imageAnalyzerCategory)
        {
            if (imageAnalyzerCategory == null)
            {
                return;
            }
            this.Name = imageAnalyzerCategory.Name;
            this.Score = imageAnalyzerCategory.Score;
        }
    }
}
