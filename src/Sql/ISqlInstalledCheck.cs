/*
 * Lists SQL instance statuses, checked against a minimum version string and a list of allowed
 * editions.
 */
using System.Collections.Generic;

namespace InstalatorCore.Sql
{
    public interface ISqlInstalledCheck
    {
        List<SqlInstanceStatus> CheckSqlInstances(string sqlInstanceMinAllowedVersion, List<string> sqlInstanceAllowedEditions);
    }
}
