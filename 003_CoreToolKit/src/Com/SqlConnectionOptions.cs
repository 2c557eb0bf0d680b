/*
 * Holds SQL Server connection settings as plain properties and converts them to and from a
 * connection string through SqlConnectionStringBuilder. ToString builds a string from the current
 * values, and Parse overwrites every property from a given string, so settings this class can
 * express survive a Parse followed by ToString. Strict encryption is the one mode it cannot hold,
 * and Parse rejects it.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data.Common;

namespace CoreToolKit.Com
{
    public class SqlConnectionOptions
    {
        public string Server { get; set; } = string.Empty;
        public string Database { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool IntegratedSecurity { get; set; } = false;

        public bool Encrypt { get; set; } = true;
        public bool TrustServerCertificate { get; set; } = false;
        public int ConnectTimeout { get; set; } = 15;

        /// <summary>
        /// The Encrypt flag maps true to Mandatory and false to Optional. PersistSecurityInfo is
        /// always forced off.
        /// </summary>
        public override string ToString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder {
                DataSource = Server ?? string.Empty,
                InitialCatalog = Database ?? string.Empty,
                IntegratedSecurity = IntegratedSecurity,
                Encrypt = Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
                TrustServerCertificate = TrustServerCertificate,
                ConnectTimeout = ConnectTimeout,
                PersistSecurityInfo = false
            };
            // The user name and password are written only for SQL authentication; with
            // IntegratedSecurity on they are left out even if set.
            if(!IntegratedSecurity){builder.UserID=UserId??string.Empty;builder.Password=Password??string.Empty;}
            return builder.ConnectionString;
        }

        public void Parse(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString ?? throw new ArgumentNullException(nameof(connectionString)));
            if(builder.Encrypt==SqlConnectionEncryptOption.Strict)throw new NotSupportedException("Le mode SQL Strict ne peut pas être représenté par ces paramètres booléens.");
            Server = builder.DataSource;
            Database = builder.InitialCatalog;
            UserId = builder.UserID;
            Password = builder.Password;
            IntegratedSecurity = builder.IntegratedSecurity;
            // Any mode other than Mandatory, including Optional, reads back as false.
            Encrypt = builder.Encrypt== SqlConnectionEncryptOption.Mandatory;
            TrustServerCertificate = builder.TrustServerCertificate;
            ConnectTimeout = builder.ConnectTimeout;
        }
    }
}
