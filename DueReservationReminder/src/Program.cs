/*
 * Runs a console host that loads settings.xml, schedules a Quartz job once a day at the configured
 * hour and minute, and keeps running until the user types Q. Each run uses Dapper to read the
 * reservations in a one-day window from SQL Server. It picks a template by booking language, fills
 * in its tokens and hands the batch of SMS messages to SmsService. The static _settings field is
 * the only link between Main and the job, so it is set before the scheduler starts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

using Dapper;
using DueReservationReminder.Models;
using DueSendSms;
using DueSendSms.Model;
using DueReservationReminder.Helpers;
using Quartz;
using Quartz.Impl;
using StringTokenFormatter;

namespace DueReservationReminder
{
    public class Program
    {
        /// <summary>
        /// This is assigned once in Main and read on every job run, so changes to settings.xml take
        /// effect only after a restart.
        /// </summary>
        public static Settings _settings;

        static async Task Main(string[] args)
        {
            _settings = SettingsHelper.LoadSettings<Settings>();

            TimeSpan orarioInvio;
            // A missing file gives null settings, TryParse then fails, and the program exits
            // without scheduling anything. Seconds are dropped, so "08:30:45" fires at 08:30.
            if (!TimeSpan.TryParse(_settings?.OrarioInvioReminder, out orarioInvio))
            {
                await Console.Out.WriteLineAsync("Errore formattazione orario di invio file settings.xml");
                return;
            }

            var scheduler = await new StdSchedulerFactory().GetScheduler();
            await scheduler.Start();

            var job = JobBuilder.Create<SendReminderJob>()
                .WithIdentity("ReminderJob", "DefaultGroup")
                .Build();

            var trigger = TriggerBuilder.Create()
                .WithIdentity("TriggerDaily", "DefaultGroup")
                .WithSchedule(CronScheduleBuilder.DailyAtHourAndMinute(orarioInvio.Hours, orarioInvio.Minutes))
                .Build();

            await scheduler.ScheduleJob(job, trigger);

            // The loop blocks the main thread so that the scheduler keeps firing. A null read does
            // not end the loop, and "q" or "Q" both stop it.
            string ch;
            do
            {
                ch = Console.ReadLine();
            } while (ch == null || ch.ToUpper() != "Q");
            
            await scheduler.Shutdown();
        }

        /// <summary>
        /// This stops a new run from starting while a previous run is still sending.
        /// </summary>
        [DisallowConcurrentExecution]
        public class SendReminderJob : IJob
        {
            public async Task Execute(IJobExecutionContext context)
            {
                await Console.Out.WriteLineAsync($"{DateTime.Now:G} | Invio reminder");

                // Both bounds are midnights and the query uses <=, so a booking at exactly 00:00
                // tomorrow is selected as well.
                var dataInizio = DateTime.Today;
                var dataFine = DateTime.Today.AddDays(1);

                // The master-id condition keeps bookings that are their own master or have none.
                // Rows that point to another booking are excluded.
                const string SQL =
                @"SELECT [idPrenotazione] as Id   
      ,[nominativo]
      ,[numeroCoperti]
      ,[notePrenotazione]      
      ,[confermata]
      ,[dataPrenotazione]
      ,[NumeroCellulare]     
      ,[EMail]
      ,[LinguaPrenotazione]
      ,[confermata]
  FROM [PIZ_tabPrenotazioni]
  WHERE  dataPrenotazione >= @dataInizio AND dataPrenotazione <= @dataFine AND ([idPrenotazioneMaster] = idPrenotazione OR idPrenotazioneMaster IS NULL OR idPrenotazioneMaster <= 0)";

                IEnumerable<PrenotazioniDto> prenotazioni = await new SqlConnection(_settings.ConnectionString)
                    .QueryAsync<PrenotazioniDto>(SQL, new { dataInizio, dataFine });

                var smsService = new SmsService(_settings.ConnectionString);

                var messaggi = new List<SmsMessage>();

                foreach (var p in prenotazioni.Where(p => !string.IsNullOrEmpty(p.NumeroCellulare)))
                {
                    // When the flag is on, bookings with false or NULL confirmation are skipped.
                    if (_settings.InviaSoloPrenotazioniConfermate && p.Confermata != true) continue;

                    string testoMessaggio;
                    // Any other code, including null or lowercase, or a language without its text,
                    // gets the default text.
                    switch (p.LinguaPrenotazione)
                    {
                        case "EN":
                            testoMessaggio = _settings.TestoMessaggioEN;
                            break;
                        case "DE":
                            testoMessaggio = _settings.TestoMessaggioDE;
                            break;
                        case "FR":
                            testoMessaggio = _settings.TestoMessaggioFR;
                            break;
                        default:
                            testoMessaggio = _settings.TestoMessaggio;
                            break;
                    }
                    // Ora and Data use the current culture's short time and short date patterns.
                    var tokenValues = new
                    {
                        Ora = p.DataPrenotazione.ToString("t"),
                        Data = p.DataPrenotazione.ToString("d"),
                        Nominativo = p.Nominativo,
                        Coperti = p.NumeroCoperti
                    };
                    // Template placeholders named Ora, Data, Nominativo and Coperti are replaced
                    // with the matching values of tokenValues.
                    testoMessaggio = (testoMessaggio ?? _settings.TestoMessaggio).FormatToken(tokenValues);

                    messaggi.Add(new SmsMessage
                    {
                        NumeroCellulareDestinatario = p.NumeroCellulare,
                        TestoMessaggio = testoMessaggio
                    });
                }

                // Messages are sent together in one call after the loop, and an empty list is
                // passed when no booking qualifies.
                smsService.SendSmsMultiple(messaggi);
            }
        }
    }

    /// <summary>
    /// Dapper maps result columns to these properties by name, ignoring case. The query renames
    /// idPrenotazione to Id so that it fills this class's Id.
    /// </summary>
    public class PrenotazioniDto
    {
        public int Id { get; set; }
        public string Nominativo { get; set; }
        public int NumeroCoperti { get; set; }
        public string NotePrenotazione { get; set; }
        public DateTime DataPrenotazione { get; set; }
        public string NumeroCellulare { get; set; }
        public string EMail { get; set; }
        public string LinguaPrenotazione { get; set; }
        /// <summary>
        /// This is nullable so that a NULL column maps cleanly, and only true counts as confirmed.
        /// </summary>
        public bool? Confermata { get; set; }
    }
}
