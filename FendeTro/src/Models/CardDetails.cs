using System.Text.Json.Serialization;

namespace FendeTro.Models;

/// <summary>
/// A saved card. Number and Name are the stored fields; CardNumber, CardholderName, Nickname
/// and ExpiryShort are the names the page scripts and the start page use for them.
/// </summary>
public sealed class CardDetails
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
    public int ExpiryMonth { get; set; }
    public int ExpiryYear { get; set; }
    public string CardType { get; set; } = "";
    public string Cvv { get; set; } = "";
    public string BillingName { get; set; } = "";
    public string BillingAddress { get; set; } = "";
    public string BillingCity { get; set; } = "";
    public string BillingPostalCode { get; set; } = "";

    public string CardNumber { get => Number; set => Number = value; }
    public string CardholderName { get => Name; set => Name = value; }
    [JsonIgnore] public string Nickname { get => Name; set => Name = value; }

    /// <summary>MM/YY; setting it reads the month and a two- or four-digit year.</summary>
    public string ExpiryShort
    {
        get => ExpiryMonth == 0 ? "" : $"{ExpiryMonth:00}/{ExpiryYear % 100:00}";
        set
        {
            var parts = (value ?? "").Split('/');
            if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out var month) || !int.TryParse(parts[1].Trim(), out var year)) return;
            ExpiryMonth = month;
            ExpiryYear = year < 100 ? 2000 + year : year;
        }
    }

    public override string ToString()
        => $"{Name}  •••• {(Number.Length >= 4 ? Number[^4..] : Number)}  {ExpiryShort}";
}

public sealed class CardUnlockResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<CardDetails>? Cards { get; set; }
}
