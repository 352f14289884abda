/*
 * Orders FileInfo objects by one property chosen at construction (name by default), for use with
 * sorts that take an IComparer<FileInfo>.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RalmeNex.IO
{
  public class FileComparer : IComparer<FileInfo>
  {
    private CompareByProperty _compareBy = CompareByProperty.Name;

    public FileComparer()
    {
    }

    public FileComparer(CompareByProperty compareBy)
    {
      this._compareBy = compareBy;
    }

    public CompareByProperty CompareBy
    {
      get { return this._compareBy; }
    }

    public int Compare(FileInfo lhs, FileInfo rhs)
    {
      switch (this._compareBy)
      {
        case CompareByProperty.CreationTime:
          return lhs.CreationTime.CompareTo(rhs.CreationTime);
        case CompareByProperty.LastAccessTime:
          return lhs.LastAccessTime.CompareTo(rhs.LastAccessTime);
        case CompareByProperty.LastWriteTime:
          return lhs.LastWriteTime.CompareTo(rhs.LastWriteTime);
        case CompareByProperty.Size:
          // Length is the file size in bytes.
          return lhs.Length.CompareTo(rhs.Length);
        default:
          // Name and any value not listed above end up here; names compare ordinally ignoring
          // case, so "a.txt" sorts before "B.txt".
          return string.Compare(lhs.Name, rhs.Name, StringComparison.OrdinalIgnoreCase);
      }
    }

    public enum CompareByProperty
    {
      Name,
      LastWriteTime,
      CreationTime,
      LastAccessTime,
      Size,
    }
  }
}
