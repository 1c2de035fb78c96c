/*
 * Unit tests for the fiscal code and VAT number validators, the licence check, certificate expiry
 * rules, patient age, invoice line total and verification code format. The validators return an
 * (ok, message) pair, and the tests pin the exact Italian messages, so changing a message text
 * breaks them.
 */
using System.Text.RegularExpressions;
using GeCerMS.Core.Models;
using GeCerMS.Core.Services;
using Xunit;

// Several tests use the database beside the test program and its config file, and Sessione is
// static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeCerMS.Tests;

public class CoreTests
{
    [Fact]
    public void CodiceFiscale_ControlloFormatoELunghezza()
    {
        Assert.True(CodiceFiscaleValidator.Valida("RSSMRA85T10A562S").ok);
        // Lower case and spaces are accepted; omocodia puts a letter where a digit stands.
        Assert.True(CodiceFiscaleValidator.Valida(" mrtmtt91d08f205j ").ok);
        Assert.True(CodiceFiscaleValidator.Valida("RSSMRA85T10A56NH").ok);
        // Only the last character differs from the first valid code, so this reaches the
        // check-character test.
        Assert.Equal((false, "Codice fiscale non valido (carattere di controllo)."), CodiceFiscaleValidator.Valida("RSSMRA85T10A562T"));
        Assert.Equal((false, "Il codice fiscale deve avere 16 caratteri."), CodiceFiscaleValidator.Valida("RSSMRA85T10A562"));
        // null is reported as a length error, not as an exception.
        Assert.Equal((false, "Il codice fiscale deve avere 16 caratteri."), CodiceFiscaleValidator.Valida(null));
        // A letter that is no omocodia letter, or a digit where a letter stands.
        Assert.Equal((false, "Codice fiscale non valido (formato)."), CodiceFiscaleValidator.Valida("RSSMRA85T10A56AS"));
        Assert.Equal((false, "Codice fiscale non valido (formato)."), CodiceFiscaleValidator.Valida("RSSMR085T10A562S"));
    }

    [Fact]
    public void PartitaIva_ControlloCifraELunghezza()
    {
        Assert.True(PartitaIvaValidator.Valida("12345678903").ok);
        // A blank value is accepted, so the field may stay empty.
        Assert.True(PartitaIvaValidator.Valida(" ").ok);
        // Differs from the valid number only in its last digit.
        Assert.Equal((false, "Partita IVA non valida (check digit)."), PartitaIvaValidator.Valida("12345678904"));
        Assert.Equal((false, "La partita IVA deve avere 11 cifre."), PartitaIvaValidator.Valida("1234567890"));
        // Digits of another script are no ASCII digits.
        Assert.Equal((false, "La partita IVA deve avere 11 cifre."), PartitaIvaValidator.Valida("1234567890\u0663"));
    }

    [Fact]
    public void Licenza_SerialeNonValidoRifiutato()
    {
        Assert.Equal((false, "Inserire nome utente e seriale."), LicenzaService.Verifica(" ", "123"));
        // The name is trimmed before the length check: " ab " leaves 2 characters and fails.
        Assert.Equal((false, "Il nome deve avere almeno 3 caratteri."), LicenzaService.Verifica(" ab ", "123"));
        // The message quotes the trimmed name.
        Assert.Equal((false, "Seriale non valido per 'Studio Rossi'."), LicenzaService.Verifica("Studio Rossi ", "0000000000000000"));
        // Expects that no registration is present where the tests run.
        Assert.False(LicenzaService.E_Registrato());
    }

    [Fact]
    public void Certificato_ScadenzaAiBordi()
    {
        var oggi = DateTime.Today;
        var scadeOggi = new Certificato { DataScadenza = oggi };
        // A certificate expiring today is not yet expired but already counts as in scadenza.
        Assert.False(scadeOggi.Scaduto);
        Assert.True(scadeOggi.InScadenza);
        var scadutoIeri = new Certificato { DataScadenza = oggi.AddDays(-1) };
        Assert.True(scadutoIeri.Scaduto);
        Assert.False(scadutoIeri.InScadenza);
        // The in-scadenza window includes day 30 and ends before day 31.
        Assert.True(new Certificato { DataScadenza = oggi.AddDays(30) }.InScadenza);
        Assert.False(new Certificato { DataScadenza = oggi.AddDays(31) }.InScadenza);
    }

    [Fact]
    public void Paziente_EtaPrimaESulCompleanno()
    {
        var nascita = DateTime.Today.AddYears(-30);
        Assert.Equal(30, new Paziente { DataNascita = nascita }.Eta);
        // Born one day later, the 30th birthday is tomorrow, so the age is still 29.
        Assert.Equal(29, new Paziente { DataNascita = nascita.AddDays(1) }.Eta);
        // Without DataNascita the age is null, not 0.
        Assert.Null(new Paziente().Eta);
    }

    [Fact]
    public void FatturaRiga_TotaleConIva()
    {
        // 2 × 50 = 100, plus 22% VAT gives 122, compared to 6 decimal places.
        Assert.Equal(122, new FatturaRiga { Quantita = 2, PrezzoUnitario = 50, IvaPerc = 22 }.TotaleRiga, 6);
    }

    [Fact]
    public void CodiceVerifica_AnnoNumeroEsadecimale()
    {
        // The year, the number padded to four digits (15 becomes 0015), then six upper-case hex
        // digits.
        Assert.Matches(new Regex("^2024-0015-[0-9A-F]{6}$"), CodiceVerificaService.Genera(2024, 15));
    }
}
