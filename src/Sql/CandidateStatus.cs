namespace InstalatorCore.Sql
{
    /// <summary>
    /// Result of checking one SQL Server instance. Values are explicit, so keep them when adding
    /// entries.
    /// </summary>
    public enum CandidateStatus {

        /// <summary>
        /// Negative value means no check result was set yet, kept apart from the success value 0.
        /// </summary>
        Candidate_Undetermined = -1,
        //
        // Summary:
        //     All analysis steps successful.
        Candidate_Ok = 0,
        //
        // Summary:
        //     Minimum SQL Server version constraint failed.
        SQL_Server_Version_Is_Too_Low = 1,
        //
        // Summary:
        //     Minimum SQL Server edition constraint failed.
        SQL_Server_Edition_Is_Invalid = 2,
        //
        // Summary:
        //     SQL Server engine instance installation failed.
        SQL_Server_Engine_Instance_Not_Installed = 3,
        //
        // Summary:
        //     SQL Server engine instance upgrade failed.
        SQL_Server_Engine_Instance_Upgrade_Incompletted = 4,
        //
        // Summary:
        //     Minimum master database collation constraint failed.
        Invalid_Master_DB_Collation = 5,
        //
        // Summary:
        //     Installed SQL Server engine instance service was not found.
        SQL_Server_Service_Not_Found = 6,
        //
        // Summary:
        //     Installed SQL Server engine instance service startup type is not set to automatic
        //     start.
        SQL_Server_Service_Not_Starts_Automatically = 7,
        //
        // Summary:
        //     Installed SQL Server engine instance service is not started.
        SQL_Server_Service_Is_Not_Running = 8,
        //
        // Summary:
        //     Installed SQL Server engine instance security mode was not set to mixed mode.
        SQL_Server_Login_Mode_Is_Invalid = 9,
        //
        // Summary:
        //     Failed when authenticating as RALSAVEL user with default password.
        Failed_Logging_As_RALSAVEL = 10,
        /// <summary>
        /// Serwer SQL nie jest skonfigurowany do akceptowania zdalnych połączeń
        /// </summary>
        RemotelyNotAccessible = 11,
    }
}
