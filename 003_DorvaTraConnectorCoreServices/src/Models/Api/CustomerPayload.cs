/*
 * Plain data classes that make up one nested customer object: CustomerPayload holds scalar fields
 * plus optional payment, information and account blocks and a list of addresses, and each address
 * points to its country through ApiReferenceObject. There is no logic here. Every reference-typed
 * member is nullable, so any block can be left out by leaving it null.
 */
namespace DorvaTra.Connector.Core.Models.Api;

/// <summary>Client envoyé à l'API Batigest Connect (SyncService.ProcessClientApiCallAsync).</summary>
public class CustomerPayload
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Civility { get; set; }
    public string? Status { get; set; }
    public string? Type { get; set; }
    public string? IdentifierType { get; set; }
    public string? IdentifierValue { get; set; }
    public string? NaceCode { get; set; }
    /// <summary>
    /// Booleans and decimals cannot be null, so an unset value is sent as false or 0 rather than
    /// left out.
    /// </summary>
    public bool IsVatTaxPayer { get; set; }
    public string? VatNumber { get; set; }
    public string? Note { get; set; }
    public bool IsBlocked { get; set; }
    /// <summary>
    /// Kept as a string rather than a DateTime, so its format is whatever the caller writes into
    /// it.
    /// </summary>
    public string? LastUpdateDate { get; set; }
    public PaymentInfo? Payments { get; set; }
    public CustomerInformation? Information { get; set; }
    public AccountInfo? Accounts { get; set; }
    public List<AddressPayload>? Addresses { get; set; }
}

public class PaymentInfo
{
    public decimal OutstandingBalance { get; set; }
    public decimal OutstandingBalanceLimit { get; set; }
    public string? Domiciliation { get; set; }
    public string? Bic { get; set; }
    public string? Iban { get; set; }
}

public class CustomerInformation
{
    public bool IsMailingExclude { get; set; }
}

public class AccountInfo
{
    public string? RetentionAccount { get; set; }
    public string? EndOfWorkRetentionAccount { get; set; }
    public string? GeneralLedgerAccount { get; set; }
}

public class AddressPayload
{
    public string? Id { get; set; }
    public string? AddressLabel { get; set; }
    public string? FirstLineAddress { get; set; }
    public string? SecondLineAddress { get; set; }
    public string? ZipCode { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// The country is an object wrapping an Id rather than a plain code string.
    /// </summary>
    public ApiReferenceObject? CountryCode { get; set; }
    public string? Interlocutor { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
    public string? Information { get; set; }
    /// <summary>
    /// IsDefault and IsBilling are independent flags, and nothing in these classes limits how many
    /// addresses carry them.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsBilling { get; set; }
}

/// <summary>Référence à un objet de l'API par son identifiant.</summary>
public record ApiReferenceObject(string Id);
