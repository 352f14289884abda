/*
 * Originator status codes: 1 for private, 2 for government institutions.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum OriginatorStatus
    {
        PrivateInstitution = 1,
        GovernmentInstitution = 2
    }
}
