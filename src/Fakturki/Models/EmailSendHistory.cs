/*
 * Holds one record of sending an invoice-related email. It stores the recipient, subject,
 * attachment path, send time, outcome status and error text, keyed to the invoice by id and
 * number.
 */
using System;

namespace Fakturki.Models
{
    public sealed class EmailSendHistory
    {
        public long Id { get; set; }

        public long InvoiceId { get; set; }

        public string InvoiceNumber { get; set; } = string.Empty;

        public string Recipient { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;

        public string AttachmentPath { get; set; } = string.Empty;

        public DateTime SentAt { get; set; }

        public string MessageType { get; set; } = "Faktura";

        public string Status { get; set; } = string.Empty;

        public string ErrorMessage { get; set; } = string.Empty;
    }
}
