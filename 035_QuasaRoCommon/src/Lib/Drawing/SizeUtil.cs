/*
 * Computes the output size for an image scaled into the given bounds while keeping its aspect
 * ratio.
 */
using System;
using System.Drawing;

// ReSharper disable once CheckNamespace
namespace QuasaRo.Common.Lib.Drawing;

public static class SizeUtil
{
    public static Size FitInsideBounds(int imageWidth, int imageHeight, int boundsWidth, int boundsHeight, bool allowGrowth)
    {
        // Without growth, an image smaller than the bounds in both dimensions keeps its size.
        if (!allowGrowth && imageWidth < boundsWidth && imageHeight < boundsHeight)
            return new Size(imageWidth, imageHeight);

        var factor = (decimal)imageHeight / imageWidth;

        var permutationHeight = (int)(boundsHeight / factor);
        int permutationWidth;

        // For example, 200x100 into 100x100 gives a factor of 0.5, and 200 > 100, so the result is
        // 100 wide and 50 high. A zero imageWidth throws DivideByZeroException.
        if (permutationHeight > boundsWidth)
        {
            permutationHeight = boundsWidth;
            permutationWidth = Convert.ToInt32(boundsWidth * factor);
        }
        else
        {
            permutationHeight = Convert.ToInt32(boundsHeight / factor);
            permutationWidth = boundsHeight;
        }

        return new Size(permutationHeight, permutationWidth);
    }
}
