// Stand-in for the Windows Portable Devices API (PortableDeviceApiLib, the COM interop of
// PortableDeviceApi.dll) on machines without WPD: property keys, PROPVARIANTs and value collections.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PortableDeviceApiLib;

public struct _tagpropertykey
{
    public Guid fmtid;
    public uint pid;
}

/// <summary>
/// Only a VARTYPE and one uint payload exist here. A real PROPVARIANT is a union over many value
/// types.
/// </summary>
public struct tag_inner_PROPVARIANT
{
    public ushort vt;
    public uint uintVal;
}

/// <summary>
/// A small subset of the real IPortableDeviceValues, which also has members for other value types
/// such as signed and 64-bit integers, booleans, floats, keys and nested collections.
/// </summary>
public interface IPortableDeviceValues
{
    void SetStringValue(ref _tagpropertykey key, string Value);
    void GetStringValue(ref _tagpropertykey key, out string pValue);
    void SetUnsignedIntegerValue(ref _tagpropertykey key, uint Value);
    void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint pValue);
    void SetGuidValue(ref _tagpropertykey key, ref Guid Value);
    void GetGuidValue(ref _tagpropertykey key, out Guid pValue);
    void GetErrorValue(ref _tagpropertykey key, out int pValue);
    void SetBufferValue(ref _tagpropertykey key, ref byte pValue, uint cbValue);
    void GetBufferValue(ref _tagpropertykey key, out IntPtr ppValue, out uint pcbValue);
    void SetIPortableDevicePropVariantCollectionValue(ref _tagpropertykey key, IPortableDevicePropVariantCollection pValue);
    void GetCount(out uint pcelt);
    void GetAt(uint index, ref _tagpropertykey pKey, ref tag_inner_PROPVARIANT pValue);
}

/// <summary>Values in the order set, keyed by property key, each with its VARTYPE.</summary>
public class PortableDeviceValues : IPortableDeviceValues
{
    internal const ushort VT_UI4 = 19, VT_LPWSTR = 31, VT_ERROR = 10, VT_CLSID = 72, VT_UNKNOWN = 13, VT_VECTOR_UI1 = 0x1011;

    private readonly List<(_tagpropertykey Key, ushort Vt, object Value)> _values = new();

    /// <summary>The COMException WPD throws for a key, device or field that is not there.</summary>
    internal static COMException NotFound() => new("Element not found.", unchecked((int)0x80070490));

    private int IndexOf(_tagpropertykey key) =>
        _values.FindIndex(v => v.Key.fmtid == key.fmtid && v.Key.pid == key.pid);

    internal void Set(_tagpropertykey key, ushort vt, object value)
    {
        var index = IndexOf(key);
        if (index >= 0)
            _values[index] = (key, vt, value);
        else
            _values.Add((key, vt, value));
    }

    internal T Get<T>(_tagpropertykey key)
    {
        var index = IndexOf(key);
        return index >= 0 ? (T)_values[index].Value : throw NotFound();
    }

    internal void SetErrorValue(_tagpropertykey key, int hr) => Set(key, VT_ERROR, hr);

    public void SetStringValue(ref _tagpropertykey key, string Value) => Set(key, VT_LPWSTR, Value);
    public void GetStringValue(ref _tagpropertykey key, out string pValue) => pValue = Get<string>(key);
    public void SetUnsignedIntegerValue(ref _tagpropertykey key, uint Value) => Set(key, VT_UI4, Value);
    public void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint pValue) => pValue = Get<uint>(key);
    public void SetGuidValue(ref _tagpropertykey key, ref Guid Value) => Set(key, VT_CLSID, Value);
    public void GetGuidValue(ref _tagpropertykey key, out Guid pValue) => pValue = Get<Guid>(key);
    public void GetErrorValue(ref _tagpropertykey key, out int pValue) => pValue = Get<int>(key);

    public void SetBufferValue(ref _tagpropertykey key, ref byte pValue, uint cbValue) =>
        Set(key, VT_VECTOR_UI1, MemoryMarshal.CreateReadOnlySpan(ref pValue, (int)cbValue).ToArray());

    /// <summary>Hands back a copy in CoTaskMem memory, which the caller frees.</summary>
    public void GetBufferValue(ref _tagpropertykey key, out IntPtr ppValue, out uint pcbValue)
    {
        var buffer = Get<byte[]>(key);
        ppValue = Marshal.AllocCoTaskMem(buffer.Length);
        Marshal.Copy(buffer, 0, ppValue, buffer.Length);
        pcbValue = (uint)buffer.Length;
    }

    public void SetIPortableDevicePropVariantCollectionValue(ref _tagpropertykey key, IPortableDevicePropVariantCollection pValue) =>
        Set(key, VT_UNKNOWN, pValue);

    public void GetCount(out uint pcelt) => pcelt = (uint)_values.Count;

    /// <summary>
    /// Only the key and the VARTYPE are filled in. The real GetAt also copies the value into the
    /// PROPVARIANT.
    /// </summary>
    public void GetAt(uint index, ref _tagpropertykey pKey, ref tag_inner_PROPVARIANT pValue)
    {
        pKey = _values[(int)index].Key;
        pValue.vt = _values[(int)index].Vt;
    }
}

public interface IPortableDevicePropVariantCollection
{
    void Add(ref tag_inner_PROPVARIANT pValue);
}

public class PortableDevicePropVariantCollection : IPortableDevicePropVariantCollection
{
    internal readonly List<tag_inner_PROPVARIANT> Items = new();

    public void Add(ref tag_inner_PROPVARIANT pValue) => Items.Add(pValue);
}
