/*
 * Groups integer indices by lightmap ID in one growable list per lightmap, reusing the lists
 * across passes. Callers first size and empty the lists with SetLightmapCount, then add each
 * reference with AddIndex, then read the counts and references back by ID.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Engine;


namespace Engine.Scene
{
    public class LightmapReferenceCollector
    {
        private class LightmapEntry
        {
            public int count = 0;
            public int[] indices = new int[4];
            /// <summary>
            /// Resets count only; the array keeps its size and its old values until later adds
            /// overwrite them.
            /// </summary>
            public void Clear()
            {
                count = 0;
            }
            public void Add(int index)
            {
                // Doubles capacity when full, so adding a fifth index grows the array from 4 to 8.
                if (count >= indices.Length)
                {
                    int[] newindices = new int[indices.Length * 2];
                    indices.CopyTo(newindices, 0);
                    indices = newindices;
                }
                indices[count] = index;
                count++;
            }
        }
        LightmapEntry[] _entries = new LightmapEntry[16];
        int _entryCount = 0;


        public void SetLightmapCount(int lightmapCount)
        {
            // The array only grows; a smaller count keeps the larger array and its existing
            // entries.
            if (_entries.Length < lightmapCount)
            {
                LightmapEntry[] newentries = new LightmapEntry[lightmapCount];
                _entries.CopyTo(newentries, 0);
                _entries = newentries;
            }
            for (int i = 0; i < lightmapCount; i++)
            {
                if (_entries[i] == null)
                {
                    _entries[i] = new LightmapEntry();
                }
                _entries[i].Clear();
            }
            _entryCount = lightmapCount;

        }
        public void AddIndex(int lightmapID, int index)
        {
            // lightmapID should be below the count last passed to SetLightmapCount; an ID outside
            // the array throws IndexOutOfRangeException.
            _entries[lightmapID].Add(index);
        }

        public int LightMapCount { get { return _entryCount; } }
        public int GetLightmapReferenceCount(int lightmapID) { return _entries[lightmapID].count; }
        public int GetLightmapReference(int lightmapID, int refIndex) { return _entries[lightmapID].indices[refIndex]; }
    }
}
