/*
 * Groups a fixed number of equal pages into one sector. Allocate only creates empty page objects;
 * each page gets its buffer the first time a write or read reaches it, so PageState reports Unused
 * for pages never touched and Clear skips them. Reads allocate pages too, so untouched areas read
 * back as the erased value.
 */
namespace BSL_Tools
{
  using System;

  public class NvmSector
  {
    private uint _address = 0xffffffff;
    private byte _erasedValue = 0xff;
    private uint _size;
    private NvmContent.NvmState _nvmState;
    private NvmPage[] _pages;
    private uint _pageCount;
    private uint _pageSize;

    public NvmContent.NvmState State { get { return _nvmState; } }

    public NvmSector()
    {
      _nvmState = NvmContent.NvmState.Unused;
    }

    /// <summary>
    /// Clear runs last; with no page allocated yet it only sets the state to Erased.
    /// </summary>
    public void Allocate(uint baseAddress, uint pageCount, uint pageSize, byte erasedValue)
    {
      _pages = new NvmPage[pageCount];
      _address = baseAddress;
      _size = pageSize * pageCount;
      _pageCount = pageCount;
      _pageSize = pageSize;
      _erasedValue = erasedValue;

      _nvmState = NvmContent.NvmState.Erased;
      for (int i = 0; i < _pageCount; i++)
      {
        _pages[i] = new NvmPage();
      }
      Clear();
    }

    public bool Write(uint addr, byte[] data)
    {
      // Checks the whole of data against the sector bounds first, so the loop only walks pages
      // inside this sector.
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address) || ((addr + data.Length) > (_address + _size)))
        return false;

      uint rel = addr - _address;
      uint page = rel / _pageSize;
      uint start = 0;
      while (start < data.Length)
      {
        if (_pages[page].State == NvmContent.NvmState.Unused)
          _pages[page].Allocate(_address + (_pageSize * page), _pageSize, _erasedValue);
        uint n = _pages[page].Write(addr, data, start);
        if (n == 0) break;
        start += n;
        addr += n;
        page += 1;
      }
      return true;
    }

    /// <summary>
    /// Writes from data[pos] onward as far as this sector reaches and returns the count, so
    /// NvmContent can hand the rest to the next sector; e.g. with 4 pages of 256 bytes, a 1000-byte
    /// remainder starting at offset 512 stores 512 bytes across pages 2 and 3.
    /// </summary>
    public uint Write(uint addr, byte[] data, uint pos)
    {
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address) || (addr >= (_address + _size)))
        return 0;

      uint rel = addr - _address;
      uint page = rel / _pageSize;
      uint len = 0;

      while (len < (data.Length - pos))
      {
        if (_pages[page].State == NvmContent.NvmState.Unused)
          _pages[page].Allocate(_address + (_pageSize * page), _pageSize, _erasedValue);

        uint n = _pages[page].Write(addr, data, pos + len);
        if (n == 0) break;
        len += n;
        addr += n;
        page += 1;
        if (page >= _pages.Length) break;
      }
      _nvmState = NvmContent.NvmState.Used;
      return len;
    }

    public byte[] Read(uint addr, uint length)
    {
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address))
        return null;

      // Length is cut at the sector end; e.g. a 0x300-byte read starting 0x100 before the end
      // returns 0x100 bytes.
      if ((addr + length) > (_address + _size))
        length = _address + _size - addr;
      // relative to the page start address
      uint rel = addr - _address;
      // index of the page
      uint page = rel / _pageSize;

      uint len = 0;
      byte[] b = new byte[length];
      while (len < length)
      {
        // Allocating here gives an untouched page its erased contents instead of a null read, so
        // the loop does not stop at such holes.
        if ((_pages[page].State == NvmContent.NvmState.Unused))
          _pages[page].Allocate(_address + (_pageSize * page), _pageSize, _erasedValue);

        var x = _pages[page].Read(addr, length - len);
        if (x == null) break;
        x.CopyTo(b, (int)len);
        len += (uint)x.Length;
        // new address
        addr += (uint)x.Length;
        page += 1;
      }
      return b;
    }

    public NvmContent.NvmState PageState(uint addr)
    {
      if (_nvmState == NvmContent.NvmState.Unused || (addr < _address) || ((addr) >= (_address + _size)))
        return NvmContent.NvmState.Unused;

      // relative to the page start address
      uint rel = addr - _address;
      // index of the page
      uint page = rel / _pageSize;
      if (page >= _pageCount)
        return NvmContent.NvmState.Unused;

      return _pages[page].State;
    }

    public void Clear()
    {
      if (_nvmState == NvmContent.NvmState.Unused)
        return;

      for (int i = 0; i < _pageCount; i++)
        if (_pages[i].State != NvmContent.NvmState.Unused)
          _pages[i].Clear();
      _nvmState = NvmContent.NvmState.Erased;
    }
  }
}
