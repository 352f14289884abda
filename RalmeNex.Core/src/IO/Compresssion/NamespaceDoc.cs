namespace RalmeNex.IO.Compresssion
{
  /// <summary>
  /// Has no members and only places a type in the RalmeNex.IO.Compresssion namespace.
  /// </summary>
  internal class NamespaceDoc
  {
  }
}
