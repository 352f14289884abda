using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RalmeNex
{
	/// <summary>
	/// The name, date, size, assembly version and file version of an assembly file, as logged.
	/// </summary>
	[Serializable]
	public class AssemblyData
	{
		/// <summary>
		/// Reads the file on disk. A missing file or one that is not a managed assembly throws from
		/// the FileInfo or AssemblyName calls.
		/// </summary>
		public AssemblyData(string assemblyPath)
		{
			FileInfo fi = new FileInfo(assemblyPath);
			FileName = fi.Name;
			LastWrite = fi.LastWriteTime;
			Length = fi.Length;
			FileVersion = FileVersionInfo.GetVersionInfo(fi.FullName);
			// GetAssemblyName reads the manifest without loading the assembly into the domain.
			AssemblyVersion = AssemblyName.GetAssemblyName(fi.FullName).Version;
		}

		/// <summary>
		/// Values are stored as given. fvi may be null, and ToString then prints an empty file
		/// version.
		/// </summary>
		public AssemblyData(string fileName, DateTime lastWrite, Version asmVersion, long length, FileVersionInfo fvi)
		{
			FileName = fileName;
			LastWrite = lastWrite;
			AssemblyVersion = asmVersion;
			Length = length;
			FileVersion = fvi;
		}

		public string FileName { get; private set; }
		public DateTime LastWrite { get; private set; }
		public Version AssemblyVersion { get; private set; }
		public long Length { get; private set; }
		public FileVersionInfo FileVersion { get; private set; }

		public override string ToString()
		{
			// LastWrite is local time from FileInfo and is printed without a zone.
			return String.Format("{0} assembly version {1}, file version {2}, {3} bytes, written {4:yyyy-MM-dd HH:mm:ss}",
				FileName, AssemblyVersion, FileVersion == null ? null : FileVersion.FileVersion, Length, LastWrite);
		}
	}
}
