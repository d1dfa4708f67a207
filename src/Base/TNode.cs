/*
 * A generic tree node holding one value, a parent link and an ordered child list; AddChild and
 * SetParent are independent, so linking a child both ways takes a call to each.
 */
using System.Collections.Generic;

namespace Engine.Base
{
    public class TNode<T>
    {
        private T _data;
        private TNode<T> _parent;
        private List<TNode<T>> _children = new List<TNode<T>>();

        public TNode(T data)
        {
            _data = data;
        }

        public TNode<T> GetParent()
        {
            return _parent;
        }

        public int GetChildNum()
        {
            return _children.Count;
        }

        public TNode<T> GetChild(int index)
        {
            // Indexes at or past the child count return null instead of throwing.
            if (index >= GetChildNum())
                return null;
            return _children[index];
        }

        public T GetData()
        {
            return _data;
        }

        public void SetParent(TNode<T> parent)
        {
            _parent = parent;
        }

        public void AddChild(TNode<T> child)
        {
            _children.Add(child);
        }
    }
}
