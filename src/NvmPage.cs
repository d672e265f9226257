/*
 * Holds one page of memory as a byte buffer that Allocate fills with the erased value. Writes and
 * reads take absolute addresses and turn them into offsets from the page base; the offset-taking
 * Write copies only what fits and reports the count, so callers can spill the rest into the
 * following pages.
 */
namespace BSL_Tools
{
  using System;

  public class NvmPage
  {
    private uint _address = 0xffffffff;
    private byte _erasedValue = 0xff;
    private byte[] _content;
    private uint _size;
    private NvmContent.NvmState _nvmState;

    public NvmContent.NvmState State { get { return _nvmState; } }

    public NvmPage()
    {
      _nvmState = NvmContent.NvmState.Unused;
    }

    public void Allocate(uint baseAddress, uint size, byte erasedValue)
    {
      _content = new byte[size];
      _size = size;
      _erasedValue = erasedValue;
      _address = baseAddress;
      _nvmState = NvmContent.NvmState.Erased;
      Clear();
    }

    /// <summary>
    /// Writes only when the whole of data fits in the page, and leaves the state as it is.
    /// </summary>
    public bool Write(uint addr, byte[] data)
    {
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address) || ((addr + data.Length) > (_address + _size)))
        return false;

      // relative to the page start address
      uint rel = addr - _address;
      data.CopyTo(_content, rel);
      return true;
    }

    public uint Write(uint addr, byte[] data, uint index)
    {
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address) || (addr >= (_address + _size)))
        return 0;

      uint used = 0;
      // relative to the page start address
      uint rel = addr - _address;

      // Stops at the page end or the end of data; e.g. a 256-byte page written at offset 250 with
      // 20 bytes left copies 6 bytes and returns 6.
      while (rel < _size)
      {
        if (index >= data.Length) break;

        _content[rel] = data[index];
        rel += 1;
        index += 1;
        used += 1;
      }
      _nvmState = NvmContent.NvmState.Used;

      return used;
    }

    public byte[] Read(uint addr, uint length)
    {
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address) || (addr >= (_address + _size)))
        return null;

      // relative to the page start address
      uint rel = addr - _address;
      // limit the length to the page size
      if (length > (_size - rel))
        length = _size - rel;

      // create the output byte array
      byte[] b = new byte[length];
      for (int i = 0; i < length; i++)
        b[i] = _content[rel + i];

      return b;
    }

    /// <summary>
    /// Does nothing before Allocate, since there is no buffer yet.
    /// </summary>
    public void Clear()
    {
      if (_nvmState == NvmContent.NvmState.Unused)
        return;

      for (int i = 0; i < _size; i++)
        _content[i] = _erasedValue;
      _nvmState = NvmContent.NvmState.Erased;
    }
  }
}
