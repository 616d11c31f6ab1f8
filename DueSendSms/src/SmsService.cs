using VelroVel.ORM;
using DueSendSms.Model;
using SqlBulkTools;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace DueSendSms
{
    /// <summary>
    /// Writes one header row and one text row per message, both sharing idMessaggio.
    /// </summary>
    public class SmsService
    {
        private readonly string _connectionString;

        public SmsService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Usato per l'invio massivo di sms (es. Casse)
        /// </summary>
        /// <param name="list"></param>
        public void SendSmsMultiple(List<SmsMessage> list)
        {
            // An empty list returns before any id is fetched or any connection is opened. A null
            // list throws here.
            if (!list.Any())
            {
                return;
            }

            using var batch = new TransactionScope();
            var nextId = -1;

            using (var context = VelroVelModelContext.Create(this._connectionString))
            {
                var entity = new tabTestateMessaggi();
                // One id is fetched for the whole batch, in its own context that is disposed
                // before the bulk insert runs.
                nextId = context.GetNewIdLazy(entity); //get the new id
            }

            // One timestamp is taken for the whole batch, so every row gets the same creation date
            // and time.
            var now = DateTime.Now;

            var tabDettaglio = new List<tabDettaglioMessaggi>();
            var tabTestate = new List<tabTestateMessaggi>();

            foreach (var singleSms in list)
            {
                var singleTabTestate = new tabTestateMessaggi
                {
                    idMessaggio = nextId,
                    NPag = 1,
                    tipoDocumento = 6, // "Messaggio SMS"
                    Priorita = "",
                    DataCreaz = now.Date,
                    OraCreaz = now,
                    NumeroCellulare = singleSms.NumeroCellulareDestinatario,
                };

                var singleTabDettaglio = new tabDettaglioMessaggi()
                {
                    idMessaggio = singleTabTestate.idMessaggio,
                    TestoMessaggio = singleSms.TestoMessaggio,
                };

                tabTestate.Add(singleTabTestate);
                tabDettaglio.Add(singleTabDettaglio);

                // Ids are handed out locally as nextId, nextId+1, and so on. For example, three
                // messages with a first id of 500 get 500, 501 and 502. Only one new id is asked
                // of the database, in the batch's transaction, which keeps other writers from
                // taking the ids that follow it until the rows are written.
                nextId++;
            }

            //Runs bulk insert ( Faster )

            var bulk = new BulkOperations();

            // Both bulk inserts run inside one ambient transaction, so a failure in either one
            // leaves neither table written. Ending the scope without Complete rolls the whole
            // batch back.
            using (var ts = new TransactionScope())
            {
                using (var connection = new SqlConnection(this._connectionString))
                {
                    // Headers go in before details, so every detail row's idMessaggio already
                    // exists in the header table.
                    bulk.Setup<tabTestateMessaggi>()
                        .ForCollection(tabTestate)
                        .WithTable("tabTestateMessaggi")
                        .AddAllColumns()
                        .BulkInsert()
                        .Commit(connection);

                    bulk.Setup<tabDettaglioMessaggi>()
                        .ForCollection(tabDettaglio)
                        .WithTable("tabDettaglioMessaggi")
                        .AddAllColumns()
                        .BulkInsert()
                        .Commit(connection);
                }

                ts.Complete();
            }
            batch.Complete();

        }

        /// <summary>
        /// Invia un singolo sms.
        /// </summary>
        /// <param name="numeroCellulareDestinatario"></param>
        /// <param name="testoMessaggio"></param>
        public void SendSms(string numeroCellulareDestinatario, string testoMessaggio)
        {
            var now = DateTime.Now;

            using var transaction = new TransactionScope(); // holds the new id until it is written
            using (var context = VelroVelModelContext.Create(this._connectionString))
            {
                var tabTestate = new tabTestateMessaggi();  //Tabella Testate Messaggi

                // The id has to be assigned before the detail row copies it below.
                tabTestate.idMessaggio = context.GetNewIdLazy(tabTestate);
                tabTestate.NPag = 1;
                tabTestate.tipoDocumento = 6; // "Messaggio SMS"
                tabTestate.Priorita = "";
                tabTestate.DataCreaz = now.Date;
                tabTestate.OraCreaz = now;
                tabTestate.NumeroCellulare = numeroCellulareDestinatario;

                var tabDettaglio = new tabDettaglioMessaggi()
                {
                    idMessaggio = tabTestate.idMessaggio,
                    TestoMessaggio = testoMessaggio,
                };

                context.tabTestateMessaggi.Add(tabTestate);
                context.tabDettaglioMessaggi.Add(tabDettaglio);

                // A single SaveChanges writes the header and the detail together.
                context.SaveChanges();
            }
            transaction.Complete();
        }


    }
}
