/*
 * Contract for a single method returning a string id for the local side.
 */
namespace RalmeNex.Administration
{
    public interface IAdministrationIdResolver
    {
        string DetermineLocalId();
    }
}
