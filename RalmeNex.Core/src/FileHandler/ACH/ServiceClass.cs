/*
 * ACH service class codes: mixed 200, credits only 220, debits only 225.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum ServiceClass
    {
        Mixed = 200,
        CreditsOnly = 220,
        DebitsOnly = 225
    }
}
