/*
 * Models a non-volatile memory as equal-size sectors laid end to end from a base address, each
 * sector split into pages. NvmContent checks the overall bounds and picks the sector an address
 * falls in, while NvmSector and NvmPage copy the bytes and track their own Unused, Erased or Used
 * state. Before Allocate, reads return null, writes fail and state queries report Unused.
 */
namespace BSL_Tools
{
  using System;

  public class NvmContent
  {
    public enum NvmState { Unused, Erased, Used };

    private uint _address = 0xffffffff;
    private uint _size;
    private uint _sectorSize;
    private NvmState _state;
    NvmSector[] _sectors;

    public NvmState State { get { return _state; } }

    public NvmContent()
    {
      _state = NvmState.Unused;
    }

    /// <summary>
    /// Sector i starts at addr + i × pageCount × pageSize; e.g. 4 sectors of 16 pages of 256 bytes
    /// from 0x1000 start at 0x1000, 0x2000, 0x3000 and 0x4000, and the total size is 0x4000.
    /// </summary>
    public void Allocate(uint addr, uint sectorCount, uint pageCount, uint pageSize, byte erasedValue)
    {
      _address = addr;
      _sectors = new NvmSector[sectorCount];
      _sectorSize = pageCount * pageSize;
      _size = sectorCount * _sectorSize;
      for (int i = 0; i < sectorCount; i++)
      {
        _sectors[i] = new NvmSector();
        _sectors[i].Allocate(addr, pageCount, pageSize, erasedValue);
        addr += _sectorSize;
      }
      _state = NvmState.Erased;
    }

    public void Clear()
    {
      for (int i = 0; i < _sectors.Length; i++)
        _sectors[i].Clear();
    }

    /// <summary>
    /// rel is reused as the position in data, so each sector copies from where the previous one
    /// stopped and reports how many bytes it took; a sector taking none fails the whole write,
    /// though earlier sectors keep their bytes.
    /// </summary>
    public bool Write(uint addr, byte[] data)
    {
      if (_state == NvmState.Unused || (addr < _address) || ((addr + data.Length) > (_address + _size)))
        return false;
      uint rel = addr - _address;
      uint sector = rel / _sectorSize;
      uint start = 0;
      rel = 0;
      while (start < data.Length)
      {
        uint n = _sectors[sector].Write(addr, data, rel);
        if (n == 0) return false;
        start += n;
        addr += n;
        rel += n;
        sector += 1;
      }
      return true;
    }

    public byte[] Read(uint addr, uint length)
    {
      if (_state == NvmState.Unused || (addr < _address) || (addr >= (_address + _size)))
        return null;

      // relative to the page start address
      uint rel = addr - _address;
      // index of the sector
      uint sector = rel / _sectorSize;
      // limit the length to the memory size
      if (length > (_size - rel))
        length = _size - rel;

      uint done = 0;
      byte[] b = new byte[length];
      // Chunks are capped at 0x4000 bytes, and each sector also stops at its own end: with
      // 0x1000-byte sectors, 0x2000 bytes from offset 0x800 come back as 0x800, 0x1000 and 0x800
      // bytes from sectors 0, 1 and 2.
      while (done < length)
      {
        uint tr = Math.Min(0x4000, length - done);
        var x = _sectors[sector].Read(addr, tr);
        // A null chunk ends the loop early, leaving the rest of the returned array zero-filled.
        if (x == null) break;
        x.CopyTo(b, (int)done);
        done += (uint)x.Length;
        // new address
        addr += (uint)x.Length;
        sector = (addr - _address) / _sectorSize;
      }
      return b;
    }

    public NvmState SectorState(uint addr)
    {
      if (_state == NvmState.Unused || (addr < _address) || ((addr) >= (_address + _size)))
        return NvmState.Unused;

      // relative to the page start address
      uint rel = addr - _address;
      // index of the sector
      uint sector = rel / _sectorSize;
      if (sector >= _sectors.Length)
        return NvmState.Unused;

      return _sectors[sector].State;
    }

    public NvmState PageState(uint addr)
    {
      if (_state == NvmState.Unused || (addr < _address) || ((addr) >= (_address + _size)))
        return NvmState.Unused;

      // relative to the page start address
      uint rel = addr - _address;
      // index of the sector
      uint sector = rel / _sectorSize;
      return _sectors[sector].PageState(addr);
    }
  }
}
