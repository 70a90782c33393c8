using System.Text.RegularExpressions;

namespace InstalatorCore.Sql
{
    public class SqlInstanceStatus
    {
        /// <summary>
        /// Values match the registry LoginMode number.
        /// </summary>
        public enum LoginModeEnum
        {
            WindowsAuthentication = 1,
            Mixed = 2
        }

        /// <summary>
        /// Sprawdza czy zawiera w wyrażeniu koniec ralsavel i dowolną liczbę nieskończoniecą
        /// </summary>
        /// <returns></returns>
        public bool IsRalsavel()
        {
            // Matches names ending in "ralsavel" plus optional digits, any case: "SQLRALSAVEL2"
            // matches, "ralsavel_old" does not.
            return Regex.IsMatch(SqlInstance.InstanceName ?? "", @"ralsavel(\d*)$", RegexOptions.IgnoreCase);
        }

        public SqlInstance SqlInstance { get; private set; }
        public CandidateStatus Status { get; private set; }

        public SqlInstanceStatus(SqlInstance sqlInstance, CandidateStatus status)
        {
            SqlInstance = sqlInstance;
            Status = status;
        }
    }
}
