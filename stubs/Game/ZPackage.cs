// Stand-in for the game's ZPackage.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZPackage
{
    public ZPackage() { }
    public ZPackage(byte[] data) { }
    public byte[] GetArray() { throw new System.NotImplementedException(); }
    public int GetPos() { throw new System.NotImplementedException(); }
    public void Load(byte[] data) { throw new System.NotImplementedException(); }
    public byte[] ReadByteArray() { throw new System.NotImplementedException(); }
    public int ReadInt() { throw new System.NotImplementedException(); }
    public long ReadLong() { throw new System.NotImplementedException(); }
    public float ReadSingle() { throw new System.NotImplementedException(); }
    public string ReadString() { throw new System.NotImplementedException(); }
    public ushort ReadUShort() { throw new System.NotImplementedException(); }
    public Vector3 ReadVector3() { throw new System.NotImplementedException(); }
    public ZDOID ReadZDOID() { throw new System.NotImplementedException(); }
    public void SetPos(int pos) { throw new System.NotImplementedException(); }
    public int Size() { throw new System.NotImplementedException(); }
    public void Write(Vector3 v3) { throw new System.NotImplementedException(); }
    public void Write(ZDOID id) { throw new System.NotImplementedException(); }
    public void Write(byte[] array) { throw new System.NotImplementedException(); }
    public void Write(float data) { throw new System.NotImplementedException(); }
    public void Write(int data) { throw new System.NotImplementedException(); }
    public void Write(long data) { throw new System.NotImplementedException(); }
    public void Write(string data) { throw new System.NotImplementedException(); }
}
