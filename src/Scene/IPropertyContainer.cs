/*
 * Exposes named properties as objects, read and written through a string indexer.
 */
using System.Collections.Generic;

namespace Engine.Scene
{
    public interface IPropertyContainer
    {
        IEnumerable<string> PropertyNames { get; }
        object this[string key] { get; set; }
    }
}
