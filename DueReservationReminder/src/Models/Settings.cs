/*
 * Holds the configuration read from settings.xml that sets when the reminder job runs and what it
 * sends.
 */
namespace DueReservationReminder.Models
{
    public class Settings
    {
        public string OrarioInvioReminder { get; set; }
        public string ConnectionString { get; set; }
        public bool InviaSoloPrenotazioniConfermate { get; set; }

        /// <summary>
        /// This is the default template, used for bookings whose language has no text of its own.
        /// </summary>
        public string TestoMessaggio { get; set; }
        public string TestoMessaggioDE { get; set; }
        public string TestoMessaggioEN { get; set; }
        public string TestoMessaggioFR { get; set; }
    }
}
