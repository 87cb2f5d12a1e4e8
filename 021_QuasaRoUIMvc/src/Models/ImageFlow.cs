using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// Images laid out in rows that each fill the flow's width (the last row keeps its natural
    /// height).
    /// </summary>
    public class ImageFlow<T>
    {
        public int Width { get; set; }

        public int Spacing { get; set; }

        public List<ImageFlowRow<T>> Rows { get; set; } = new List<ImageFlowRow<T>>();
    }

    public class ImageFlowRow<T>
    {
        public int Height { get; set; }

        public List<ImageFlowItem<T>> Items { get; set; } = new List<ImageFlowItem<T>>();
    }

    public class ImageFlowItem<T>
    {
        public T Item { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
