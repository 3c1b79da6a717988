/*
 * Positional record carrying one month's figures, plus one computed total derived from three of
 * them.
 */
namespace IxteNo.Services
{
    public record DreMonth(
        string Month,
        int SalesCount,
        decimal VendasBruto,
        decimal Descontos,
        decimal Devolucoes,
        decimal ReceitaLiquida,
        decimal Taxas,
        decimal TaxasPendentes,
        decimal Cmv,
        decimal LucroBruto,
        decimal MargemBruta,
        int ItensSemCusto,
        decimal ReceitaSemCusto,
        List<DreLine> OutrasReceitas,
        decimal OutrasReceitasTotal,
        List<DreLine> Despesas,
        decimal DespesasTotal,
        decimal Resultado,
        decimal MargemLiquida
    )
    {
        /// <summary>
        /// Recomputed on each read from Cmv, Taxas and DespesasTotal only, leaving TaxasPendentes
        /// out; for example Cmv 100, Taxas 10 and DespesasTotal 40 give 150.
        /// </summary>
        public decimal Saidas => Cmv + Taxas + DespesasTotal;
    }
}
