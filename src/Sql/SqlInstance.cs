/*
 * Holds the settings of one SQL Server instance as read from the registry, where
 * SqlInstanceFactory fills each property from the registry value of the same name. When filled
 * that way, missing or unparsable values become empty strings, 0, false or an empty Guid.
 */
using System;

namespace InstalatorCore.Sql
{
    public class SqlInstance
    {
        public string InstanceName { get; set; }
        public string Collation { get; set; }
        public string Edition { get; set; }
        public string EditionType { get; set; }
        public string FeatureList { get; set; }
        public int Language { get; set; }
        public string PatchLevel { get; set; }
        public Guid ProductCode { get; set; }
        public int SP { get; set; } // ServicePack
        public string SQLBinRoot { get; set; }
        public string SQLDataRoot { get; set; }
        public string SQLPath { get; set; }
        public string SqlProgramDir { get; set; }
        public string Version { get; set; }
        public int AuditLevel { get; set; }
        public string BackupDirectory { get; set; }
        public string DefaultLogin { get; set; }
        public int LoginMode { get; set; }
        /// <summary>
        /// Read from numeric text: 0 gives false, and any other number gives true.
        /// </summary>
        public bool Enabled { get; set; }
        public bool KeepAlive { get; set; }
        public int ListenOnAllIPs { get; set; }
        public string TcpPort { get; set; }
        public string TcpDynamicPorts { get; set; }
    }
}
