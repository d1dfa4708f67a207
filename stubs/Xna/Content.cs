// Placeholder declarations for Microsoft.Xna.Framework.Content (XNA 3.1)
#pragma warning disable
using System;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager : IDisposable
    {
        public ContentManager(IServiceProvider serviceProvider) => throw null;
        public string RootDirectory { get => throw null; set => throw null; }
        public virtual T Load<T>(string assetName) => throw null;
        public void Dispose() => throw null;
    }
}