namespace RalmeNex.Transfer.FileServer
{
	/// <summary>
	/// Implementation of native, compiled executables that expose the file server functionality as a windows service.
	/// Ths tool easily supports multiple listener instances on multiple ports with isolated listener-specific configurations.
	/// Compiled as an EXE to host as a windows service.
	/// </summary>
	class NamespaceDoc { }
}
