using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Dapper;
using DueReservationReminder;
using DueReservationReminder.Helpers;
using DueReservationReminder.Models;
using DueSendSms;
using DueSendSms.Model;
using SqlServerStandIn;
using VelroVel.ORM;
using Xunit;

// The program's settings and the working directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DueReminder.Tests;

public record Booking(int Id, int? Master, string Name, DateTime Date, string Mobile, string Lingua, bool? Confermata);

public class JobsTests
{
    /// <summary>
    /// Set at 20:00 today so these bookings fall on today's date.
    /// </summary>
    private static readonly DateTime Tonight = DateTime.Today.AddHours(20);
    private readonly string _connectionString;

    // Each test gets a new database, on a stand-in started in this process.
    public JobsTests()
    {
        var port = TdsServer.Start(Path.GetTempFileName(), 0, Path.Combine(AppContext.BaseDirectory, "DD_DUE.sql"));
        _connectionString = $"Data Source=127.0.0.1,{port};User ID=sa;Password=test";
    }

    [Fact]
    public async Task Start_TimeThatDoesNotParse_PrintsErrorAndEnds()
    {
        // The settings file is found through the current directory, so each test starts from an
        // empty folder.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        SettingsHelper.SaveSettings(new Settings { OrarioInvioReminder = "ore 18" });
        var output = new StringWriter();
        Console.SetOut(output);

        await (Task)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });

        Assert.Equal("Errore formattazione orario di invio file settings.xml", output.ToString().Trim());
    }

    [Fact]
    public void Settings_SavedAreLoaded_MissingFileGivesNull()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        // A missing settings file gives null rather than defaults.
        Assert.Null(SettingsHelper.LoadSettings<Settings>());

        SettingsHelper.SaveSettings(new Settings { OrarioInvioReminder = "18:30", InviaSoloPrenotazioniConfermate = true, TestoMessaggioFR = "{Nominativo}" });
        var loaded = SettingsHelper.LoadSettings<Settings>();

        Assert.Equal(("18:30", true, "{Nominativo}"), (loaded.OrarioInvioReminder, loaded.InviaSoloPrenotazioniConfermate, loaded.TestoMessaggioFR));
    }

    [Fact]
    public async Task DailyReminder_QueuesTodaysBookingsWithMobileInTheirLanguage()
    {
        Book(new Booking(1, null, "Rossi", Tonight, "331", null, false),
            new Booking(2, null, "Smith", Tonight, "332", "EN", true),
            new Booking(3, null, "Weber", Tonight, "333", "DE", null),
            new Booking(4, 4, "Dubois", Tonight, "334", "FR", true),
            new Booking(5, null, "Verdi", Tonight, null, "EN", true),
            new Booking(6, 1, "Bianchi", Tonight, "336", null, true),
            new Booking(7, null, "Neri", Tonight.AddDays(-1), "337", null, true));

        await RunReminder(onlyConfirmed: false);

        // Excluded are 5 (no mobile), 6 (its master is another booking) and 7 (yesterday). Booking
        // 4 is its own master and stays. A null language gets the Italian text, and false or null
        // confirmation still counts here.
        Assert.Equal(new[] { (1, "331", Text("IT", "Rossi")), (2, "332", Text("EN", "Smith")), (3, "333", Text("DE", "Weber")), (4, "334", Text("FR", "Dubois")) }, Messages());
    }

    [Fact]
    public async Task DailyReminder_OnlyConfirmed_SkipsFalseAndNull_OtherLanguagesGetDefault()
    {
        Book(new Booking(1, null, "Rossi", Tonight, "331", "en", true),
            new Booking(2, null, "Smith", Tonight, "332", "EN", false),
            new Booking(3, null, "Weber", Tonight, "333", "DE", null));

        await RunReminder(onlyConfirmed: true);

        // Lowercase "en" falls back to the Italian text, so the language match is case-sensitive.
        Assert.Equal(new[] { (1, "331", Text("IT", "Rossi")) }, Messages());
    }

    [Fact]
    public void SendSmsMultiple_ConsecutiveIdsAfterTheHighest_EmptyListWritesNothing()
    {
        Sql("INSERT INTO tabTestateMessaggi VALUES (41, 1, 6, '', @Today, @Today, '330')", new { DateTime.Today });
        var service = new SmsService(_connectionString);

        service.SendSmsMultiple(new List<SmsMessage>());
        service.SendSmsMultiple(new List<SmsMessage>
        {
            new SmsMessage { NumeroCellulareDestinatario = "331", TestoMessaggio = "uno" },
            new SmsMessage { NumeroCellulareDestinatario = "332", TestoMessaggio = "due" }
        });

        // Header 41 has no detail, so its text is null. The empty list wrote nothing, and the
        // numbering continues from the highest existing id.
        Assert.Equal(new[] { (41, "330", (string)null), (42, "331", "uno"), (43, "332", "due") }, Messages());
        // QuerySingle fails unless every new header has the same NPag, type, priority and date,
        // and they share a single OraCreaz.
        using (var connection = new SqlConnection(_connectionString))
            Assert.Equal((1, 6, "", DateTime.Today, 1), connection.QuerySingle<(int, int, string, DateTime, int)>("SELECT NPag, tipoDocumento, " +
                "Priorita, DataCreaz, COUNT(DISTINCT OraCreaz) FROM tabTestateMessaggi WHERE idMessaggio > 41 GROUP BY 1, 2, 3, 4"));
    }

    [Fact]
    public void SendSmsMultiple_WhileAnotherWriterHoldsANewId_TakesTheIdsAfterIt()
    {
        Task batch;
        // The batch runs on another thread, outside this ambient transaction, while the header
        // taking id 1 is still uncommitted. The expected ids show the batch must not reuse 1 and
        // must take 2 once this transaction commits.
        using (var other = new TransactionScope())
        {
            using (var context = VelroVelModelContext.Create(_connectionString))
                Sql("INSERT INTO tabTestateMessaggi VALUES (@id, 1, 6, '', @Today, @Today, '330')", new { id = context.GetNewIdLazy(new tabTestateMessaggi()), DateTime.Today });
            batch = Task.Run(() => new SmsService(_connectionString).SendSmsMultiple(new List<SmsMessage> { new SmsMessage { NumeroCellulareDestinatario = "331" } }));
            // Gives the batch time to reach the table before the commit that happens when the
            // scope is disposed.
            Thread.Sleep(1000);
            other.Complete();
        }
        batch.Wait();

        Assert.Equal(new[] { (1, "330", (string)null), (2, "331", null) }, Messages());
    }

    [Fact]
    public void SendSmsMultiple_SecondInsertFails_NeitherTableWritten()
    {
        // The new message will get id 1, so its detail row collides with this one and the batch
        // fails after writing its header.
        Sql("INSERT INTO tabDettaglioMessaggi VALUES (1, 'occupied')");

        Assert.Throws<SqlException>(() => new SmsService(_connectionString).SendSmsMultiple(
            new List<SmsMessage> { new SmsMessage { NumeroCellulareDestinatario = "331", TestoMessaggio = "uno" } }));

        // No header is left either, so both inserts are undone together.
        Assert.Empty(Messages());
    }

    [Fact]
    public void SendSms_WritesHeaderAndDetailUnderNewId()
    {
        new SmsService(_connectionString).SendSms("331", "Ciao");

        Assert.Equal(new[] { (1, "331", "Ciao") }, Messages());
    }

    [Fact]
    public void GetNewIdLazy_OneOnEmptyTable_ThenHighestPlusOne()
    {
        using (var context = VelroVelModelContext.Create(_connectionString))
        {
            Assert.Equal(1, context.GetNewIdLazy(new tabDettaglioMessaggi()));
            Sql("INSERT INTO tabDettaglioMessaggi VALUES (9, 'nove')");
            Assert.Equal(10, context.GetNewIdLazy(new tabDettaglioMessaggi()));
        }
    }

    /// <summary>
    /// Coperti is always 2 because Book inserts 2. Date and time use the current culture's short
    /// formats.
    /// </summary>
    private static string Text(string language, string name) => $"{language} {name} 2 {Tonight:d} {Tonight:t}";

    private Task RunReminder(bool onlyConfirmed)
    {
        // The settings are static and shared, which is one reason test parallelization is off.
        Program._settings = new Settings
        {
            ConnectionString = _connectionString,
            InviaSoloPrenotazioniConfermate = onlyConfirmed,
            TestoMessaggio = "IT {Nominativo} {Coperti} {Data} {Ora}",
            TestoMessaggioEN = "EN {Nominativo} {Coperti} {Data} {Ora}",
            TestoMessaggioDE = "DE {Nominativo} {Coperti} {Data} {Ora}",
            TestoMessaggioFR = "FR {Nominativo} {Coperti} {Data} {Ora}"
        };
        return new Program.SendReminderJob().Execute(null);
    }

    private void Book(params Booking[] bookings) => Sql(
        "INSERT INTO PIZ_tabPrenotazioni (idPrenotazione, idPrenotazioneMaster, nominativo, numeroCoperti, dataPrenotazione, " +
        "NumeroCellulare, LinguaPrenotazione, confermata) VALUES (@Id, @Master, @Name, 2, @Date, @Mobile, @Lingua, @Confermata)", bookings);

    private void Sql(string sql, object parameters = null)
    {
        using (var connection = new SqlConnection(_connectionString))
            connection.Execute(sql, parameters);
    }

    /// <summary>
    /// The LEFT JOIN keeps headers that have no detail, and the rows are ordered by id so they can
    /// be compared as a sequence.
    /// </summary>
    private List<(int, string, string)> Messages()
    {
        using (var connection = new SqlConnection(_connectionString))
            return connection.Query<(int, string, string)>("SELECT t.idMessaggio, t.NumeroCellulare, d.TestoMessaggio FROM tabTestateMessaggi t " +
                "LEFT JOIN tabDettaglioMessaggi d ON d.idMessaggio = t.idMessaggio ORDER BY t.idMessaggio").ToList();
    }
}
