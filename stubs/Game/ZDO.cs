// Stand-in for the game's ZDO.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZDO
{
    public uint DataRevision { get; }
    public bool GetBool(int hash, bool defaultValue = false) { throw new System.NotImplementedException(); }
    public bool GetBool(string name, bool defaultValue) { throw new System.NotImplementedException(); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { throw new System.NotImplementedException(); }
    public float GetFloat(int hash) { throw new System.NotImplementedException(); }
    public int GetInt(int hash, int defaultValue = 0) { throw new System.NotImplementedException(); }
    public int GetInt(string name, int defaultValue) { throw new System.NotImplementedException(); }
    public long GetLong(int hash, long defaultValue = 0) { throw new System.NotImplementedException(); }
    public long GetOwner() { throw new System.NotImplementedException(); }
    public Vector3 GetPosition() { throw new System.NotImplementedException(); }
    public int GetPrefab() { throw new System.NotImplementedException(); }
    public string GetString(int hash, string defaultValue) { throw new System.NotImplementedException(); }
    public string GetString(string name, string defaultValue) { throw new System.NotImplementedException(); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { throw new System.NotImplementedException(); }
    public ZDOID GetZDOID(string name) { throw new System.NotImplementedException(); }
    public bool IsOwner() { throw new System.NotImplementedException(); }
    public bool IsValid() { throw new System.NotImplementedException(); }
    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public void Set(int hash, Vector3 value) { throw new System.NotImplementedException(); }
    public void Set(int hash, bool value) { throw new System.NotImplementedException(); }
    public void Set(int hash, byte[] value) { throw new System.NotImplementedException(); }
    public void Set(int hash, int value) { throw new System.NotImplementedException(); }
    public void Set(int hash, long value) { throw new System.NotImplementedException(); }
    public void Set(string name, bool value) { throw new System.NotImplementedException(); }
    public void Set(string name, int value) { throw new System.NotImplementedException(); }
    public void Set(string name, string value) { throw new System.NotImplementedException(); }
    public void SetDistant(bool distant) { throw new System.NotImplementedException(); }
    public void SetOwner(long uid) { throw new System.NotImplementedException(); }
    public void SetPosition(Vector3 pos) { throw new System.NotImplementedException(); }
    public void SetPrefab(int prefab) { throw new System.NotImplementedException(); }
    public void SetRotation(Quaternion rot) { throw new System.NotImplementedException(); }
    public void SetType(ZDO.ObjectType type) { throw new System.NotImplementedException(); }
    public enum ObjectType
    {
    }
}
