/*
 * Groups a skeleton's bones: each bone name is assigned a group name, and bones are later looked
 * up by the integer hash that Utility.GetStringHash gives for their name. A group is identified by
 * its index among the distinct group names. The constructor fills every table once, and the
 * lookups afterwards only read them.
 */
using System.Collections.Generic;
using Engine.Base;

namespace Engine.Animation
{
    public class SkeletonDefinition
    {
        /// <summary>
        /// Bone names are stored in the order the dictionary enumerates its keys, and groups in the
        /// order each is first seen. Example: if {Hip: Lower, Spine: Upper, Knee: Lower} enumerates
        /// in that order, the groups become [Lower, Upper] and Knee maps to group 0. Two bone names
        /// with equal hashes make _map.Add throw.
        /// </summary>
        public SkeletonDefinition(Dictionary<string, string> boneGroupMap)
        {
            _boneNames = new string[boneGroupMap.Keys.Count];

            List<string> groupList = new List<string>();
            int i = 0;
            foreach (string boneName in boneGroupMap.Keys)
            {
                string groupName = boneGroupMap[boneName];
                _boneNames[i++] = boneName;

                int hash = Utility.GetStringHash(boneName);
                bool containsGroup = false;
                foreach (string existed in groupList)
                {
                    if (groupName == existed)
                    {
                        containsGroup = true;
                        break;
                    }
                }

                if (!containsGroup)
                {
                    groupList.Add(groupName);
                }

                _map.Add(hash, groupName);
            }

            _groups = groupList.ToArray();
        }

        public string[] BoneNames { get { return _boneNames; } }

        public int GroupNum { get { return _groups.Length; } }

        /// <summary>
        /// boneID is a name hash, not a position in BoneNames. An unknown hash gives -1; otherwise
        /// the stored group name is turned into its index by a linear search.
        /// </summary>
        public int GetGroupIndexByBoneID(int boneID)
        {
            if (!_map.ContainsKey(boneID))
            {
                return -1;
            }
            return GetGroupIndexByGroupName(_map[boneID]);
        }

        public int GetGroupIndexByGroupName(string groupName)
        {
            for (int i = 0; i < _groups.Length; ++i)
            {
                if (_groups[i] == groupName)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Rehashes each stored name until one matches, so the cost grows with the bone count. With
        /// no match the empty string is returned.
        /// </summary>
        public string GetNameByID(int id)
        {
            for (int i = 0; i < _boneNames.Length; ++i)
            {
                if (Utility.GetStringHash(_boneNames[i]) == id)
                {
                    return _boneNames[i];
                }
            }
            return "";
        }

        private string[] _groups;

        private string[] _boneNames;

        private Dictionary<int, string> _map = new Dictionary<int, string>();
    }
}
