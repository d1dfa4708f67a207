/*
 * Named set of post-process settings kept as string pairs. Any value assigned through the indexer
 * is stored as its ToString text, and reads return that string.
 */
using System.Collections.Generic;
namespace Engine.Scene{
    /// <summary>
    /// 后处理数据描述类，用来定义一套后处理数据
    /// </summary>
    public class PostProcess:IPropertyContainer{
        public string _name;
        public Dictionary<string, string> properties;
        public PostProcess(string name)
        {
            _name = name;
            properties = new Dictionary<string, string>();
        }
        public IEnumerable<string> PropertyNames
        {
            get { return properties.Keys; }
        }
        public object this[string key]
        {
            get { return properties[key]; }
            set { this.Add(key, value.ToString()); }
        }
        /// <summary>
        /// Overwrites an existing key instead of throwing, so repeated assignments keep the last
        /// value.
        /// </summary>
        internal void Add(string k, string v)
        {
            if (properties.ContainsKey(k))
            {
                properties[k] = v;
            }
            else
            {
                properties.Add(k, v);
            }
        }
    }
}
