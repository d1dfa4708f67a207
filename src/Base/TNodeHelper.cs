/*
 * Pairs an integer parent with a TNode of the same type.
 */
using Microsoft.Xna.Framework;

namespace Engine.Base
{
    public struct TNodeHelper<T>
    {
        public int parent;

        /// <summary>欲保存在这个指针中的变换父成员应该总是TNode<Matrix>对象。</summary>
        public TNode<T> node;
    }
}
