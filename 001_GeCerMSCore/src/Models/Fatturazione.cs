/*
 * Billing models: tariff items with a price and VAT rate, invoices numbered by year with stored
 * totals and customer details, and invoice lines that carry their own description, price and VAT
 * with an optional link to a tariff item.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GeCerMS.Core.Models;

/// <summary>Fatturazione con voci tariffario configurabili e numero progressivo annuale.</summary>
public enum StatoFattura { Emessa, Pagata, Annullata }

public class VoceFatturazione
{
    public int Id { get; set; }
    public string Codice { get; set; } = "";
    public string Descrizione { get; set; } = "";
    public double PrezzoUnitario { get; set; }
    public double IvaPerc { get; set; } = 0;
    public bool Attivo { get; set; } = true;

    /// <summary>
    /// The price prints with two decimals in the current culture's format.
    /// </summary>
    public string Etichetta => $"{Codice} — {Descrizione} (€ {PrezzoUnitario:0.00})";
}

public class Fattura
{
    public int Id { get; set; }

    public int Anno { get; set; } = DateTime.Now.Year;
    public int Numero { get; set; }
    /// <summary>
    /// Same format as certificates, so year 2024 and number 12 give "2024/0012".
    /// </summary>
    public string NumeroCompleto => $"{Anno}/{Numero:0000}";

    public DateTime DataEmissione { get; set; } = DateTime.Today;

    public int? PazienteId { get; set; }

    public string ClienteNome { get; set; } = "";
    public string ClienteCodiceFiscale { get; set; } = "";
    public string ClienteIndirizzo { get; set; } = "";
    public string ClienteCitta { get; set; } = "";

    public int? CertificatoId { get; set; }
    public StatoFattura Stato { get; set; } = StatoFattura.Emessa;

    public double TotaleImponibile { get; set; }
    public double TotaleIva { get; set; }
    /// <summary>
    /// These totals are plain stored values, and nothing in this class keeps them in step with the
    /// lines.
    /// </summary>
    public double Totale { get; set; }

    public string Note { get; set; } = "";
    public DateTime DataCreazione { get; set; } = DateTime.Now;
}

public class FatturaRiga
{
    public int Id { get; set; }
    public int FatturaId { get; set; }
    public int? VoceId { get; set; }

    public string Descrizione { get; set; } = "";
    public double Quantita { get; set; } = 1;
    public double PrezzoUnitario { get; set; }
    public double IvaPerc { get; set; }

    /// <summary>
    /// Gross line amount including VAT, recomputed on each read and not stored: 2 × 50 × (1 +
    /// 22/100) = 122.
    /// </summary>
    [NotMapped] public double TotaleRiga => Quantita * PrezzoUnitario * (1 + IvaPerc / 100);
}
