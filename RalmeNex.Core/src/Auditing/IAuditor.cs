/*
 * Records AuditInfo entries and reads back ActivityLog lists filtered by a PredicateSet, each
 * optionally against a given datastore S.
 */
using System.Collections.Generic;

namespace RalmeNex.Auditing
{
    public interface IAuditor<S>
    {
        void Audit(AuditInfo entry);
        void Audit(AuditInfo entry, S datastore);

        List<ActivityLog> GetAuditEntries(Logic.PredicateSet filter);
        List<ActivityLog> GetAuditEntries(Logic.PredicateSet filter, S datastore);
    }
}
