using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Base
{
    /// <summary>
    /// A vertex element list. GetUniqueID is the same for every array holding an equal element
    /// list (same elements in the same order), so the device builds one declaration per layout.
    /// data may be filled or replaced after construction; the ID is that of data when asked.
    /// </summary>
    public class VertexElementArray
    {
        private static readonly List<VertexElement[]> _layouts = new List<VertexElement[]>();

        public VertexElement[] data;

        public VertexElementArray()
        {
        }

        public VertexElementArray(VertexElement[] elements)
        {
            data = elements;
        }

        /// <summary>1-based index of the layout in the list of layouts seen so far.</summary>
        public int GetUniqueID()
        {
            lock (_layouts)
            {
                for (int i = 0; i < _layouts.Count; i++)
                {
                    if (SameLayout(_layouts[i], data))
                    {
                        return i + 1;
                    }
                }
                _layouts.Add((VertexElement[])data.Clone());
                return _layouts.Count;
            }
        }

        private static bool SameLayout(VertexElement[] a, VertexElement[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].Stream != b[i].Stream || a[i].Offset != b[i].Offset ||
                    a[i].VertexElementFormat != b[i].VertexElementFormat ||
                    a[i].VertexElementMethod != b[i].VertexElementMethod ||
                    a[i].VertexElementUsage != b[i].VertexElementUsage || a[i].UsageIndex != b[i].UsageIndex)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
