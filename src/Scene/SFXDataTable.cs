/*
 * Stores Vector3 values in parallel ID and value arrays, where a handle is an index into both
 * arrays and stays valid when they grow.
 */
using System;
using System.Collections.Generic;

namespace Engine.Scene
{
  public class SFXDataTable
  {
    /// <summary>
    /// Grows by 8 entries whenever full.
    /// </summary>
    private int[] _dataIDs = new int[8]; //defaultsize: 8
    private Microsoft.Xna.Framework.Vector3[] _datas = new Microsoft.Xna.Framework.Vector3[8]; //defaultsize: 8
    private int _currentUsage = 0;

    public void RegisterData(string name, ref Microsoft.Xna.Framework.Vector3 defaultValue)
    {
      // Name registration stores the result of Base.Utility.GetStringHash, so a later lookup by ID
      // must use the same hash.
      int id = Base.Utility.GetStringHash(name);
      Push(id, ref defaultValue);
    }
    public void RegisterData(int dataID, ref Microsoft.Xna.Framework.Vector3 defaultValue)
    {
      Push(dataID, ref defaultValue);
    }
    /// <summary>
    /// return -1, if invalid
    /// </summary>
    public int GetDataHandleByID(int dataID)
    {
      // A linear scan returns the first match, so a repeated registration of the same ID is never
      // found.
      for (int i = 0; i < _currentUsage; i++)
      {
        if (_dataIDs[i] == dataID)
        {
          return i;
        }
      }
      return -1;
    }
    public void SetData(int handle, ref Microsoft.Xna.Framework.Vector3 v)
    {
      // Only negative handles are rejected here, unlike GetData, which also checks the upper
      // bound.
      if (handle < 0)
      {
        throw new Exception("invalid data handle in SFXDataTable.SetData");
      }
      _datas[handle] = v;
    }
    public bool GetData(int handle, ref Microsoft.Xna.Framework.Vector3 outResult)
    {
      // On failure outResult keeps its previous value.
      if (handle < 0 || handle >= _currentUsage)
      {
        return false;
      }
      outResult = _datas[handle];
      return true;
    }

    private void Push(int dataID, ref Microsoft.Xna.Framework.Vector3 v)
    {
      // Push never checks for an existing ID.
      if (_currentUsage >= _datas.Length)
      {
        //enlarge
        Microsoft.Xna.Framework.Vector3[] largerArr = new Microsoft.Xna.Framework.Vector3[_datas.Length + 8];
        int[] largerIDArr = new int[_datas.Length + 8];
        _dataIDs.CopyTo(largerIDArr, 0);
        _datas.CopyTo(largerArr, 0);
        _datas = largerArr;
        _dataIDs = largerIDArr;
      }
      _dataIDs[_currentUsage] = dataID;
      _datas[_currentUsage] = v;
      _currentUsage++;
    }
  }
}
