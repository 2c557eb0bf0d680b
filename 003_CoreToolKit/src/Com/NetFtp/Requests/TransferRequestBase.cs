using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// requete de base qui permet de definir le nombre de tentative d'un transfert et les intervales entre les entrée
    /// </summary>
    public abstract class TransferRequestBase : ITransferRequest
    {
        /// <summary>
        /// coomptage des tentatives de reessaie du transfert
        /// </summary>
        public virtual Int32 MaxRetryCount { get; set; } = 3;
        /// <summary>
        /// Intervalle entre chaque requete
        /// </summary>
        public virtual TimeSpan? RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// permet d'indentifier et de suivre un transfert 
        /// </summary>
        public String? Id { get; set; }

        /// <summary>
        /// Defaults are 3 retries and a 2 second delay. Each instance gets a fresh Id, a GUID as 32
        /// hex digits without dashes, which callers may replace afterwards.
        /// </summary>
        protected TransferRequestBase()
        {
            Id = Guid.NewGuid().ToString("N");
        }

        public abstract String Description { get; }

        public abstract TransferRequestKind Kind { get; }

        public abstract Task ExecuteAsync(IFileTransferClient client, ILogger logger, CancellationToken ct);
    }
}
