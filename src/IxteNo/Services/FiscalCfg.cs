/*
 * Declares two immutable positional records: one holds a company's fiscal settings, the other
 * describes one item row together with a list of missing entries.
 */
namespace IxteNo.Services;

/// <summary>
/// Value equality compares all twenty-one string fields.
/// </summary>
public record FiscalCfg(
    string LegalName, string TradeName, string Cnpj, string StateReg, string CityReg,
    string Crt, string Cnae, string Zip, string Street, string Number, string Complement,
    string District, string City, string CityCode, string Uf, string Phone, string Email,
    string DefCfop, string DefCst, string DefOrigin, string DefTaxUnit);

/// <summary>
/// Record equality compares the Missing array by reference, so two rows with the same contents but
/// different arrays are unequal.
/// </summary>
public record FiscalPendingRow(long Id, string Name, string Reference, string Ncm,
    string Cfop, string Cst, string Origin, string[] Missing);
