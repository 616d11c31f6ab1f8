/*
 * Holds one SMS for bulk sending: the recipient's mobile number and its text.
 */
namespace DueSendSms.Model
{
    public class SmsMessage
    {
        public string NumeroCellulareDestinatario{get;set;}
        public string TestoMessaggio { get; set;}

        
    }
}
