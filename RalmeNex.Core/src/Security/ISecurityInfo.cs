/*
 * Lookups that map groups to location or account ids, map locations to account ids, and map one id
 * to its ancestors, descendants or full tree.
 */
using System.Collections.Generic;
using RalmeNex.Providers;

namespace RalmeNex.Security
{
    public interface ISecurityInfo
    {
        Dictionary<GroupInfo, int[]> GetLocationIDsForGroups(IEnumerable<GroupInfo> groups);
        Dictionary<GroupInfo, int[]> GetAccountIDsForGroups(IEnumerable<GroupInfo> groups);
        Dictionary<int, int[]> GetAccountIDsForLocations(IEnumerable<int> locations);
        int[] GetAncestorIDs(int ID);
        int[] GetDescendentIDs(int ID);
        int[] GetFullTreeIDs(int ID);
    }
}
