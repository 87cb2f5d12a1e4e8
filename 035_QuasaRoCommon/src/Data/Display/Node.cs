/*
 * Abstract base for display-tree nodes. It carries the Disabled flag, which the copy constructor
 * copies, a typed Clone that is also exposed through ICloneable, and a Bind that does nothing
 * unless a subclass overrides it.
 */
using System;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public abstract class Node : ICloneable
    {
        public abstract Node Clone();
        public bool Disabled { get; set; }

        protected Node() { }

        protected Node(Node node)
        {
            if (node != null)
            {
                Disabled = node.Disabled;
            }
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public virtual void Bind(BindContext context)
        {
        }
    }
}
