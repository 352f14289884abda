/*
 * Adds files to a zip archive on disk, creating the archive when the path does not exist and
 * opening it for update when it does. The string-based overloads pick the mode, turn a directory
 * and search pattern into a file list, and drop the archive file itself from that list. All of
 * them funnel into the ZipArchive overload, which writes one entry per existing file. Entry names
 * are made relative to the archive's own directory through GetRelativeEntryName, so files below it
 * keep their subfolder path and others are stored by bare name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RalmeNex.IO.Compression
{
  public static class ZipArchiveExtensions
  {
    public static void AddFiles(this string archiveFile, IEnumerable<FileInfo> files)
    {
      FileInfo file = new FileInfo(archiveFile);

      // ZipFile.Open in Create mode fails on a file that already exists, so Update is used to add
      // to an archive already on disk.
      ZipArchiveMode mode = ZipArchiveMode.Create;
      if (file.Exists)
        mode = ZipArchiveMode.Update;

      using (ZipArchive archive = ZipFile.Open(file.FullName, mode))
        AddFiles(archive, file.DirectoryName, files);
    }

    public static void AddFiles(string archiveFile, IEnumerable<DirectoryInfo> directories, string fileMatch, bool includeSubdirectories)
    {
      FileInfo file = new FileInfo(archiveFile);

      ZipArchiveMode mode = ZipArchiveMode.Create;
      if (file.Exists)
        mode = ZipArchiveMode.Update;

      SearchOption searchOption = SearchOption.TopDirectoryOnly;
      if (includeSubdirectories)
        searchOption = SearchOption.AllDirectories;

      // A blank pattern becomes "*.*", which matches every file.
      if (String.IsNullOrWhiteSpace(fileMatch))
        fileMatch = "*.*";

      using (ZipArchive archive = ZipFile.Open(file.FullName, mode))
      {
        foreach (DirectoryInfo directory in directories)
        {
          // Missing directories are skipped without an error.
          if (directory.Exists)
          {
            // The archive is excluded by full path so that a search covering its own folder does
            // not try to add the archive into itself.
            AddFiles(archive, file.DirectoryName, directory.GetFiles(fileMatch, searchOption)
              .Where(f => !String.Equals(f.FullName, file.FullName, StringComparison.OrdinalIgnoreCase)));
          }
        }
      }
    }

    public static void AddFiles(this string archiveFile, string directoryName, string fileMatch, bool includeSubdirectories)
    {
      FileInfo file = new FileInfo(archiveFile);

      ZipArchiveMode mode = ZipArchiveMode.Create;
      if (file.Exists)
        mode = ZipArchiveMode.Update;

      SearchOption searchOption = SearchOption.TopDirectoryOnly;
      if (includeSubdirectories)
        searchOption = SearchOption.AllDirectories;

      if (String.IsNullOrWhiteSpace(fileMatch))
        fileMatch = "*.*";

      DirectoryInfo directory = new DirectoryInfo(directoryName);
      // When the directory is missing the archive is never opened, so no empty archive is created.
      if (directory.Exists)
      {
        using (ZipArchive archive = ZipFile.Open(file.FullName, mode))
          AddFiles(archive, file.DirectoryName, directory.GetFiles(fileMatch, searchOption)
            .Where(f => !String.Equals(f.FullName, file.FullName, StringComparison.OrdinalIgnoreCase)));
      }
    }

    public static void AddFiles(this ZipArchive archive, string entryNamesRelativeTo, IEnumerable<FileInfo> files)
    {
      foreach (FileInfo file in files)
      {
        if (file.Exists)
          archive.CreateEntryFromFile(file.FullName, GetRelativeEntryName(entryNamesRelativeTo, file));
      }
    }

    /// <summary>
    /// Case-insensitive match. With "C:\Out" and "C:\Out\a\b.txt" the result is "a\b.txt". A file
    /// that does not match returns only its name.
    /// </summary>
    public static string GetRelativeEntryName(string entryNamesRelativeTo, FileInfo file)
    {
      if (file.FullName.ToLower().Contains(entryNamesRelativeTo.ToLower()))
      {
        // Trims the separator left behind after the base path is cut off.
        return file.FullName.Substring(entryNamesRelativeTo.Length).TrimStart('\\', '/');
      }
      else
        return file.Name;
    }
  }
}
